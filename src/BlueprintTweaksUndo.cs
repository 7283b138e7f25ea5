using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;

namespace FactoryUndo
{
    // BlueprintTweaks ships its own factory undo. While that feature is enabled, its undo patches are removed, its undo and redo
    // are skipped, and its key bindings are taken out of the options window.
    internal static class BlueprintTweaksUndo
    {
        internal const string Guid = "org.kremnev8.plugin.BlueprintTweaks";
        private const string UndoNamespace = "BlueprintTweaks.FactoryUndo";

        /// <summary>
        /// Does nothing unless BlueprintTweaks is loaded and its "Features" / "factoryUndo" setting
        /// is true. With that setting off, its undo is left in place.
        /// </summary>
        internal static void Disable(Harmony harmony, ManualLogSource log)
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info)
                || !info.Instance.Config.TryGetEntry<bool>("Features", "factoryUndo", out var entry)
                || !entry.Value)
            {
                return;
            }

            var manager = AccessTools.TypeByName($"{UndoNamespace}.UndoManager");
            var undo = AccessTools.Method(manager, "TryUndo");
            var redo = AccessTools.Method(manager, "TryRedo");
            if (undo == null || redo == null)
            {
                log.LogWarning("BlueprintTweaks' undo was not found, so it is still on");
                return;
            }

            // Only the patches from its undo namespace are removed; the rest of BlueprintTweaks keeps working.
            // The patched-method list is copied before the loop because Unpatch changes the set of
            // patched methods while it runs.
            foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            {
                var patchInfo = Harmony.GetPatchInfo(method);
                foreach (var patch in patchInfo.Prefixes.Concat(patchInfo.Postfixes).Concat(patchInfo.Transpilers).Concat(patchInfo.Finalizers))
                {
                    if (patch.owner == Guid && patch.PatchMethod.DeclaringType?.Namespace == UndoNamespace)
                    {
                        harmony.Unpatch(method, patch.PatchMethod);
                    }
                }
            }

            var skip = new HarmonyMethod(typeof(BlueprintTweaksUndo), nameof(Skip));
            // A prefix that returns false keeps their undo and redo from running.
            harmony.Patch(undo, prefix: skip);
            harmony.Patch(redo, prefix: skip);

            // Their key bindings are dropped from the list the options window shows.
            // Priority.Last makes this prefix run after any other prefix on _OnCreate.
            var hide = new HarmonyMethod(typeof(BlueprintTweaksUndo), nameof(HideKeys)) { priority = Priority.Last };
            harmony.Patch(AccessTools.Method(typeof(UIOptionWindow), "_OnCreate"), prefix: hide);
        }

        private static bool Skip() => false;

        private static void HideKeys()
        {
            // The array itself is replaced, so the two keys are gone for everything that reads
            // builtinKeys afterwards, not only for this window.
            DSPGame.key.builtinKeys = DSPGame.key.builtinKeys
                .Where(key => key.name != "FactoryUndo" && key.name != "FactoryRedo")
                .ToArray();
        }
    }
}
