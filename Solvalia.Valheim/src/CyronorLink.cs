using System;

namespace Solvalia.Valheim
{
    /// <summary>
    /// How one Cyronor reads and writes another's link, stored as the
    /// string "user:id" of the partner's zdo id.
    /// </summary>
    internal static class CyronorLink
    {
        internal const int MaxEntrances = 5;

        /// <summary>True when <paramref name="source"/> feeds into
        /// <paramref name="target"/>: a bound feeder whose link names the
        /// target, which is not held.</summary>
        internal static bool IsFeeder(ZDO source, ZDO target)
            => source != null && IsGate(target)
                && source.GetInt(CyronorKeys.Feeds, 0) == 1
                && IsBound(source) && !IsHeld(target)
                && Get(source) == target.m_uid && source.m_uid != target.m_uid;

        /// <summary>True when <paramref name="source"/> can put anyone standing
        /// on <paramref name="target" /> through it: pairs it, or is fed to it.</summary>
        internal static bool Reaches(ZDO source, ZDO target)
            => source != null && (LinksBack(target, source.m_uid) || IsFeeder(source, target));

        /// <summary>
        /// A missing, empty or malformed link reads as ZDOID.None and never throws.
        /// </summary>
        internal static ZDOID Get(ZDO zdo)
            => zdo == null
                ? ZDOID.None
                : TryParse(zdo.GetString(CyronorKeys.LinkedPortal, string.Empty), out ZDOID id) ? id : ZDOID.None;

        /// <summary>
        /// The user's name for this gate.
        /// </summary>
        internal static string GetTag(ZDO zdo)
            => zdo != null ? zdo.GetString(CyronorKeys.Tag, string.Empty) : string.Empty;

        /// <summary>
        /// None is stored as an empty string, which Get reads back as None. Any other id is written
        /// as "user:id", the form TryParse accepts.
        /// </summary>
        internal static void Set(ZDO zdo, ZDOID id)
            => zdo.Set(CyronorKeys.LinkedPortal, id == ZDOID.None ? string.Empty : id.ToString());

        /// <summary>
        /// Only an exact 1 counts, so an unset key and 0 both mean not held.
        /// </summary>
        internal static bool IsHeld(ZDO zdo) => zdo != null && zdo.GetInt(CyronorKeys.Hold, 0) == 1;
        internal static bool IsBound(ZDO zdo) => zdo != null && zdo.GetInt(CyronorKeys.Bound, 0) == 1;

        /// <summary>
        /// The name this end is known by: its own tag for a gate, the vanilla
        /// portal's tag for anything else.
        /// </summary>
        internal static string GetName(ZDO zdo)
            => IsGate(zdo) ? GetTag(zdo) : GetVanillaTag(zdo);

        /// <summary>
        /// What this end links to, or null when the stored link does not
        /// reach back.
        /// </summary>
        internal static ZDO GetPartner(ZDO zdo)
        {
            ZDOID id = Get(zdo);
            if (id == ZDOID.None || ZDOMan.instance == null)
            {
                return null;
            }

            ZDO other = ZDOMan.instance.GetZDO(id);
            // GetZDO may return null. Reaches treats null as not reached, so a vanishing partner
            // gives null here.
            return Reaches(zdo, other) ? other : null;
        }

        internal static bool IsGate(ZDO zdo)
            => zdo != null && zdo.GetPrefab() == CyronorKeys.PrefabHash;

        /// <summary>
        /// Before Game exists, nothing counts as a vanilla portal.
        /// </summary>
        internal static bool IsVanilla(ZDO zdo)
            => zdo != null && Game.instance != null && Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab());

        /// <summary>The id a vanilla portal is connected to.</summary>
        internal static ZDOID Connection(ZDO zdo)
            => zdo != null ? zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) : ZDOID.None;

        /// <summary>The tag a player gave a vanilla portal, if any.</summary>
        internal static string GetVanillaTag(ZDO zdo)
            => zdo != null ? zdo.GetString(ZDOVars.s_tag, string.Empty) : string.Empty;

        /// <summary>
        /// True when <paramref name="target"/> names <paramref name="source"/> as the other
        /// end of its link, whatever kind of portal target is.
        /// </summary>
        internal static bool LinksBack(ZDO target, ZDOID source)
        {
            // Without this, a gate with no link, whose Get is None, would look like it links back
            // to None.
            if (source == ZDOID.None)
            {
                return false;
            }

            return IsGate(target)
                ? Get(target) == source
                : IsVanilla(target) && Connection(target) == source;
        }

        internal static bool TryParse(string text, out ZDOID id)
        {
            id = ZDOID.None;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            int separator = text.IndexOf(':');
            // The colon needs at least one character on each side. That rejects ":5", "5:" and
            // text with no colon.
            if (separator <= 0 || separator >= text.Length - 1)
            {
                return false;
            }

            if (!long.TryParse(text.Substring(0, separator), out long user))
            {
                return false;
            }

            // Everything after the first colon must be one unsigned number. So "12:34:5" fails,
            // and "12:34" gives ZDOID(12, 34).
            if (!uint.TryParse(text.Substring(separator + 1), out uint uid))
            {
                return false;
            }

            id = new ZDOID(user, uid);
            // Text that parses to ZDOID.None still counts as failure.
            return id != ZDOID.None;
        }
    }
}
