/*
 * Captures enough of a removed facility to rebuild it later: a copy of its build data, its extra
 * info text and its slot links to other objects. Capture chooses the entity or the prebuild pool
 * by the sign of the id, positive for entities and negative for prebuilds. ReadConnections walks
 * the object's slots and stores each far end through history.Track, so a link can be rewired by
 * whatever id that object has at replay time. ToPrebuild gives out the saved data with a freshly
 * cloned parameters array, so a snapshot can be rebuilt more than once.
 */
using System.Collections.Generic;

namespace FactoryUndo
{
    /// <summary>
    /// One link from a slot on the snapshotted object to a slot on another object;
    /// Replayer.Reconnect writes it back from this side.
    /// </summary>
    internal readonly struct Connection
    {
        public readonly int Slot;
        /// <summary>
        /// The direction as ReadObjectConn reported it for this object's slot, passed back
        /// unchanged to WriteObjectConn.
        /// </summary>
        public readonly bool IsOutput;
        /// <summary>
        /// Held as a tracked object rather than a raw id, and its Id is read when reconnecting; an
        /// Id of 0 makes Reconnect skip the link.
        /// </summary>
        public readonly TrackedObject Other;
        public readonly int OtherSlot;

        public Connection(int slot, bool isOutput, TrackedObject other, int otherSlot)
        {
            Slot = slot;
            IsOutput = isOutput;
            Other = other;
            OtherSlot = otherSlot;
        }
    }

    // A facility's inputs and outputs arrive when its prebuild is built, so to bring it back they have to be captured from the facility itself.
    internal sealed class ObjectSnapshot
    {
        /// <summary>
        /// Private so callers go through ToPrebuild, which clones parameters instead of handing out
        /// the saved array.
        /// </summary>
        private readonly PrebuildData _prebuild;
        public readonly string ExtraInfo;
        /// <summary>
        /// May be a list captured earlier in the frame for a covered object, not a fresh read; see
        /// Recorder.BeforeDismantle.
        /// </summary>
        public readonly List<Connection> Connections;

        public ObjectSnapshot(PrebuildData prebuild, string extraInfo, List<Connection> connections)
        {
            _prebuild = prebuild;
            ExtraInfo = extraInfo;
            Connections = connections;
        }

        /// <summary>
        /// For example objId 12 reads entityPool[12] and its entity extra info, while objId -7
        /// reads prebuildPool[7] and its prebuild extra info. Connections are passed in because the
        /// caller may already hold them from a cover capture.
        /// </summary>
        public static ObjectSnapshot Capture(FactoryHistory history, int objId, List<Connection> connections)
        {
            var factory = history.Factory;
            if (objId > 0)
            {
                return new ObjectSnapshot(FromEntity(factory, objId), factory.ReadExtraInfoOnEntity(objId), connections);
            }

            return new ObjectSnapshot(FromPrebuild(factory, -objId), factory.ReadExtraInfoOnPrebuild(-objId), connections);
        }

        public static List<Connection> ReadConnections(FactoryHistory history, int objId)
        {
            var connections = new List<Connection>();
            var factory = history.Factory;
            // A monitor gets an empty list, and links to monitors are dropped below, so monitor
            // wiring is never restored.
            if (PrefabOf(factory, objId)?.isMonitor == true)
            {
                return connections;
            }

            // Slots 0 through 15 are read; a slot with no link reports other id 0 and is skipped.
            for (var slot = 0; slot < 16; slot++)
            {
                factory.ReadObjectConn(objId, slot, out var isOutput, out var otherId, out var otherSlot);
                if (otherId != 0 && PrefabOf(factory, otherId)?.isMonitor != true)
                {
                    connections.Add(new Connection(slot, isOutput, history.Track(otherId), otherSlot));
                }
            }

            return connections;
        }

        public PrebuildData ToPrebuild()
        {
            var prebuild = _prebuild;
            // Each call clones the array, so a rebuilt prebuild never shares it with the snapshot;
            // a null array stays null.
            prebuild.parameters = (int[])_prebuild.parameters?.Clone();
            return prebuild;
        }

        private static PrefabDesc PrefabOf(PlanetFactory factory, int objId)
        {
            // Same sign rule as Capture: entityPool for positive ids, prebuildPool at the negated
            // id otherwise.
            var modelIndex = objId > 0 ? factory.entityPool[objId].modelIndex : factory.prebuildPool[-objId].modelIndex;
            // Null when the model slot or its prefab is empty; callers compare with true so a
            // missing prefab counts as not a monitor.
            return LDB.models.modelArray[modelIndex]?.prefabDesc;
        }

        private static PrebuildData FromPrebuild(PlanetFactory factory, int prebuildId)
        {
            ref var source = ref factory.prebuildPool[prebuildId];
            return new PrebuildData
            {
                protoId = source.protoId,
                modelIndex = source.modelIndex,
                pos = source.pos,
                rot = source.rot,
                pos2 = source.pos2,
                rot2 = source.rot2,
                tilt = source.tilt,
                pickOffset = source.pickOffset,
                insertOffset = source.insertOffset,
                recipeId = source.recipeId,
                filterId = source.filterId,
                parameters = (int[])source.parameters?.Clone(),
                paramCount = source.paramCount,
                content = source.content,
            };
        }

        private static PrebuildData FromEntity(PlanetFactory factory, int entityId)
        {
            ref var entity = ref factory.entityPool[entityId];
            var settings = BuildingParameters.zero;
            settings.CopyFromFactoryObject(entityId, factory, true, true);

            // Both ends start at the entity's own position and rotation; only inserters overwrite
            // pos2 and rot2 below.
            var prebuild = new PrebuildData
            {
                protoId = entity.protoId,
                modelIndex = entity.modelIndex,
                pos = entity.pos,
                rot = entity.rot,
                pos2 = entity.pos,
                rot2 = entity.rot,
                tilt = entity.tilt,
                recipeId = settings.recipeId,
                filterId = settings.filterId,
                content = settings.content,
            };
            // Recipe, filter, content and parameters come from the entity's current settings, so
            // later changes to them are kept.
            settings.ToParamsArray(ref prebuild.parameters, ref prebuild.paramCount);

            // An inserter's second end and its offsets are kept on its component, not on the entity.
            if (entity.inserterId != 0)
            {
                ref var inserter = ref factory.factorySystem.inserterPool[entity.inserterId];
                prebuild.pos2 = factory.factorySystem.inserterPosePool[entity.inserterId].pos2;
                prebuild.rot2 = factory.factorySystem.inserterPosePool[entity.inserterId].rot2;
                prebuild.pickOffset = inserter.pickOffset;
                prebuild.insertOffset = inserter.insertOffset;
            }

            var prefab = LDB.models.modelArray[entity.modelIndex]?.prefabDesc;
            // Only miners with a positive period get their vein list copied into parameters.
            if (prefab != null && prefab.minerType != EMinerType.None && prefab.minerPeriod > 0)
            {
                ref var miner = ref factory.factorySystem.minerPool[entity.minerId];
                var veinIndex = 0;
                // A vein collector takes its filter from the first storage slot of its station;
                // the array is sized veinCount + 2048, settings are written into it again and
                // veins start at index 2048, so 3 veins land at 2048, 2049 and 2050.
                if (prefab.isVeinCollector)
                {
                    prebuild.filterId = factory.transport.stationPool[entity.stationId].storage[0].itemId;
                    veinIndex = 2048;
                    prebuild.InitParametersArray(miner.veinCount + 2048);
                    settings.ToParamsArray(ref prebuild.parameters, ref prebuild.paramCount);
                }
                else
                {
                    // Other miners take the filter from the entity's sign icon and store veins
                    // from index 0.
                    prebuild.filterId = (int)factory.entitySignPool[entityId].iconId0;
                    prebuild.InitParametersArray(miner.veinCount);
                }

                // With zero veins nothing is copied and the array stays as sized.
                if (miner.veinCount > 0)
                {
                    System.Array.Copy(miner.veins, 0, prebuild.parameters, veinIndex, miner.veinCount);
                }
            }

            return prebuild;
        }
    }
}
