/*
 * Verifies that upgrades and pasted building settings are filed as undoable steps, and that a
 * paste which fails files nothing.
 */
using Xunit;

namespace FactoryUndo.Tests
{
    public class UpgradeAndSettingsTests : GameTest
    {
        public UpgradeAndSettingsTests()
        {
            Load();
        }

        [Fact]
        public void UpgradeIsUndoneAndRedone()
        {
            var beltId = Construct(Belt, 0);
            Build.DoUpgradeObject(beltId, FastBelt.Grade, 0, out _);
            Frame();

            Undo();
            Assert.Equal((Belt.ID, Belt.ModelIndex), (Factory.entityPool[beltId].protoId, Factory.entityPool[beltId].modelIndex));
            // Undo restores both the proto and the model index, and marks the planet's colliders
            // dirty so they are rebuilt.
            Assert.True(Factory.planet.physics.colliderDirty);
            Redo();
            Assert.Equal(FastBelt.ID, Factory.entityPool[beltId].protoId);
        }

        [Fact]
        public void PastedSettingsAreUndoneAndRedone()
        {
            var assemblerId = Construct(Assembler, 0);
            new BuildingParameters { recipeId = 5 }.PasteToFactoryObject(assemblerId, Factory);
            Frame();

            Undo();
            Assert.Equal(0, Factory.entityPool[assemblerId].recipeId);
            Redo();
            Assert.Equal(5, Factory.entityPool[assemblerId].recipeId);
            // A second undo after the redo checks that the step went back onto the undo list.
            Undo();
            Assert.Equal(0, Factory.entityPool[assemblerId].recipeId);
        }

        [Fact]
        public void FailedPasteFilesNothing()
        {
            var assemblerId = Construct(Assembler, 0);
            Build.DoDismantleObject(assemblerId);
            Frame();
            var steps = History.Undo.Count;

            // The assembler was dismantled, so the paste returns false and the step count taken
            // beforehand stays unchanged.
            Assert.False(new BuildingParameters { recipeId = 5 }.PasteToFactoryObject(assemblerId, Factory));
            Frame();
            Assert.Equal(steps, History.Undo.Count);
        }
    }
}
