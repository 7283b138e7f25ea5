/*
 * Checks undo and redo of dismantling, with the plug-in loaded in every test. An undone dismantle
 * brings objects back as prebuilds carrying their wiring, extra info and settings. It does not
 * take over a slot that was rewired in the meantime. It restores a belt that another build
 * covered. Each restored object takes its item from the hand first, then the package, and
 * otherwise is left waiting for one.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace FactoryUndo.Tests
{
    public class DismantleTests : GameTest
    {
        public DismantleTests()
        {
            // The plug-in is loaded before any object is placed or dismantled.
            Load();
        }

        [Fact]
        public void DismantledObjectsComeBackWithWiringSettingsAndExtraInfo()
        {
            // The belt's slot 0 is wired to the box while the box is still a prebuild (negative
            // id). BuildFinally then moves that wiring and the extra info onto the box's entity.
            var beltId = Construct(Belt, 0);
            var boxPrebuildId = Place(Box, 1)[0];
            Factory.WriteExtraInfoOnPrebuild(boxPrebuildId, "tools");
            Factory.WriteObjectConn(beltId, 0, true, -boxPrebuildId, 2);
            var boxId = Factory.BuildFinally(boxPrebuildId);
            var inserterPrebuildId = Factory.AddPrebuildDataWithComponents(new PrebuildData { protoId = Inserter.ID, modelIndex = Inserter.ModelIndex, pos2 = new Vector3(0, 2, 0), pickOffset = 1, insertOffset = 2 });
            var inserterId = Factory.BuildFinally(inserterPrebuildId);
            // Filter 1001 and the two parameters 0 and 7 are settings the restored prebuild must
            // carry again.
            var minerPrebuild = new PrebuildData { protoId = Miner.ID, modelIndex = Miner.ModelIndex, filterId = 1001 };
            minerPrebuild.InitParametersArray(2);
            minerPrebuild.parameters[1] = 7;
            var minerId = Factory.BuildFinally(Factory.AddPrebuildDataWithComponents(minerPrebuild));
            Frame();

            // All three dismantles happen before one frame. After the undo,
            // History.Redo[0].Changes holds them in this order, which restored[1] and restored[2]
            // rely on.
            Build.DoDismantleObject(boxId);
            Build.DoDismantleObject(inserterId);
            Build.DoDismantleObject(minerId);
            Frame();
            Undo();

            Factory.ReadObjectConn(beltId, 0, out var isOutput, out var boxObjId, out var boxSlot);
            // The belt's slot now points at a prebuild, hence -boxObjId as the index. That
            // prebuild is of the box item, on slot 2, with the belt still as the output end.
            Assert.Equal((true, 2, Box.ID), (isOutput, boxSlot, Factory.prebuildPool[-boxObjId].protoId));
            Assert.Equal("tools", Factory.ReadExtraInfoOnPrebuild(-boxObjId));
            // After Undo, the undone step is first in the redo list. Each change's Target.Id is a
            // negative prebuild id, negated here to index prebuildPool.
            var restored = History.Redo[0].Changes.Select(change => -change.Target.Id).ToArray();
            var inserter = Factory.prebuildPool[restored[1]];
            Assert.Equal((new Vector3(0, 2, 0), 1, 2), (inserter.pos2, inserter.pickOffset, inserter.insertOffset));
            var miner = Factory.prebuildPool[restored[2]];
            Assert.Equal(1001, miner.filterId);
            Assert.Equal(new[] { 0, 7 }, miner.parameters);

            // Redo dismantles again: no box remains, and removing it cleared the belt's slot 0.
            Redo();
            Assert.Equal(0, Count(Box.ID));
            Factory.ReadObjectConn(beltId, 0, out _, out boxObjId, out _);
            Assert.Equal(0, boxObjId);
        }

        [Fact]
        public void WiringToASlotTakenSinceIsLeftAlone()
        {
            var belts = Place(Belt, 0, 1, 2);
            Factory.WriteObjectConn(-belts[0], 0, true, -belts[1], 1);
            Build.DoDismantleObject(-belts[1]);
            Frame();
            // The slot is rewired to belts[2] while belts[1] is gone. WriteObjectConn also writes
            // the back reference on belts[2].
            Factory.WriteObjectConn(-belts[0], 0, true, -belts[2], 1);

            Undo();
            Factory.ReadObjectConn(-belts[0], 0, out _, out var otherId, out _);
            // Undo brought back belts[1] but left alone the slot that belts[2] took.
            Assert.Equal(-belts[2], otherId);
        }

        [Fact]
        public void CoveredBeltComesBackWiredAsBeforeTheBuild()
        {
            var belts = Place(Belt, 0, 1);
            Factory.WriteObjectConn(-belts[0], 0, true, -belts[1], 1);
            var tool = Build.pathTool;
            // The fast belt replaces belts[1]. After its frame, the belt's wiring belongs to the
            // fast belt's prebuild.
            tool.buildPreviews = new() { new BuildPreview { item = FastBelt, pos = new Vector3(1, 0, 0), willRemoveCover = true, coverObjId = -belts[1] } };
            tool.CreatePrebuilds();
            Frame();
            Factory.ReadObjectConn(-belts[0], 0, out _, out var coverId, out _);
            Assert.Equal(FastBelt.ID, Factory.prebuildPool[-coverId].protoId);

            Undo();
            Factory.ReadObjectConn(-belts[0], 0, out _, out coverId, out var coverSlot);
            // Undo brings back the plain belt, wired on the same slot 1 it had before.
            Assert.Equal((Belt.ID, 1), (Factory.prebuildPool[-coverId].protoId, coverSlot));
        }

        [Fact]
        public void RestoredObjectTakesItsItemFromTheHandThenThePackageElseNeedsIt()
        {
            var belts = Place(Belt, 0, 1);
            Build.DoDismantleObject(-belts[0]);
            Frame();
            // One belt in hand, which the restored belt uses before any belt from the package.
            Player.inhandItemId = Belt.ID;
            Player.inhandItemCount = 1;
            Undo();
            Assert.Equal((0, 10 - 1), (Player.inhandItemCount, Player.package.GetItemCount(Belt.ID)));

            Build.DoDismantleObject(-belts[1]);
            Frame();
            var count = 100;
            var itemId = Belt.ID;
            // TakeTailItems clamps 100 down to the count held, so this empties the package of
            // belts.
            Player.package.TakeTailItems(ref itemId, ref count, out _);
            Undo();
            // With no belt in hand or package, the restored prebuild keeps itemRequired at 1,
            // waiting for its item.
            Assert.Equal(1, Factory.prebuildPool[-History.Redo[0].Changes[0].Target.Id].itemRequired);
        }
    }
}
