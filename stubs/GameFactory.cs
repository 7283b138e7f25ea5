// Stand-in for the game's planets and factories: not rebuilt. Pools are plain arrays where slot i
// holds id i; a removed slot is cleared to id 0; id 0 is never handed out. Prebuilds are objects
// still to be constructed; entities are constructed ones.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlanetData
{
    public PlanetFactory factory;
    public bool factoryLoaded;
    public PlanetPhysics physics = new PlanetPhysics();
}

public class PlanetPhysics
{
    public bool colliderDirty;

    public void SetPlanetPhysicsColliderDirty()
    {
        colliderDirty = true;
    }
}

public class PlanetFactory
{
    public PlanetData planet;
    public EntityData[] entityPool = new EntityData[8];
    public PrebuildData[] prebuildPool = new PrebuildData[8];
    public SignData[] entitySignPool = new SignData[8];
    public FactorySystem factorySystem = new FactorySystem();
    public FactoryStorage factoryStorage = new FactoryStorage();
    public PlanetTransport transport = new PlanetTransport();

    private int _entityCursor;
    private int _prebuildCursor;
    // Keyed by object id: an entity id, or a negated prebuild id.
    private readonly Dictionary<int, Conn[]> _conns = new Dictionary<int, Conn[]>();
    private readonly Dictionary<int, string> _extraInfo = new Dictionary<int, string>();

    private struct Conn
    {
        public bool isOutput;
        public int otherObjId;
        public int otherSlot;
    }

    /// <summary>Stores the item at the next index after 0, growing the pool; gives the index.</summary>
    internal static int Add<T>(ref T[] pool, ref int cursor, T item)
    {
        // Ids here only ever climb from the cursor, so a removed id is never handed out again. The
        // game keeps recycle lists and reuses freed ids.
        cursor++;
        if (cursor >= pool.Length)
        {
            Array.Resize(ref pool, pool.Length * 2);
        }

        pool[cursor] = item;
        return cursor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddPrebuildDataWithComponents(PrebuildData prebuild)
    {
        var id = Add(ref prebuildPool, ref _prebuildCursor, prebuild);
        prebuildPool[id].id = id;
        return id;
    }

    /// <summary>
    /// Stores the entity and makes the components its prefab has, with the prebuild's settings.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddEntityDataWithComponents(EntityData entity, int prebuildId)
    {
        var prebuild = prebuildId > 0 ? prebuildPool[prebuildId] : default;
        var prefab = LDB.models.modelArray[entity.modelIndex]?.prefabDesc ?? new PrefabDesc();
        entity.recipeId = prebuild.recipeId;
        entity.filterId = prebuild.filterId;
        entity.content = prebuild.content;
        entity.parameters = (int[])prebuild.parameters?.Clone();
        if (prefab.isStorage)
        {
            entity.storageId = Add(ref factoryStorage.storagePool, ref factoryStorage.storageCursor, new StorageComponent());
        }

        if (prefab.isTank)
        {
            entity.tankId = Add(ref factoryStorage.tankPool, ref factoryStorage.tankCursor, new TankComponent());
        }

        if (prefab.isStation)
        {
            var station = new StationComponent();
            station.storage[0].itemId = prefab.isVeinCollector ? prebuild.filterId : 0;
            entity.stationId = Add(ref transport.stationPool, ref transport.stationCursor, station);
        }

        var system = factorySystem;
        if (prefab.isInserter)
        {
            var inserter = new InserterComponent { pickOffset = prebuild.pickOffset, insertOffset = prebuild.insertOffset };
            entity.inserterId = Add(ref system.inserterPool, ref system.inserterCursor, inserter);
            // A pose shares its inserter's index.
            if (system.inserterPosePool.Length < system.inserterPool.Length)
            {
                Array.Resize(ref system.inserterPosePool, system.inserterPool.Length);
            }

            system.inserterPosePool[entity.inserterId] = new InserterPose { pos2 = prebuild.pos2, rot2 = prebuild.rot2 };
        }

        if (prefab.minerType != EMinerType.None)
        {
            // A vein collector keeps its veins after its settings, from index 2048.
            var first = prefab.isVeinCollector ? 2048 : 0;
            var veins = new int[Math.Max(0, prebuild.paramCount - first)];
            if (veins.Length > 0)
            {
                Array.Copy(prebuild.parameters, first, veins, 0, veins.Length);
            }

            entity.minerId = Add(ref system.minerPool, ref system.minerCursor, new MinerComponent { veinCount = veins.Length, veins = veins });
        }

        var id = Add(ref entityPool, ref _entityCursor, entity);
        entityPool[id].id = id;
        if (entitySignPool.Length < entityPool.Length)
        {
            Array.Resize(ref entitySignPool, entityPool.Length);
        }

        entitySignPool[id].iconId0 = (uint)prebuild.filterId;
        return id;
    }

    /// <summary>The host's construction finishing: the prebuild becomes an entity.</summary>
    public int BuildFinally(int prebuildId)
    {
        var prebuild = prebuildPool[prebuildId];
        var entity = new EntityData { protoId = prebuild.protoId, modelIndex = prebuild.modelIndex, pos = prebuild.pos, rot = prebuild.rot, tilt = prebuild.tilt };
        var entityId = AddEntityDataWithComponents(entity, prebuildId);
        MoveConnections(-prebuildId, entityId);
        if (_extraInfo.TryGetValue(-prebuildId, out var info))
        {
            _extraInfo[entityId] = info;
        }

        RemovePrebuildWithComponents(prebuildId);
        return entityId;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEntityWithComponents(int id)
    {
        var entity = entityPool[id];
        if (entity.storageId != 0)
        {
            factoryStorage.storagePool[entity.storageId] = null;
        }

        if (entity.stationId != 0)
        {
            transport.stationPool[entity.stationId] = null;
        }

        factoryStorage.tankPool[entity.tankId] = default;
        factorySystem.inserterPool[entity.inserterId] = default;
        factorySystem.minerPool[entity.minerId] = default;
        entityPool[id] = default;
        ClearObject(id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePrebuildWithComponents(int id)
    {
        prebuildPool[id] = default;
        ClearObject(-id);
    }

    /// <summary>Removes the object and gives its item back, unless it was still waiting for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DismantleFinally(Player player, int objId, ref int protoId)
    {
        var refund = true;
        if (objId > 0)
        {
            protoId = entityPool[objId].protoId;
            RemoveEntityWithComponents(objId);
        }
        else
        {
            protoId = prebuildPool[-objId].protoId;
            refund = prebuildPool[-objId].itemRequired == 0;
            RemovePrebuildWithComponents(-objId);
        }

        if (refund)
        {
            player.package.AddItem(protoId, 1);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradeFinally(Player player, int objId, ItemProto replace_item_proto)
    {
        if (objId > 0)
        {
            entityPool[objId].protoId = replace_item_proto.ID;
            entityPool[objId].modelIndex = replace_item_proto.ModelIndex;
        }
        else
        {
            prebuildPool[-objId].protoId = replace_item_proto.ID;
            prebuildPool[-objId].modelIndex = replace_item_proto.ModelIndex;
        }
    }

    public void ReadObjectConn(int objId, int slot, out bool isOutput, out int otherObjId, out int otherSlot)
    {
        var conn = _conns.TryGetValue(objId, out var slots) ? slots[slot] : default;
        isOutput = conn.isOutput;
        otherObjId = conn.otherObjId;
        otherSlot = conn.otherSlot;
    }

    /// <summary>Wires both ends: the other end gets the opposite direction.</summary>
    public void WriteObjectConn(int objId, int slot, bool isOutput, int otherObjId, int otherSlot)
    {
        SlotsOf(objId)[slot] = new Conn { isOutput = isOutput, otherObjId = otherObjId, otherSlot = otherSlot };
        if (otherObjId != 0)
        {
            SlotsOf(otherObjId)[otherSlot] = new Conn { isOutput = !isOutput, otherObjId = objId, otherSlot = slot };
        }
    }

    /// <summary>Hands every wired slot of one object to another, as a build that replaces it does.</summary>
    internal void MoveConnections(int fromObjId, int toObjId)
    {
        if (!_conns.TryGetValue(fromObjId, out var slots))
        {
            return;
        }

        _conns.Remove(fromObjId);
        for (var slot = 0; slot < slots.Length; slot++)
        {
            if (slots[slot].otherObjId != 0)
            {
                WriteObjectConn(toObjId, slot, slots[slot].isOutput, slots[slot].otherObjId, slots[slot].otherSlot);
            }
        }
    }

    public string ReadExtraInfoOnEntity(int entityId) => _extraInfo.TryGetValue(entityId, out var info) ? info : null;

    public string ReadExtraInfoOnPrebuild(int prebuildId) => _extraInfo.TryGetValue(-prebuildId, out var info) ? info : null;

    public void WriteExtraInfoOnPrebuild(int prebuildId, string info)
    {
        _extraInfo[-prebuildId] = info;
    }

    // The renderer is not modelled.
    public void PostRefreshPrebuildDisplay(int prebuildId, bool refreshAll)
    {
    }

    private Conn[] SlotsOf(int objId)
    {
        if (!_conns.TryGetValue(objId, out var slots))
        {
            slots = new Conn[16];
            _conns[objId] = slots;
        }

        return slots;
    }

    // Unwires both ends of every slot and drops the extra info.
    private void ClearObject(int objId)
    {
        if (_conns.TryGetValue(objId, out var slots))
        {
            _conns.Remove(objId);
            foreach (var conn in slots)
            {
                if (conn.otherObjId != 0 && _conns.TryGetValue(conn.otherObjId, out var others))
                {
                    others[conn.otherSlot] = default;
                }
            }
        }

        _extraInfo.Remove(objId);
    }
}

public struct EntityData
{
    public int id;
    public int protoId;
    public int modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public float tilt;
    public int inserterId;
    public int minerId;
    public int stationId;
    public int storageId;
    public int tankId;
    // The settings, which the game keeps on the components.
    public int recipeId;
    public int filterId;
    public string content;
    public int[] parameters;
}

public struct PrebuildData
{
    public int id;
    public int protoId;
    public int modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public Vector3 pos2;
    public Quaternion rot2;
    public float tilt;
    public int pickOffset;
    public int insertOffset;
    public int recipeId;
    public int filterId;
    public int[] parameters;
    public int paramCount;
    public string content;
    // 1 while the prebuild waits for its item.
    public int itemRequired;
    public bool isDestroyed;

    public void InitParametersArray(int count)
    {
        parameters = new int[count];
        paramCount = count;
    }
}

public struct SignData
{
    public uint iconId0;
}

public class FactorySystem
{
    public InserterComponent[] inserterPool = new InserterComponent[8];
    public InserterPose[] inserterPosePool = new InserterPose[8];
    public MinerComponent[] minerPool = new MinerComponent[8];
    internal int inserterCursor;
    internal int minerCursor;
}

public struct InserterComponent
{
    public int pickOffset;
    public int insertOffset;
}

public struct InserterPose
{
    public Vector3 pos2;
    public Quaternion rot2;
}

public struct MinerComponent
{
    public int veinCount;
    public int[] veins;
}

public class FactoryStorage
{
    public StorageComponent[] storagePool = new StorageComponent[8];
    public TankComponent[] tankPool = new TankComponent[8];
    internal int storageCursor;
    internal int tankCursor;
}

/// <summary>A box, or the player's package: item counts by item id.</summary>
public class StorageComponent
{
    /// <summary>
    /// Counts here have no slots and no limit. The game's storage holds items in a fixed number of
    /// grids, each with a stack size.
    /// </summary>
    private readonly Dictionary<int, int> _counts = new Dictionary<int, int>();

    public bool isEmpty => _counts.Count == 0;

    public void AddItem(int itemId, int count)
    {
        _counts[itemId] = GetItemCount(itemId) + count;
    }

    public int GetItemCount(int itemId) => _counts.TryGetValue(itemId, out var count) ? count : 0;

    /// <summary>Takes up to count of the item; count is left as the number taken.</summary>
    public void TakeTailItems(ref int itemId, ref int count, out int inc)
    {
        var had = GetItemCount(itemId);
        count = Math.Min(count, had);
        if (had > count)
        {
            _counts[itemId] = had - count;
        }
        else
        {
            _counts.Remove(itemId);
        }

        // This stub keeps no proliferator increment, so inc is always 0. The game gives back the
        // increment carried by the items taken.
        inc = 0;
    }
}

public struct TankComponent
{
    public int fluidCount;
}

public class PlanetTransport
{
    public StationComponent[] stationPool = new StationComponent[8];
    internal int stationCursor;

    // Dispensers are not modelled.
    public void RefreshDispenserOnStoragePrebuildBuild(int prebuildId)
    {
    }
}

public class StationComponent
{
    public int workDroneCount;
    public int workShipCount;
    public StationStore[] storage = new StationStore[5];
}

public struct StationStore
{
    public int itemId;
    public int count;
}

/// <summary>An object's settings, as the game copies them from one object to paste onto another.</summary>
public struct BuildingParameters
{
    public static BuildingParameters zero;

    public int recipeId;
    public int filterId;
    public string content;
    public int[] parameters;

    // The two flags choose parts of the settings that the stand-in does not model.
    public void CopyFromFactoryObject(int objectId, PlanetFactory factory, bool copyInserters, bool copyMiners)
    {
        if (objectId > 0)
        {
            ref var entity = ref factory.entityPool[objectId];
            (recipeId, filterId, content, parameters) = (entity.recipeId, entity.filterId, entity.content, entity.parameters);
        }
        else
        {
            ref var prebuild = ref factory.prebuildPool[-objectId];
            (recipeId, filterId, content, parameters) = (prebuild.recipeId, prebuild.filterId, prebuild.content, prebuild.parameters);
        }

        parameters = (int[])parameters?.Clone();
    }

    /// <summary>Writes the parameters at the array's start, growing it when it is too short.</summary>
    public void ToParamsArray(ref int[] array, ref int count)
    {
        var length = parameters?.Length ?? 0;
        if (array == null || array.Length < length)
        {
            array = new int[length];
        }

        parameters?.CopyTo(array, 0);
        count = Math.Max(count, length);
    }

    /// <summary>False when the object is not there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PasteToFactoryObject(int objectId, PlanetFactory factory)
    {
        var copy = (int[])parameters?.Clone();
        if (objectId > 0 && factory.entityPool[objectId].id == objectId)
        {
            ref var entity = ref factory.entityPool[objectId];
            (entity.recipeId, entity.filterId, entity.content, entity.parameters) = (recipeId, filterId, content, copy);
            return true;
        }

        if (objectId < 0 && factory.prebuildPool[-objectId].id == -objectId)
        {
            ref var prebuild = ref factory.prebuildPool[-objectId];
            (prebuild.recipeId, prebuild.filterId, prebuild.content, prebuild.parameters) = (recipeId, filterId, content, copy);
            return true;
        }

        return false;
    }
}
