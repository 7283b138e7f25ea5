using System.Collections.Generic;
using UnityEngine;

namespace FactoryUndo
{
    internal enum ChangeKind
    {
        Created,
        Removed,
        Upgraded,
        Reconfigured,
    }

    /// <summary>
    /// What one player action did, undone and redone as a whole. Steps with the same HoldId were
    /// made during one hold of the build button and are merged.
    /// </summary>
    internal sealed class UndoStep
    {
        public readonly int? HoldId;
        public readonly List<Change> Changes = new List<Change>();
        // The path tool's start before and after the build, when a belt build moved it.
        public PathStart PathBefore;
        public PathStart PathAfter;

        public UndoStep(int? holdId)
        {
            HoldId = holdId;
        }
    }

    internal sealed class Change
    {
        public readonly ChangeKind Kind;
        public readonly TrackedObject Target;
        public int FromProtoId;
        public int ToProtoId;
        // The settings that a replay of this change puts back.
        public SettingsSnapshot Settings;

        public Change(ChangeKind kind, TrackedObject target)
        {
            Kind = kind;
            Target = target;
        }
    }

    /// <summary>
    /// Where the path tool drags a belt from. Target is null when the start is not on an object.
    /// </summary>
    internal sealed class PathStart
    {
        public readonly TrackedObject Target;
        public readonly int NearestAddonAreaIdx;
        public readonly Vector3 Position;
        public readonly float Tilt;

        public PathStart(TrackedObject target, int nearestAddonAreaIdx, Vector3 position, float tilt)
        {
            Target = target;
            NearestAddonAreaIdx = nearestAddonAreaIdx;
            Position = position;
            Tilt = tilt;
        }
    }

    /// <summary>
    /// An object's building settings (recipe, filter and the rest), as the game copies and pastes
    /// them.
    /// </summary>
    internal sealed class SettingsSnapshot
    {
        private readonly BuildingParameters _parameters;

        private SettingsSnapshot(BuildingParameters parameters)
        {
            _parameters = parameters;
        }

        public static SettingsSnapshot Capture(PlanetFactory factory, int objId)
        {
            var parameters = BuildingParameters.zero;
            parameters.CopyFromFactoryObject(objId, factory, true, true);
            return new SettingsSnapshot(parameters);
        }

        public bool Restore(PlanetFactory factory, int objId)
        {
            return _parameters.PasteToFactoryObject(objId, factory);
        }
    }
}
