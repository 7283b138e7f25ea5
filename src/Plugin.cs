/*
 * Sets up two rebindable keys, Ctrl+Z to undo and Ctrl+Shift+Z to redo, their English and Chinese
 * texts, the Recorder patches, and the step that turns off BlueprintTweaks' own undo. Every frame
 * Update first closes the Recorder's open step, then, unless input, pause, menu, scene change,
 * respawn or multiplayer blocks it, runs undo or redo on the local planet. Run takes steps off one
 * stack and puts the applied one onto the other, so the step just undone becomes the next redo.
 */
using BepInEx;
using CommonAPI;
using CommonAPI.Systems;
using CommonAPI.Systems.ModLocalization;
using HarmonyLib;
using NebulaAPI;
using UnityEngine;

namespace FactoryUndo
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("dsp.common-api.CommonAPI")]
    [BepInDependency("dsp.nebula-multiplayer-api")]
    [BepInDependency(BlueprintTweaksUndo.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [CommonAPISubmoduleDependency(nameof(CustomKeyBindSystem), nameof(LocalizationModule))]
    public class Plugin : BaseUnityPlugin
    {
        private const string GUID = "com.talteza.dsp.factoryundo";
        private const string NAME = "FactoryUndo";
        private const string VERSION = "0.1.0";

        /// <summary>
        /// Localization keys, registered with their texts in Awake and looked up with
        /// Localization.Translate in Run.
        /// </summary>
        private const string NothingToUndoText = "GeosFactoryUndoNothingToUndo";
        private const string NothingToRedoText = "GeosFactoryUndoNothingToRedo";
        private const string UndoBlockedText = "GeosFactoryUndoUndoBlocked";
        private const string RedoBlockedText = "GeosFactoryUndoRedoBlocked";

        private PressKeyBind _undoKey;
        private PressKeyBind _redoKey;
        private Harmony _harmony;

        private void Awake()
        {
            _undoKey = CustomKeyBindSystem.RegisterKeyBindWithReturn<PressKeyBind>(new BuiltinKey
            {
                key = new CombineKey((int)KeyCode.Z, (byte)ECtrlKeyType.Ctrl, ECombineKeyAction.OnceClick, false),
                conflictGroup = 2052,
                name = "GeosFactoryUndo",
                canOverride = true,
            });
            // Redo differs from undo only by the added Shift; Update checks the undo key first and
            // looks at redo only when undo is not pressed.
            _redoKey = CustomKeyBindSystem.RegisterKeyBindWithReturn<PressKeyBind>(new BuiltinKey
            {
                key = new CombineKey((int)KeyCode.Z, (byte)(ECtrlKeyType.Ctrl | ECtrlKeyType.Shift), ECombineKeyAction.OnceClick, false),
                conflictGroup = 2052,
                name = "GeosFactoryRedo",
                canOverride = true,
            });

            LocalizationModule.RegisterTranslation("KEYGeosFactoryUndo", "Undo factory change", "撤销工厂操作", "");
            LocalizationModule.RegisterTranslation("KEYGeosFactoryRedo", "Redo factory change", "重做工厂操作", "");
            LocalizationModule.RegisterTranslation(NothingToUndoText, "Nothing to undo", "没有可撤销的操作", "");
            LocalizationModule.RegisterTranslation(NothingToRedoText, "Nothing to redo", "没有可重做的操作", "");
            LocalizationModule.RegisterTranslation(UndoBlockedText, "Undo blocked: a storage, tank, or station still holds items", "无法撤销：储物仓、储液罐或物流运输站内仍有物品", "");
            LocalizationModule.RegisterTranslation(RedoBlockedText, "Redo blocked: a storage, tank, or station still holds items", "无法重做：储物仓、储液罐或物流运输站内仍有物品", "");

            _harmony = new Harmony(GUID);
            // Recorder is patched before Disable runs and Disable patches through this same
            // Harmony instance, so UnpatchSelf in OnDestroy removes both the recording patches and
            // the skip patches.
            _harmony.PatchAll(typeof(Recorder));
            BlueprintTweaksUndo.Disable(_harmony, Logger);
            Logger.LogInfo($"{NAME} {VERSION} loaded");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            _harmony = null;
            // Dropping all histories here means nothing recorded before a reload can be replayed
            // afterwards.
            Recorder.Clear();
        }

        private void Update()
        {
            // Called before the early return, so the open step still closes once per frame while
            // the keys are ignored.
            Recorder.EndFrame();

            // In a multiplayer game, a local replay would make this factory disagree with the other players'.
            if (VFInput.inputing
                || !GameMain.isRunning
                || NebulaModAPI.IsMultiplayerActive
                || GameMain.isPaused
                || GameMain.instance.isMenuDemo
                || GameMain.inOtherScene
                || GameMain.mainPlayer.respawning
                || VFInput.inFullscreenGUI
                || VFInput._buildConfirm.pressing)
            {
                return;
            }

            if (_undoKey.keyValue)
            {
                Run(true);
            }
            else if (_redoKey.keyValue)
            {
                Run(false);
            }
        }

        private static void Run(bool undo)
        {
            var planet = GameMain.localPlanet;
            if (planet?.factory == null || !planet.factoryLoaded)
            {
                return;
            }

            var history = Recorder.Find(planet.factory);
            if (history != null)
            {
                // from is the stack being taken from and to the one that receives the applied
                // step.
                var from = undo ? history.Undo : history.Redo;
                var to = undo ? history.Redo : history.Undo;
                // A step that changes nothing is dropped without being moved and the next older
                // one is tried; for example with three undo steps where nothing in the top two can
                // still be applied, one press discards those two and undoes the third.
                while (from.Count > 0)
                {
                    var step = from[from.Count - 1];
                    var outcome = Replayer.Replay(history, step, undo);
                    // A blocked step stays on its stack, so the same key retries it once the items
                    // are gone.
                    if (outcome == ReplayOutcome.BlockedByItems)
                    {
                        UIRealtimeTip.Popup(Localization.Translate(undo ? UndoBlockedText : RedoBlockedText), false, 0);
                        return;
                    }

                    from.RemoveAt(from.Count - 1);
                    if (outcome != ReplayOutcome.NothingToApply)
                    {
                        to.Add(step);
                        return;
                    }
                }
            }

            // Reached when the planet has no history yet or the loop emptied the stack.
            UIRealtimeTip.Popup(Localization.Translate(undo ? NothingToUndoText : NothingToRedoText), false, 0);
        }
    }
}
