/*
 * Reflection lookups bind by name to a Mjolnir world actor type and its animation driver, and when
 * the actor type resolves, three Harmony patch classes attach portal-aware behaviour to it.
 * OnTraversed is called with the portal's point map and rotation after an object crosses, and
 * adjusts the actor's stored release point and velocities so they stay in the arrival frame.
 * TryRouteThroughPortal is shared by two postfixes: it uses the actor's CyronorTraveller to learn
 * the last portal pair crossed. The postfixes use it to shorten the reported distance to the owner
 * and to remap the hand position. The TickReturn prefix and finalizer bracket each return tick so
 * the hand-position postfix only acts inside it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Solvalia.Valheim;

/// <summary>
/// Soft seam: if the Mjolnir mod is absent, every handle below is null and ||
/// reduces to one comparison at object construction. We don't reference its types.
/// </summary>
static class MjolnirPortalCompat
{
    /// <summary>
    /// TypeByName yields null when the type cannot be found, and every other handle below is
    /// derived from this value.
    /// </summary>
    internal static readonly Type ActorType = AccessTools.TypeByName("ValheimMjolnir.Gameplay.MjolnirWorldActor");
    static readonly Type DriverType = AccessTools.TypeByName("ValheimMjolnir.Presentation.MjolnirAnimationDriver");

    static readonly FieldInfo PreviousPosition = Field("previousPosition");
    static readonly FieldInfo ReleasePosition = Field("releasePosition");
    static readonly FieldInfo OutboundVelocity = Field("outboundVelocityBeforePhysics");
    static readonly FieldInfo OutboundAngularVelocity = Field("outboundAngularVelocityBeforePhysics");
    static readonly FieldInfo RecallVelocity = Field("recallVelocity");
    static readonly FieldInfo AnimationDriver = Field("animationDriver");
    static readonly PropertyInfo OwnerProperty = ActorType == null ? null
        : AccessTools.Property(ActorType, "Owner");
    static readonly PropertyInfo HandPositionProperty = DriverType == null ? null
        : AccessTools.Property(DriverType, "HandPosition");

    /// <summary>
    /// Set by the TickReturn prefix and cleared by its finalizer, so it names the actor whose
    /// return tick is running on this thread.
    /// </summary>
    [ThreadStatic] static Component _returningActor;

    internal static bool Available => ActorType != null;
    internal static MethodInfo DistanceToOwnerGetter => ActorType == null ? null
        : AccessTools.PropertyGetter(ActorType, "DistanceToOwner");
    internal static MethodInfo TickReturnMethod => ActorType == null ? null
        : AccessTools.Method(ActorType, "TickReturn");
    /// <summary>
    /// GetGetMethod(true) also returns a non-public getter.
    /// </summary>
    internal static MethodInfo HandPositionGetter => HandPositionProperty?.GetGetMethod(true);
    static FieldInfo Field(string name) => ActorType == null ? null : AccessTools.Field(ActorType, name);

    internal static bool IsActor(GameObject gameObject) =>
        ActorType != null && gameObject.GetComponent(ActorType) != null;

    internal static void OnTraversed(GameObject gameObject, Matrix4x4 pointMap, Quaternion turn)
    {
        Component actor = ActorType == null ? null : gameObject.GetComponent(ActorType);
        if (actor == null) return;

        try
        {
            // The stored previous position becomes the object's current position.
            PreviousPosition?.SetValue(actor, gameObject.transform.position);
            // The release position is a point, so it goes through the full point map, including
            // translation. The velocities below are directions and are only rotated.
            if (ReleasePosition?.GetValue(actor) is Vector3 release)
                ReleasePosition.SetValue(actor, pointMap.MultiplyPoint3x4(release));
            Rotate(OutboundVelocity, actor, turn);
            Rotate(OutboundAngularVelocity, actor, turn);
            Rotate(RecallVelocity, actor, turn);
        }
        catch (Exception e)
        {
            // The error is logged with its innermost message and not rethrown, so a crossing is
            // never aborted by this handler.
            SolvaliaPlugin.LogWarning("Mjolnir portal support failed after a crossing: " + e.GetBaseException().Message);
        }
    }

    static void Rotate(FieldInfo field, Component actor, Quaternion turn)
    {
        if (field?.GetValue(actor) is Vector3 velocity) field.SetValue(actor, turn * velocity);
    }

    /// <summary>
    /// Example: actor to pair portal 3, source portal to point 4 gives a route of 7. With a direct
    /// distance of 50 the point is mapped through the pair; with a direct distance of 6 it is not.
    /// </summary>
    internal static bool TryRouteThroughPortal(
        Component actor, Vector3 point, out Vector3 mapped, out float routeDistance)
    {
        mapped = point;
        routeDistance = 0f;
        var manager = SolvaliaPlugin.Manager;
        var traveller = actor.GetComponent<CyronorTraveller>();
        if (manager == null || traveller == null ||
            traveller.LastSourcePortalId == null || traveller.LastDestinationPortalId == null) return false;
        // The traveller's last crossing only counts while the source portal exists, is traversable
        // and is still paired with the recorded destination.
        if (!manager.TryGetPortal(traveller.LastSourcePortalId, out var source) ||
            !source.IsTraversable || source.Pair?.Id != traveller.LastDestinationPortalId) return false;

        Vector3 actorPosition = actor.transform.position;
        Vector3 sourcePosition = ValheimPortalMath.ToUnity(source.Pose.Position);
        Vector3 pairPosition = ValheimPortalMath.ToUnity(source.Pair.Pose.Position);
        routeDistance = Vector3.Distance(actorPosition, pairPosition) + Vector3.Distance(sourcePosition, point);
        // A route equal to the direct distance also falls back, so mapping happens only when the
        // portal path is strictly shorter.
        if (routeDistance >= Vector3.Distance(actorPosition, point)) return false;
        mapped = ValheimPortalMath.TransformPoint(source.GetTransformToPair(), point);
        return true;
    }

    internal static void DistanceToOwnerPostfix(Component __instance, ref float __result)
    {
        if (!SolvaliaPlugin.IsEnabled ||
            OwnerProperty?.GetValue(__instance) is not Player owner || owner == null) return;
        // The result can only be lowered, never raised.
        if (TryRouteThroughPortal(__instance, owner.transform.position, out _, out float routeDistance) &&
            routeDistance < __result) __result = routeDistance;
    }

    internal static void TickReturnPrefix(Component __instance) => _returningActor = __instance;
    internal static Exception TickReturnFinalizer(Exception __exception)
    {
        // Runs even when TickReturn throws; returning the exception unchanged lets it propagate as
        // before.
        _returningActor = null;
        return __exception;
    }

    internal static void HandPositionPostfix(Component __instance, ref Vector3 __result)
    {
        var actor = _returningActor;
        // The cast to object makes this a reference comparison, so only the returning actor's own
        // driver is remapped.
        if (actor == null || !SolvaliaPlugin.IsEnabled || AnimationDriver?.GetValue(actor) != (object)__instance) return;
        if (TryRouteThroughPortal(actor, __result, out var mapped, out _)) __result = mapped;
    }
}

[HarmonyPatch]
static class MjolnirDistanceToOwnerPatch
{
    /// <summary>
    /// When Prepare returns false, Harmony skips this patch class.
    /// </summary>
    static bool Prepare() => MjolnirPortalCompat.DistanceToOwnerGetter != null;
    static MethodBase TargetMethod() => MjolnirPortalCompat.DistanceToOwnerGetter;
    static void Postfix(Component __instance, ref float __result) =>
        MjolnirPortalCompat.DistanceToOwnerPostfix(__instance, ref __result);
}

[HarmonyPatch]
static class MjolnirTickReturnPatch
{
    /// <summary>
    /// Both patches require both members, so the TickReturn bracket and the hand-position postfix
    /// are applied together or not at all.
    /// </summary>
    static bool Prepare() => MjolnirPortalCompat.TickReturnMethod != null &&
        MjolnirPortalCompat.HandPositionGetter != null;
    static MethodBase TargetMethod() => MjolnirPortalCompat.TickReturnMethod;
    static void Prefix(Component __instance) => MjolnirPortalCompat.TickReturnPrefix(__instance);
    static Exception Finalizer(Exception __exception) => MjolnirPortalCompat.TickReturnFinalizer(__exception);
}

[HarmonyPatch]
static class MjolnirHandPositionPatch
{
    static bool Prepare() => MjolnirPortalCompat.TickReturnMethod != null &&
        MjolnirPortalCompat.HandPositionGetter != null;
    static MethodBase TargetMethod() => MjolnirPortalCompat.HandPositionGetter;
    static void Postfix(Component __instance, ref Vector3 __result) =>
        MjolnirPortalCompat.HandPositionPostfix(__instance, ref __result);
}
