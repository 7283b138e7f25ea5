using System.Collections.Generic;

namespace FactoryUndo
{
    /// <summary>
    /// One factory's undo and redo steps, and the tracked objects they point at. Ids change as
    /// objects are built, removed and restored, so the steps hold TrackedObjects, and this keeps
    /// each live id pointing at its TrackedObject. For example, after Move(-4, 9) an entity built
    /// from prebuild 4 is found by Track(9), and a step that placed prebuild 4 now removes entity 9.
    /// </summary>
    internal sealed class FactoryHistory
    {
        public readonly PlanetFactory Factory;
        public readonly List<UndoStep> Undo = new List<UndoStep>();
        public readonly List<UndoStep> Redo = new List<UndoStep>();

        private readonly Dictionary<int, TrackedObject> _tracked = new Dictionary<int, TrackedObject>();

        public FactoryHistory(PlanetFactory factory)
        {
            Factory = factory;
        }

        public TrackedObject Track(int objId)
        {
            if (!_tracked.TryGetValue(objId, out var target))
            {
                target = new TrackedObject(objId);
                _tracked[objId] = target;
            }

            return target;
        }

        public void Move(int fromId, int toId)
        {
            if (_tracked.TryGetValue(fromId, out var target))
            {
                _tracked.Remove(fromId);
                Bind(target, toId);
            }
        }

        public void Forget(int objId)
        {
            if (_tracked.TryGetValue(objId, out var target))
            {
                _tracked.Remove(objId);
                target.Id = 0;
            }
        }

        public void Bind(TrackedObject target, int objId)
        {
            target.Id = objId;
            _tracked[objId] = target;
        }
    }

    /// <summary>
    /// One object across its removals and restores. Id is the entity id when above 0, the negated
    /// prebuild id when below 0, and 0 while the object is out of the world.
    /// </summary>
    internal sealed class TrackedObject
    {
        public int Id;
        // Taken when the object is removed, so a restore can bring it back as it was.
        public ObjectSnapshot Snapshot;

        public TrackedObject(int id)
        {
            Id = id;
        }
    }
}
