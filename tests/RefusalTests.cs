/*
 * Checks the cases where undo refuses or skips work: a box that still holds items, a step whose
 * objects are already gone, and a paused or multiplayer game. It also checks that game end and
 * multiplayer leave no history at all.
 */
using NebulaAPI;
using Xunit;

namespace FactoryUndo.Tests
{
    public class RefusalTests : GameTest
    {
        public RefusalTests()
        {
            Load();
        }

        [Fact]
        public void FullBoxBlocksUndoEmptyBoxGoesAndIgnoredStatesDoNothing()
        {
            var boxId = Construct(Box, 0);
            var box = Factory.factoryStorage.storagePool[Factory.entityPool[boxId].storageId];
            box.AddItem(Belt.ID, 3);

            // The box holds three belts, so undo is refused with a message and the step stays
            // filed for a later try.
            Undo();
            Assert.Contains("Undo blocked: a storage, tank, or station still holds items", Output.ToString());
            Assert.Equal(boxId, Factory.entityPool[boxId].id);
            Assert.Single(History.Undo);

            var itemId = Belt.ID;
            var count = 3;
            box.TakeTailItems(ref itemId, ref count, out _);
            Undo();
            Assert.Equal(0, Count(Box.ID));
            Undo();
            Assert.Contains("Nothing to undo", Output.ToString());

            Redo();
            Assert.Equal(1, Count(Box.ID));
            // Undo while paused and undo while multiplayer is active both leave the box in place,
            // so the count stays at 1.
            GameMain.isPaused = true;
            Undo();
            GameMain.isPaused = false;
            NebulaModAPI.IsMultiplayerActive = true;
            Undo();
            Assert.Equal(1, Count(Box.ID));
        }

        [Fact]
        public void StepWithNothingToApplyIsDroppedAndTheOlderOneApplied()
        {
            var first = Place(Belt, 0)[0];
            var second = Place(Belt, 1)[0];
            Factory.RemovePrebuildWithComponents(second);

            // The second belt was removed outside the history, so its step has nothing left to
            // apply. That step is dropped and the first belt's step is undone instead, which
            // leaves one redo step.
            Undo();
            Assert.Equal(0, Factory.prebuildPool[first].id);
            Assert.Empty(History.Undo);
            Assert.Single(History.Redo);
        }

        [Fact]
        public void NothingIsFiledInAMultiplayerGame()
        {
            NebulaModAPI.IsMultiplayerActive = true;
            Place(Belt, 0);
            Assert.Null(History);
        }

        [Fact]
        public void GameEndDropsTheHistories()
        {
            Place(Belt, 0);
            GameMain.End();
            Assert.Null(History);
        }
    }
}
