/*
 * Applies one recorded step forward or backward. Replay sorts the step's changes into objects to
 * destroy, objects to restore, upgrades and settings, walking the changes in reverse for an undo.
 * It refuses the whole step if any object to destroy still holds items, then dismantles, restores,
 * reconnects and finishes restored objects in separate passes, then applies upgrades and settings.
 * It reports NothingToApply when no pass changed anything, and only after a change does it move
 * the belt tool's start.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace FactoryUndo
{
    internal enum ReplayOutcome
    {
        // Everything that could be undone was already out of the world.
        NothingToApply,
        /// <summary>
        /// At least one dismantle, restore, upgrade or settings change took effect.
        /// </summary>
        Applied,
        // A storage, tank, or station still holds items.
        BlockedByItems,
    }

    internal static class Replayer
    {
        internal static ReplayOutcome Replay(FactoryHistory history, UndoStep step, bool undo)
        {
            var factory = history.Factory;
            var destroy = new List<TrackedObject>();
            var restore = new List<TrackedObject>();
            var upgrades = new List<Change>();
            var settings = new List<Change>();

            var count = step.Changes.Count;
            for (var i = 0; i < count; i++)
            {
                // An undo walks the changes last to first, a redo first to last.
                var change = step.Changes[undo ? count - 1 - i : i];
                switch (change.Kind)
                {
                    // On undo a Created change is destroyed and a Removed change restored; on redo
                    // the two swap.
                    case ChangeKind.Created:
                        (undo ? destroy : restore).Add(change.Target);
                        break;
                    case ChangeKind.Removed:
                        (undo ? restore : destroy).Add(change.Target);
                        break;
                    case ChangeKind.Upgraded:
                        upgrades.Add(change);
                        break;
                    case ChangeKind.Reconfigured:
                        settings.Add(change);
                        break;
                }
            }

            // Every target is checked before anything is dismantled, so a blocked step leaves the
            // factory as it was.
            foreach (var target in destroy)
            {
                if (HoldsItems(factory, target.Id))
                {
                    return ReplayOutcome.BlockedByItems;
                }
            }

            var player = GameMain.mainPlayer;
            var build = player.controller.actionBuild;
            // The build action's factory references are set before its dismantle and upgrade calls
            // are used below.
            build.SetFactoryReferences();
            build.SetToolsFactoryReferences();

            var changed = false;

            // Dismantles and upgrades go through the same calls a player's click uses; the recording switch keeps them from being filed as a new edit.
            Recorder.Replaying = true;
            try
            {
                foreach (var target in destroy)
                {
                    // An Id of 0 marks a target that is not in the world now, and it is skipped.
                    if (target.Id != 0 && build.DoDismantleObject(target.Id))
                    {
                        changed = true;
                    }
                }

                var restored = new List<TrackedObject>();
                foreach (var target in restore)
                {
                    if (Restore(history, target, player))
                    {
                        restored.Add(target);
                        changed = true;
                    }
                }

                // Only now, when every piece it connects to exists again, because a belt's two ends both have to be there before either can be wired.
                foreach (var target in restored)
                {
                    Reconnect(factory, target);
                }

                foreach (var target in restored)
                {
                    FinishRestore(factory, target);
                }

                foreach (var change in upgrades)
                {
                    // Undo goes back to FromProtoId and redo to ToProtoId; DoUpgradeObject is
                    // given that item's Grade.
                    var proto = LDB.items.Select(undo ? change.FromProtoId : change.ToProtoId);
                    if (change.Target.Id != 0 && proto != null && build.DoUpgradeObject(change.Target.Id, proto.Grade, 0, out _))
                    {
                        changed = true;
                    }
                }

                if (upgrades.Count > 0)
                {
                    // Called once for the whole step, and only when there were upgrades.
                    factory.planet.physics.SetPlanetPhysicsColliderDirty();
                }

                foreach (var change in settings)
                {
                    var objId = change.Target.Id;
                    // Read before Restore overwrites the object, and used only if Restore
                    // succeeds.
                    var current = objId != 0 ? SettingsSnapshot.Capture(factory, objId) : null;
                    if (current != null && change.Settings.Restore(factory, objId))
                    {
                        // So that undoing again puts this one back, and not some older setting.
                        change.Settings = current;
                        changed = true;
                    }
                }
            }
            finally
            {
                // Cleared even if a pass throws, otherwise every later edit would go unrecorded.
                Recorder.Replaying = false;
            }

            if (!changed)
            {
                return ReplayOutcome.NothingToApply;
            }

            // On undo the tool's start moves from the post-build position to the pre-build one; on
            // redo the other way.
            MovePathStart(build, undo ? step.PathAfter : step.PathBefore, undo ? step.PathBefore : step.PathAfter);

            return ReplayOutcome.Applied;
        }

        // A belt being dragged out is anchored on its start object, so when that object was replaced the start has to follow it.
        private static void MovePathStart(PlayerAction_Build build, PathStart from, PathStart to)
        {
            var tool = build.pathTool;
            // Only a path tool that is active, at stage 1 and still anchored at the expected
            // position is moved.
            if (from == null || to == null
                || !ReferenceEquals(build.activeTool, tool)
                || tool.controller.cmd.stage != 1
                || tool.startTarget != from.Position)
            {
                return;
            }

            tool.startObjectId = to.Target?.Id ?? 0;
            tool.startNearestAddonAreaIdx = to.NearestAddonAreaIdx;
            tool.startTarget = to.Position;
            tool.startTilt = to.Tilt;
        }

        // A storage, tank or station that still holds items, or has drones or ships out, is not dismantled.
        private static bool HoldsItems(PlanetFactory factory, int objId)
        {
            // Prebuilds, with negative ids, and id 0 count as holding nothing.
            if (objId <= 0)
            {
                return false;
            }

            ref var entity = ref factory.entityPool[objId];
            if (entity.storageId != 0 && !factory.factoryStorage.storagePool[entity.storageId].isEmpty)
            {
                return true;
            }

            if (entity.tankId != 0 && factory.factoryStorage.tankPool[entity.tankId].fluidCount > 0)
            {
                return true;
            }

            var station = entity.stationId != 0 ? factory.transport.stationPool[entity.stationId] : null;
            if (station == null)
            {
                return false;
            }

            if (station.workDroneCount > 0 || station.workShipCount > 0)
            {
                return true;
            }

            var storage = station.storage;
            for (var i = 0; i < storage.Length; i++)
            {
                if (storage[i].count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Restore(FactoryHistory history, TrackedObject target, Player player)
        {
            // Only a target that is out of the world and has a snapshot is rebuilt.
            if (target.Id != 0 || target.Snapshot == null)
            {
                return false;
            }

            var prebuild = target.Snapshot.ToPrebuild();
            var protoId = prebuild.protoId;
            var takeCount = 1;

            // The item comes from the hand when it holds one, otherwise from the inventory.
            if (player.inhandItemId == protoId && player.inhandItemCount > 0)
            {
                player.UseHandItems(takeCount, out _);
            }
            else
            {
                player.package.TakeTailItems(ref protoId, ref takeCount, out _);
            }

            // TakeTailItems takes takeCount by reference; if it comes back as anything but 1 the
            // prebuild is marked as still needing its item, while a hand item leaves it at 1 and
            // itemRequired at 0.
            prebuild.itemRequired = takeCount != 1 ? (byte)1 : (byte)0;

            var prebuildId = history.Factory.AddPrebuildDataWithComponents(prebuild);
            if (prebuildId == 0)
            {
                return false;
            }

            // The target is bound to the negative prebuild id, which Reconnect and FinishRestore
            // read back.
            history.Bind(target, -prebuildId);

            // Extra info saved with the object is written back onto the prebuild.
            if (!string.IsNullOrEmpty(target.Snapshot.ExtraInfo))
            {
                history.Factory.WriteExtraInfoOnPrebuild(prebuildId, target.Snapshot.ExtraInfo);
            }

            return true;
        }

        private static void Reconnect(PlanetFactory factory, TrackedObject target)
        {
            // The target's id is now negative, so the model comes from the prebuild pool.
            var prefab = LDB.models.modelArray[factory.prebuildPool[-target.Id].modelIndex]?.prefabDesc;
            foreach (var connection in target.Snapshot.Connections)
            {
                var otherId = connection.Other.Id;
                // Links whose other end is 0, and links from a belt to an inserter entity, are not
                // written.
                if (otherId == 0 || (prefab != null && prefab.isBelt && otherId > 0 && factory.entityPool[otherId].inserterId != 0))
                {
                    continue;
                }

                factory.ReadObjectConn(target.Id, connection.Slot, out _, out var occupant, out _);
                factory.ReadObjectConn(otherId, connection.OtherSlot, out _, out var otherOccupant, out _);
                // Written only when both slots are still free, so a link another object has taken
                // since is left as it is.
                if (occupant == 0 && otherOccupant == 0)
                {
                    factory.WriteObjectConn(target.Id, connection.Slot, connection.IsOutput, otherId, connection.OtherSlot);
                }
            }
        }

        // Refreshes the restored prebuild's display and, for a storage, the dispensers on it.
        private static void FinishRestore(PlanetFactory factory, TrackedObject target)
        {
            var prebuildId = -target.Id;
            factory.PostRefreshPrebuildDisplay(prebuildId, false);

            var prefab = LDB.models.modelArray[factory.prebuildPool[prebuildId].modelIndex]?.prefabDesc;
            if (prefab != null && prefab.isStorage && !prefab.isBattleBase)
            {
                factory.transport.RefreshDispenserOnStoragePrebuildBuild(target.Id);
            }
        }
    }
}
