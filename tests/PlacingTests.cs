/*
 * Covers what gets filed when things are placed. Path, inserter and blueprint tools each file a
 * step, a drag with the button held merges into one step, and a new edit clears redo. The history
 * is capped at 200 steps, and the path tool's start point follows undo and redo. The constructor
 * loads the plugin, so every test starts with an empty history.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace FactoryUndo.Tests
{
    public class PlacingTests : GameTest
    {
        public PlacingTests()
        {
            Load();
        }

        [Fact]
        public void PlacedObjectsGoWithUndoAndComeBackWithRedo()
        {
            Place(Belt, 0, 1);
            // Placing two belts takes two from the package, leaving 8 of the starting 10. Undo
            // refunds both and redo takes them again.
            Assert.Equal(8, Player.package.GetItemCount(Belt.ID));
            Undo();
            Assert.Equal((0, 10), (Count(Belt.ID), Player.package.GetItemCount(Belt.ID)));
            Redo();
            Assert.Equal((2, 8), (Count(Belt.ID), Player.package.GetItemCount(Belt.ID)));

            var inserterTool = new BuildTool_Inserter { factory = Factory, controller = Player.controller };
            inserterTool.buildPreviews.Add(new BuildPreview { item = Inserter });
            inserterTool.CreatePrebuilds();
            // Each tool's placement is followed by a frame and ends up as its own step. Two undos
            // remove the inserter and both boxes, and two redos restore one inserter and two
            // boxes.
            Frame();
            var blueprintTool = new BuildTool_BlueprintPaste { factory = Factory, controller = Player.controller, bpCursor = 2 };
            blueprintTool.bpPool = new[] { new BuildPreview { item = Box }, new BuildPreview { item = Box } };
            blueprintTool.CreatePrebuilds();
            Frame();
            Undo();
            Undo();
            Assert.Equal((0, 0), (Count(Inserter.ID), Count(Box.ID)));
            Redo();
            Redo();
            Assert.Equal((1, 2), (Count(Inserter.ID), Count(Box.ID)));

            // Constructed after placing: it goes as an entity and comes back as a prebuild.
            var entityId = Construct(FastBelt, 5);
            Undo();
            Assert.Equal(0, Factory.entityPool[entityId].id);
            Redo();
            Assert.Contains(Factory.prebuildPool, prebuild => prebuild.id != 0 && prebuild.protoId == FastBelt.ID);
        }

        [Fact]
        public void DragWhileTheBuildButtonIsHeldIsOneStep()
        {
            VFInput._buildConfirm.pressing = true;
            Place(Belt, 0);
            Place(Belt, 1);
            Place(Belt, 2);
            // Releasing the button and running a frame ends the drag, so the fourth belt is a
            // separate step. The first undo leaves three belts and the second removes them all.
            VFInput._buildConfirm.pressing = false;
            Frame();
            Place(Belt, 3);

            Undo();
            Assert.Equal(3, Count(Belt.ID));
            Undo();
            Assert.Equal(0, Count(Belt.ID));
        }

        [Fact]
        public void NewEditEmptiesRedo()
        {
            Place(Belt, 0);
            Undo();
            Place(Belt, 1);
            Redo();
            Assert.Contains("Nothing to redo", Output.ToString());
            Assert.Equal(1, Count(Belt.ID));
        }

        [Fact]
        public void OnlyTheNewest200StepsAreKept()
        {
            Player.package.AddItem(Belt.ID, 200);
            // 203 placements against a cap of 200 drop the three oldest steps, so the oldest kept
            // step targets the fourth belt. Targets hold a prebuild id negated.
            var first = Enumerable.Range(0, 203).Select(x => Place(Belt, x)[0]).ToArray();
            Assert.Equal(200, History.Undo.Count);
            Assert.Equal(-first[3], History.Undo[0].Changes[0].Target.Id);
        }

        [Fact]
        public void PathStartMovesBackOnUndoAndForwardOnRedo()
        {
            var tool = Build.pathTool;
            Build.activeTool = tool;
            Player.controller.cmd.stage = 1;
            tool.startTarget = new Vector3(-1, 0, 0);
            Place(Belt, 0, 1);
            // Placing moves the path start from (-1,0,0) to (1,0,0). Undo restores the old point
            // with no start object, and redo points it at the recreated prebuild, held as a
            // negative id.
            Assert.Equal(new Vector3(1, 0, 0), tool.startTarget);

            Undo();
            Assert.Equal((0, new Vector3(-1, 0, 0)), (tool.startObjectId, tool.startTarget));
            Redo();
            Assert.Equal(new Vector3(1, 0, 0), tool.startTarget);
            Assert.Equal(Belt.ID, Factory.prebuildPool[-tool.startObjectId].protoId);
            Assert.Equal(tool.startTarget, Factory.prebuildPool[-tool.startObjectId].pos);
        }
    }
}
