using HarmonyLib;

using UnityEngine;

using Solvalia.Core;

namespace Solvalia.Valheim
{
    // Value copy of one gate's ZDO. Everything chart drawing and tooltips
    // need, without hanging onto ZDO references across server frames.
    internal sealed class CyronorEntry
    {
        public ZDOID Id;
        public ZDOID PairId;
        public Vector3 Position;
        public Vector3 PairPosition;
        /// <summary>
        /// Defaults to empty rather than null, so readers can skip null checks unless a caller
        /// assigns null.
        /// </summary>
        public string Tag = string.Empty;
        public string Kind = string.Empty;
        public bool HasExit;
        public bool Vanilla;
        public bool Held;
        public bool PairIsOtherKind;
        public Core.PortalTraversalDirection Direction;
        public Core.PortalSealedSide SealedSide;
        public bool Locked;

        /// <summary>
        /// Linked only compares PairId with ZDOID.None; it does not check HasExit or that the
        /// paired ZDO still exists.
        /// </summary>
        public bool Linked => PairId != ZDOID.None;
    }
}
