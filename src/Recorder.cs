/*
 * Turns factory edits into undo steps through Harmony patches on the build tools, on
 * PlanetFactory's add, remove, dismantle and upgrade calls, and on settings paste. Each patch adds
 * a Change to the single open step, which belongs to one factory history; Flush moves it onto that
 * history's undo list at the end of the frame or when a change for another factory arrives. Steps
 * recorded while the build button is held share a hold id and merge. The build tools' prefixes
 * read the links of objects a build will cover before CreatePrebuilds runs, and the dismantle
 * patch uses them in place of a fresh read.
 */
using System.Collections.Generic;
using HarmonyLib;
using NebulaAPI;

namespace FactoryUndo
{
    [HarmonyPatch]
    internal static class Recorder
    {
        /// <summary>
        /// Upper bound on undo steps per factory; the oldest drop from the front and the redo list
        /// is not bounded here.
        /// </summary>
        private const int MaxHistory = 200;

        /// <summary>
        /// Locked on each access; the other static state here is not.
        /// </summary>
        private static readonly Dictionary<PlanetFactory, FactoryHistory> Histories = new Dictionary<PlanetFactory, FactoryHistory>();
        /// <summary>
        /// Keyed by object id, filled by CaptureCover and emptied by EndFrame and Clear, so a
        /// capture only lasts until the frame ends.
        /// </summary>
        private static readonly Dictionary<int, List<Connection>> CoverConnections = new Dictionary<int, List<Connection>>();

        /// <summary>
        /// Set together with _openStep in Record and cleared together with it in Flush.
        /// </summary>
        private static FactoryHistory _openHistory;
        private static UndoStep _openStep;
        /// <summary>
        /// Counts up once per frame while the build button is up and stays fixed while it is held.
        /// </summary>
        private static int _holdId;

        /// <summary>
        /// Set by Replayer around a replay and read by IsRecording.
        /// </summary>
        internal static bool Replaying;

        // Nothing is tracked in the menu demo or in a multiplayer game.
        private static bool IsTracking => !DSPGame.IsMenuDemo && !NebulaModAPI.IsMultiplayerActive;

        // Changes made while a step is being replayed are not recorded as new edits.
        private static bool IsRecording => !Replaying && IsTracking;

        internal static FactoryHistory Find(PlanetFactory factory)
        {
            lock (Histories)
            {
                return Histories.TryGetValue(factory, out var history) ? history : null;
            }
        }

        internal static void EndFrame()
        {
            // Everything recorded during one frame becomes one step.
            Flush();
            CoverConnections.Clear();

            // While the build button is held, steps share a hold id, so a whole drag is undone at once.
            if (GameMain.isRunning && !VFInput._buildConfirm.pressing)
            {
                _holdId++;
            }
        }

        internal static void Clear()
        {
            _openHistory = null;
            _openStep = null;
            CoverConnections.Clear();
            lock (Histories)
            {
                Histories.Clear();
            }
        }

        private static FactoryHistory HistoryOf(PlanetFactory factory)
        {
            lock (Histories)
            {
                if (!Histories.TryGetValue(factory, out var history))
                {
                    history = new FactoryHistory(factory);
                    Histories[factory] = history;
                }

                return history;
            }
        }

        private static bool Exists(PlanetFactory factory, int objId)
        {
            // An id is live when the pool slot at its absolute value still carries that id, and 0
            // is never live; for example -5 is live when prebuildPool[5].id is 5.
            return objId > 0
                ? factory.entityPool[objId].id == objId
                : objId < 0 && factory.prebuildPool[-objId].id == -objId;
        }

        private static void Record(FactoryHistory history, Change change)
        {
            // A change for another factory closes the current step first, so a step never mixes
            // factories.
            if (!ReferenceEquals(_openHistory, history))
            {
                Flush();
            }

            _openHistory = history;
            // A step opened while the build button is held gets the current hold id; otherwise the
            // id is null and never merges.
            _openStep ??= new UndoStep(VFInput._buildConfirm.pressing ? _holdId : (int?)null);
            _openStep.Changes.Add(change);
        }

        private static void Flush()
        {
            if (_openStep == null || _openHistory == null)
            {
                return;
            }

            var step = _openStep;
            var history = _openHistory;
            _openStep = null;
            _openHistory = null;

            var undo = history.Undo;
            // For example a drag over three frames flushes three times with one hold id, and the
            // second and third flushes append to the first step instead of adding steps.
            if (step.HoldId != null && undo.Count > 0 && undo[undo.Count - 1].HoldId == step.HoldId)
            {
                undo[undo.Count - 1].Changes.AddRange(step.Changes);
            }
            else
            {
                undo.Add(step);
            }

            // A new edit makes the old line unreachable, and keeping it would let a redo resurrect positions the player has since built over.
            history.Redo.Clear();
            // With 201 steps the first one is removed, leaving 200.
            if (undo.Count > MaxHistory)
            {
                undo.RemoveRange(0, undo.Count - MaxHistory);
            }
        }

        private static void CaptureCover(PlanetFactory factory, int coverObjId)
        {
            // Uses IsTracking rather than IsRecording, so covers are captured during a replay as
            // well; ids such as 0 that are not live are ignored.
            if (IsTracking && Exists(factory, coverObjId))
            {
                CoverConnections[coverObjId] = ObjectSnapshot.ReadConnections(HistoryOf(factory), coverObjId);
            }
        }

        // --- Belts ---------------------------------------------------------------------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BuildTool_Path), "CreatePrebuilds")]
        private static void BeforePathBuild(BuildTool_Path __instance, out PathStart __state)
        {
            foreach (var preview in __instance.buildPreviews)
            {
                if (preview.willRemoveCover)
                {
                    CaptureCover(__instance.factory, preview.coverObjId);
                }
            }

            // __state carries the path start to the postfix; null when not recording, which makes
            // the postfix return at once.
            __state = IsRecording ? StartOf(__instance) : null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildTool_Path), "CreatePrebuilds")]
        private static void AfterPathBuild(BuildTool_Path __instance, PathStart __state)
        {
            // The start is attached only when this build left an open step on the tool's own
            // factory.
            if (__state == null || _openStep == null || !ReferenceEquals(_openHistory?.Factory, __instance.factory))
            {
                return;
            }

            _openStep.PathBefore = __state;
            // An after-start is kept only while the tool is still at stage 1 after building; null
            // otherwise, which makes MovePathStart do nothing.
            _openStep.PathAfter = __instance.controller.cmd.stage == 1 ? StartOf(__instance) : null;
        }

        private static PathStart StartOf(BuildTool_Path tool)
        {
            // A startObjectId of 0 means no start object and is stored as a null target.
            return new PathStart(tool.startObjectId != 0 ? HistoryOf(tool.factory).Track(tool.startObjectId) : null, tool.startNearestAddonAreaIdx, tool.startTarget, tool.startTilt);
        }

        // --- Inserters -----------------------------------------------------------------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BuildTool_Inserter), "CreatePrebuilds")]
        private static void BeforeInserterBuild(BuildTool_Inserter __instance)
        {
            foreach (var preview in __instance.buildPreviews)
            {
                if (preview.willRemoveCover)
                {
                    CaptureCover(__instance.factory, preview.coverObjId);
                }
            }
        }

        // --- Blueprint paste -----------------------------------------------------------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BuildTool_BlueprintPaste), "CreatePrebuilds")]
        private static void BeforeBlueprintBuild(BuildTool_BlueprintPaste __instance)
        {
            // Only the first bpCursor pool entries are checked; entries without a cover carry id
            // 0, which Exists rejects.
            for (var i = 0; i < __instance.bpCursor; i++)
            {
                CaptureCover(__instance.factory, __instance.bpPool[i].coverObjId);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetFactory), "AddPrebuildDataWithComponents")]
        private static void AfterAddPrebuild(PlanetFactory __instance, ref PrebuildData prebuild, int __result)
        {
            // A zero result or a prebuild already marked destroyed is not recorded; the new
            // prebuild is tracked under its negative id.
            if (__result == 0 || prebuild.isDestroyed || !IsRecording)
            {
                return;
            }

            var history = HistoryOf(__instance);
            Record(history, new Change(ChangeKind.Created, history.Track(-__result)));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetFactory), "AddEntityDataWithComponents")]
        private static void AfterAddEntity(PlanetFactory __instance, int prebuildId, int __result)
        {
            // Only entities built from a prebuild, with a positive prebuildId, move a tracked id.
            if (__result == 0 || prebuildId <= 0)
            {
                return;
            }

            // When a prebuild is built, the new entity takes over its tracked id.
            Find(__instance)?.Move(-prebuildId, __result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlanetFactory), "RemoveEntityWithComponents")]
        private static void BeforeRemoveEntity(PlanetFactory __instance, int id)
        {
            // The removed object's id is no longer tracked.
            Find(__instance)?.Forget(id);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlanetFactory), "RemovePrebuildWithComponents")]
        private static void BeforeRemovePrebuild(PlanetFactory __instance, int id)
        {
            // Negated to match the sign rule, where prebuilds are tracked under negative ids.
            Find(__instance)?.Forget(-id);
        }

        // --- Removal, which is the snapshot of what was there --------------------------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlanetFactory), "DismantleFinally")]
        private static void BeforeDismantle(PlanetFactory __instance, int objId)
        {
            if (!IsTracking || !Exists(__instance, objId))
            {
                return;
            }

            var history = HistoryOf(__instance);
            var target = history.Track(objId);
            // A cover capture from this frame takes precedence over reading the links now.
            if (!CoverConnections.TryGetValue(objId, out var connections))
            {
                connections = ObjectSnapshot.ReadConnections(history, objId);
            }

            // The snapshot is refreshed even during a replay, so a later restore rebuilds the
            // object as it stood when it was last removed.
            target.Snapshot = ObjectSnapshot.Capture(history, objId, connections);

            // Replaying a recorded dismantle removes the facility again, and recording that here would add a new step and wipe out the redo.
            if (!Replaying)
            {
                Record(history, new Change(ChangeKind.Removed, target));
            }
        }

        // --- Upgrades ------------------------------------------------------------------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlanetFactory), "UpgradeFinally")]
        private static void BeforeUpgrade(PlanetFactory __instance, int objId, ItemProto replace_item_proto)
        {
            // A missing replacement proto is not recorded; the old proto id is read here, before
            // UpgradeFinally changes it.
            if (!IsRecording || replace_item_proto == null || !Exists(__instance, objId))
            {
                return;
            }

            var history = HistoryOf(__instance);
            var fromId = objId > 0 ? __instance.entityPool[objId].protoId : __instance.prebuildPool[-objId].protoId;
            Record(history, new Change(ChangeKind.Upgraded, history.Track(objId))
            {
                FromProtoId = fromId,
                ToProtoId = replace_item_proto.ID,
            });
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BuildingParameters), "PasteToFactoryObject")]
        private static void BeforePasteSettings(int objectId, PlanetFactory factory, out SettingsSnapshot __state)
        {
            // Settings are read before the paste overwrites them; null when not recording or the
            // object is not live.
            __state = IsRecording && Exists(factory, objectId) ? SettingsSnapshot.Capture(factory, objectId) : null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildingParameters), "PasteToFactoryObject")]
        private static void AfterPasteSettings(bool __result, int objectId, PlanetFactory factory, SettingsSnapshot __state)
        {
            // Recorded only when the paste reports success.
            if (!__result || __state == null)
            {
                return;
            }

            var history = HistoryOf(factory);
            Record(history, new Change(ChangeKind.Reconfigured, history.Track(objectId))
            {
                Settings = __state,
            });
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameMain), "End")]
        private static void BeforeGameEnd()
        {
            // Ending a game drops every history and the open step, so steps from one save are
            // never replayed in another.
            Clear();
        }
    }
}
