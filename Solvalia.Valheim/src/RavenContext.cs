/*
 * Carries a gate transform, a link flag, an optional traveller position, an alarm flag, the
 * current time and the frame delta as one immutable value, set once by the constructor.
 */
using Solvalia.Core;
using UnityEngine;

namespace Solvalia.Valheim
{
    internal readonly struct RavenContext
    {
        internal RavenContext(
            Transform gate,
            bool linked,
            UnityEngine.Vector3? traveller,
            bool alarmed,
            float now,
            float deltaTime)
        {
            Gate = gate;
            Linked = linked;
            Traveller = traveller;
            Alarmed = alarmed;
            Now = now;
            DeltaTime = deltaTime;
        }

        internal Transform Gate
        {
            get;
        }

        internal bool Linked
        {
            get;
        }

        /// <summary>
        /// Nullable, so a context can also carry no traveller position.
        /// </summary>
        internal UnityEngine.Vector3? Traveller
        {
            get;
        }

        internal bool Alarmed
        {
            get;
        }

        internal float Now
        {
            get;
        }

        internal float DeltaTime
        {
            get;
        }
    }
}
