/*
 * Checks the plugin's whole lifetime. After Load, the two rebindable keys and six texts exist, and
 * a placement files one undo step. Once the plugin object is destroyed, no Harmony patch it owned
 * remains and a further build files nothing.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace FactoryUndo.Tests
{
    public class LoadTests : GameTest
    {
        [Fact]
        public void LoadingRegistersKeysAndTextsAndRecordsUntilUnloaded()
        {
            Load();

            var undo = DSPGame.key.builtinKeys.Single(key => key.name == "GeosFactoryUndo");
            var redo = DSPGame.key.builtinKeys.Single(key => key.name == "GeosFactoryRedo");
            // Undo is Ctrl+Z and redo is the same key with Shift added, so the two modifier values
            // differ only by the Shift flag.
            Assert.Equal(((int)KeyCode.Z, (byte)ECtrlKeyType.Ctrl), (undo.key.keyCode, undo.key.modifier));
            Assert.Equal(((int)KeyCode.Z, (byte)(ECtrlKeyType.Ctrl | ECtrlKeyType.Shift)), (redo.key.keyCode, redo.key.modifier));
            // Both keys share one conflict group and can be overridden, so a player may rebind
            // either of them.
            Assert.All(new[] { undo, redo }, key => Assert.True(key.conflictGroup == 2052 && key.canOverride));
            Assert.Equal(
                new[] { "Undo factory change", "Redo factory change", "Nothing to undo", "Nothing to redo", "Undo blocked: a storage, tank, or station still holds items", "Redo blocked: a storage, tank, or station still holds items" },
                new[] { "KEYGeosFactoryUndo", "KEYGeosFactoryRedo", "GeosFactoryUndoNothingToUndo", "GeosFactoryUndoNothingToRedo", "GeosFactoryUndoUndoBlocked", "GeosFactoryUndoRedoBlocked" }.Select(Localization.Translate));

            Place(Belt, 0);
            Assert.Single(History.Undo);

            Object.Destroy(Plugin);
            Plugin = null;
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains("com.talteza.dsp.factoryundo"));
            // Running a path build after unloading must not bring the history back.
            Build.pathTool.CreatePrebuilds();
            Assert.Null(History);
        }
    }
}
