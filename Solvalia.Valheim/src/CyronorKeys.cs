namespace Solvalia.Valheim
{
    /// <summary>
    /// The custom keys a Cyronor stores in its zdo.
    /// </summary>
    public static class CyronorKeys
    {
        /// <summary>The Cyronor's own prefab.</summary>
        public const string PrefabName = "SeamlessPortal_Wood";

        /// <summary>The vanilla prefab every Cyronor is cloned from.</summary>
        public const string BasePrefabName = "portal_wood";

        /// <summary>The gate's name.</summary>
        public const string Tag = "SeamlessPortal_Tag";

        /// <summary>The link itself, as the user:id string of the partner's zdo id.</summary>
        public const string LinkedPortal = "SeamlessPortal_LinkedPortal";

        /// <summary>
        /// Compared against CurrentVersion below.
        /// </summary>
        public const string Version = "SeamlessPortal_Version";

        public const string Traversals = "SeamlessPortal_Traversals";

        /// <summary>The per-gate live view mode.</summary>
        public const string LiveViewDisabled = "SeamlessPortal_LiveViewDisabled";

        public const string ClimateMode = "SeamlessPortal_ClimateMode";

        /// <summary>1 while a Cyronor is held out of the pool in which it pairs.</summary>
        public const string Hold = "SeamlessPortal_Hold";

        /// <summary>1 while a Cyronor feeds into the gate its link names.</summary>
        public const string Feeds = "SeamlessPortal_Feeds";

        /// <summary>1 while a Cyronor has a link of its own.</summary>
        public const string Bound = "SeamlessPortal_Bound";

        public const string WaitingSince = "SeamlessPortal_WaitingSince";

        public const string WaitingTag = "SeamlessPortal_WaitingTag";

        public const string Direction = "SeamlessPortal_Direction";

        public const string SealedSide = "SeamlessPortal_SealedSide";

        public const string BlockedFaces = "SeamlessPortal_BlockedFaces";

        /// <summary>1 while a player has locked this Cyronor.</summary>
        public const string Locked = "SeamlessPortal_Locked";

        /// <summary>The locking player's ID.</summary>
        public const string LockedBy = "SeamlessPortal_LockedBy";

        /// <summary>The locking player's name.</summary>
        public const string LockedByName = "SeamlessPortal_LockedByName";

        public const string LockedTag = "SeamlessPortal_LockedTag";

        public const string TempMode = "SeamlessPortal_TempMode";

        public const string TempUntil = "SeamlessPortal_TempUntil";

        public const string TempWith = "SeamlessPortal_TempWith";

        public const string TempOrigin = "SeamlessPortal_TempOrigin";

        /// <summary>The permanent link a temporary one replaced.</summary>
        public const string TempPrevKind = "SeamlessPortal_TempPrevKind";
        /// <summary>
        /// These three belong with TempPrevKind above. Together they hold the permanent link a
        /// temporary one replaced.
        /// </summary>
        public const string TempPrevPos = "SeamlessPortal_TempPrevPos";
        public const string TempPrevBound = "SeamlessPortal_TempPrevBound";
        public const string TempPrevName = "SeamlessPortal_TempPrevName";

        /// <summary>
        /// The format number stored under Version.
        /// </summary>
        public const int CurrentVersion = 1;

        /// <summary>
        /// This only matches the Cyronor prefab. The vanilla portal_wood it is cloned from hashes
        /// differently.
        /// </summary>
        public static bool IsCyronorPrefab(int prefabHash) => prefabHash == PrefabHash;

        /// <summary>
        /// GetStableHashCode gives the same value on every machine and run, so it matches what
        /// ZDO.GetPrefab returns for this prefab.
        /// </summary>
        public static readonly int PrefabHash = PrefabName.GetStableHashCode();
        /// <summary>
        /// Precomputed so traversal counts can be read by hash without hashing the name each time.
        /// </summary>
        public static readonly int TraversalsHash = Traversals.GetStableHashCode();
    }
}
