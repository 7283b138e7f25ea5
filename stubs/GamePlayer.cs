// Stand-in for the game's player and build tools: not rebuilt. The host fills in the previews
// and calls CreatePrebuilds, as the game does when the player clicks to build.
using System.Collections.Generic;
using UnityEngine;

public class Player
{
    public PlayerController controller;
    public bool respawning;
    public int inhandItemId;
    public int inhandItemCount;
    public StorageComponent package = new StorageComponent();

    public Player()
    {
        controller = new PlayerController { player = this };
        controller.actionBuild = new PlayerAction_Build { player = this, pathTool = new BuildTool_Path { controller = controller } };
    }

    public void UseHandItems(int count, out int inc)
    {
        inhandItemCount -= count;
        if (inhandItemCount <= 0)
        {
            inhandItemCount = 0;
            inhandItemId = 0;
        }

        inc = 0;
    }
}

public class PlayerController
{
    public Player player;
    public PlayerAction_Build actionBuild;
    public CommandState cmd;
}

public struct CommandState
{
    // 1 while a path is being dragged from its start.
    public int stage;
}

public class PlayerAction_Build
{
    public Player player;
    public PlanetFactory factory;
    public BuildTool_Path pathTool;
    public BuildTool activeTool;

    public void SetFactoryReferences()
    {
        factory = GameMain.localPlanet?.factory;
    }

    public void SetToolsFactoryReferences()
    {
        pathTool.factory = GameMain.localPlanet?.factory;
    }

    public bool DoDismantleObject(int objId)
    {
        var protoId = 0;
        factory.DismantleFinally(player, objId, ref protoId);
        return true;
    }

    /// <summary>Upgrades the object to the item of that grade in its upgrade family.</summary>
    public bool DoUpgradeObject(int objId, int grade, int upgrade, out int itemId)
    {
        var protoId = objId > 0 ? factory.entityPool[objId].protoId : factory.prebuildPool[-objId].protoId;
        itemId = 0;
        foreach (var id in LDB.items.Select(protoId).Upgrades)
        {
            var item = LDB.items.Select(id);
            if (item.Grade == grade)
            {
                itemId = id;
                factory.UpgradeFinally(player, objId, item);
                return true;
            }
        }

        return false;
    }
}

public class BuildPreview
{
    public ItemProto item;
    public Vector3 pos;
    public Quaternion rot;
    public Vector3 pos2;
    public Quaternion rot2;
    public bool willRemoveCover;
    public int coverObjId;
}

public class BuildTool
{
    public PlanetFactory factory;
    public PlayerController controller;
    public List<BuildPreview> buildPreviews = new List<BuildPreview>();

    /// <summary>
    /// Adds the preview's prebuild, with its item from the package or flagged as needing it. A
    /// cover hands its wiring to the new prebuild and is removed.
    /// </summary>
    protected int CreatePrebuild(BuildPreview preview)
    {
        var player = controller.player;
        var itemId = preview.item.ID;
        var count = 1;
        player.package.TakeTailItems(ref itemId, ref count, out _);
        var id = factory.AddPrebuildDataWithComponents(new PrebuildData
        {
            protoId = preview.item.ID,
            modelIndex = preview.item.ModelIndex,
            pos = preview.pos,
            rot = preview.rot,
            pos2 = preview.pos2,
            rot2 = preview.rot2,
            itemRequired = count == 1 ? 0 : 1,
        });
        if (preview.willRemoveCover)
        {
            factory.MoveConnections(preview.coverObjId, -id);
            var protoId = 0;
            factory.DismantleFinally(player, preview.coverObjId, ref protoId);
        }

        return id;
    }
}

public class BuildTool_Path : BuildTool
{
    public int startObjectId;
    public int startNearestAddonAreaIdx;
    public Vector3 startTarget;
    public float startTilt;

    /// <summary>While a path is dragged (stage 1), its start moves on to the last belt built.</summary>
    public void CreatePrebuilds()
    {
        foreach (var preview in buildPreviews)
        {
            var id = CreatePrebuild(preview);
            if (controller.cmd.stage == 1)
            {
                startObjectId = -id;
                startTarget = preview.pos;
            }
        }
    }
}

public class BuildTool_Inserter : BuildTool
{
    public void CreatePrebuilds()
    {
        foreach (var preview in buildPreviews)
        {
            CreatePrebuild(preview);
        }
    }
}

public class BuildTool_BlueprintPaste : BuildTool
{
    public BuildPreview[] bpPool = new BuildPreview[0];
    public int bpCursor;

    public void CreatePrebuilds()
    {
        for (var i = 0; i < bpCursor; i++)
        {
            CreatePrebuild(bpPool[i]);
        }
    }
}
