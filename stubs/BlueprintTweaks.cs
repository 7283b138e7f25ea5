// Replacement for the BlueprintTweaks plug-in, which ships a factory undo of its own: it records
// what is placed, and its UndoManager takes the newest placement away and puts it back.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using CommonAPI.Systems;
using HarmonyLib;

namespace BlueprintTweaks
{
    [BepInPlugin(GUID, "BlueprintTweaks", "1.0.0")]
    public class BlueprintTweaksPlugin : BaseUnityPlugin
    {
        public const string GUID = "org.kremnev8.plugin.BlueprintTweaks";

        private Harmony _harmony;

        private void Awake()
        {
            Config.Bind("Features", "factoryUndo", true);
            CustomKeyBindSystem.RegisterKeyBindWithReturn<PressKeyBind>(new BuiltinKey { name = "FactoryUndo" });
            CustomKeyBindSystem.RegisterKeyBindWithReturn<PressKeyBind>(new BuiltinKey { name = "FactoryRedo" });
            _harmony = new Harmony(GUID);
            _harmony.PatchAll(typeof(FactoryUndo.UndoPatches));
        }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
        }
    }
}

namespace BlueprintTweaks.FactoryUndo
{
    [HarmonyPatch]
    internal static class UndoPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetFactory), "AddPrebuildDataWithComponents")]
        private static void AfterAddPrebuild(PlanetFactory __instance, PrebuildData prebuild, int __result)
        {
            if (!UndoManager.replaying)
            {
                prebuild.id = __result;
                UndoManager.undo.Add((__instance, prebuild));
                UndoManager.redo.Clear();
            }
        }
    }

    public static class UndoManager
    {
        public static readonly List<(PlanetFactory factory, PrebuildData prebuild)> undo = new List<(PlanetFactory, PrebuildData)>();
        public static readonly List<(PlanetFactory factory, PrebuildData prebuild)> redo = new List<(PlanetFactory, PrebuildData)>();
        internal static bool replaying;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TryUndo()
        {
            if (undo.Count > 0)
            {
                var last = undo[undo.Count - 1];
                undo.RemoveAt(undo.Count - 1);
                last.factory.RemovePrebuildWithComponents(last.prebuild.id);
                redo.Add(last);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TryRedo()
        {
            if (redo.Count > 0)
            {
                var last = redo[redo.Count - 1];
                redo.RemoveAt(redo.Count - 1);
                replaying = true;
                last.prebuild.id = last.factory.AddPrebuildDataWithComponents(last.prebuild);
                replaying = false;
                undo.Add(last);
            }
        }
    }
}
