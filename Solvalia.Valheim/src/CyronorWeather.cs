/*
 * Brings the sound of the weather at a linked gate's destination into the space around the gate,
 * and passes on that weather's wet and cold effects. Update runs ApplyStatus every second and
 * Refresh every two seconds. Refresh locates the destination and, while the camera is within 60
 * units, reads the environment there and at the gate. It rebuilds the cloned effects through Clear
 * and Spill only when a key built from that environment and the current settings changes. The wet,
 * cold and cold-at-night flags that Refresh records drive ApplyStatus. They also drive the static
 * ChillsAt, which PlayerGateChillPatch queries to raise EnvMan's cold flag around
 * Player.UpdateEnvStatusEffects and lower it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Solvalia.Core;
using UnityEngine;

namespace Solvalia.Valheim
{
    // Copies the effects of the environment at the linked destination into the arch.
    internal sealed class CyronorWeather : MonoBehaviour
    {
        private const float CheckSeconds = 2F;
        private const float StatusSeconds = 1F;
        private const float ActiveDistance = 60F;
        private const float StatusRadius = 3F;
        private const float AudioRange = 14F;
        private const float RoofSearch = 12F;

        /// <summary>
        /// Clones created by Spill and parented to this gate. Clear destroys them.
        /// </summary>
        private readonly List<GameObject> _spills = new List<GameObject>();

        /// <summary>
        /// Hash of the Wet status effect, computed once and passed to SEMan.AddStatusEffect.
        /// </summary>
        private static readonly int WetHash = StringExtensionMethods.GetStableHashCode("Wet");

        // First use of each name only.
        private static readonly HashSet<string> LoggedEnvironments =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Every live component registers here in Awake and is removed in OnDestroy, so ChillsAt
        /// can scan all gates without searching the scene.
        /// </summary>
        private static readonly List<CyronorWeather> Instances = new List<CyronorWeather>();

        private Cyronor _portal;
        /// <summary>
        /// Key of the environment currently applied. It is empty when nothing is applied, and
        /// Refresh compares against it to skip rebuilds.
        /// </summary>
        private string _environment = string.Empty;
        private bool _wet;
        private bool _cold;
        private bool _coldAtNight;
        private float _nextCheck;
        private float _nextStatus;
        /// <summary>
        /// Lazily built roof mask. Unlike the wall-check mask it leaves out terrain, so ground
        /// overhead never counts as a roof.
        /// </summary>
        private static int _roofMask = -1;

        /// <summary>
        /// Set before the catalogue is built, so the catalogue is attempted at most once even if
        /// building it throws.
        /// </summary>
        private static bool _catalogued;

        private void Awake()
        {
            _portal = GetComponent<Cyronor>();
            Instances.Add(this);
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            // Destroys the clones together with the gate.
            Clear();
        }

        private void Update()
        {
            // Both timers start at zero, so the first Update runs ApplyStatus and Refresh straight
            // away. They use scaled Time.time.
            if (Time.time >= _nextStatus)
            {
                _nextStatus = Time.time + StatusSeconds;
                ApplyStatus();
            }

            if (Time.time < _nextCheck)
                return;

            _nextCheck = Time.time + CheckSeconds;
            Refresh();
        }

        private void Refresh()
        {
            UnityEngine.Vector3 exit;
            bool linked = Destination(out exit);

            Camera camera = Utils.GetMainCamera();
            // Compares squared distances, so 60 units becomes 3600 and no square root is needed.
            bool looking = camera != null &&
                (camera.transform.position - transform.position).sqrMagnitude <
                    ActiveDistance * ActiveDistance;

            // Returns at once after its first successful run.
            Catalogue();

            // When the gate is not linked or the camera is far away, wanted is null. The key then
            // becomes empty, and an existing setup is cleared on this pass.
            EnvSetup wanted = linked && looking ? ValheimRemoteEnvironment.GetEnvironmentAt(exit) : null;
            EnvSetup here = wanted != null ? ValheimRemoteEnvironment.GetEnvironmentAt(transform.position) : null;

            // Nothing to carry over when both ends share the same environment.
            if (wanted != null && here != null && here.m_name == wanted.m_name)
                wanted = null;

            bool covered = wanted != null && Covered();

            // Any change to the name, the atmosphere density setting, roof cover or the sound
            // setting forces a rebuild. For example, an environment named Rain with density 0.5,
            // under a roof and with sounds on, gives Rain/0.50/roof.
            string key = wanted == null ? string.Empty :
                wanted.m_name + "/" +
                PortalManagerConfig.AtmosphereDensity.Value.ToString("0.00") +
                (covered ? "/roof" : "") +
                (PortalManagerConfig.EnableWeatherSounds.Value ? "" : "/quiet");

            // Same key, so the existing clones and flags stay as they are.
            if (key == _environment)
                return;

            // Clear also empties the key, so the new key has to be assigned after it.
            Clear();

            _environment = key;

            if (wanted == null)
                return;

            _wet = wanted.m_isWet;
            // Freezing counts as cold here, and freezing at night counts as cold at night.
            _cold = wanted.m_isCold || wanted.m_isFreezing;
            _coldAtNight = wanted.m_isColdAtNight || wanted.m_isFreezingAtNight;

            if (wanted.m_psystems != null)
            {
                foreach (GameObject system in wanted.m_psystems)
                {
                    if (system == null)
                        continue;

                    // Sky layers are never cloned.
                    if (IsSkyLayer(system.name))
                        continue;

                    // Under a roof, outdoor-only effects and precipitation stay out.
                    if (covered && (wanted.m_psystemsOutsideOnly ||
                                    CyronorClimate.IsPrecipitation(system.name)))
                    {
                        continue;
                    }

                    Spill(system);
                }
            }

            // HashSet.Add returns false for a name already logged, so each environment is reported
            // once per session.
            if (LoggedEnvironments.Add(wanted.m_name))
            {
                SolvaliaPlugin.LogInfo(
                    "Cyronor weather passthrough: '" + wanted.m_name + "' (" +
                    _spills.Count + " effect(s)" +
                    (_wet ? ", wet" : "") +
                    (_cold ? ", cold" : _coldAtNight ? ", cold at night" : "") +
                    (covered ? ", under a roof" : "") + ").");
            }
        }

        // A roof over the arch itself.
        private bool Covered()
        {
            if (_roofMask == -1)
            {
                _roofMask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece");
            }

            // The ray starts half a unit above the gate's pivot.
            Vector3 origin = transform.position + Vector3.up * 0.5F;

            // Every hit within 12 units is collected. The first hit outside the gate's own
            // hierarchy counts as a roof.
            RaycastHit[] hits = UnityEngine.Physics.RaycastAll(
                origin, Vector3.up, RoofSearch, _roofMask, QueryTriggerInteraction.Ignore);

            foreach (RaycastHit hit in hits)
            {
                if (hit.collider != null && !hit.collider.transform.IsChildOf(transform))
                    return true;
            }

            return false;
        }

        private static bool IsSkyLayer(string name)
        {
            // Case-insensitive substring test, so any effect name that contains one of these words
            // is treated as a sky layer.
            return name.IndexOf("FogClouds", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("OceanMist", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("GroundMist", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool Destination(out UnityEngine.Vector3 exit)
        {
            exit = default(UnityEngine.Vector3);

            CyronorManager manager = SolvaliaPlugin.Manager;
            Portal gate, pair;

            // The gate must be present, the manager available, and a linked pair found for this
            // gate's Id. Otherwise there is no destination and exit stays at its default.
            if (_portal == null || manager == null ||
                !manager.TryGetLinkedPair(_portal.Id, out gate, out pair))
            {
                return false;
            }

            // Toward the destination mouth, where someone emerges.
            exit = ValheimPortalMath.ToUnity(pair.Pose.Position);

            return true;
        }

        // Clones only the effects that carry a sound of their own.
        private void Spill(GameObject system)
        {
            // With sounds disabled, or with no AudioSource anywhere in the effect including
            // inactive children, nothing is cloned.
            if (!PortalManagerConfig.EnableWeatherSounds.Value ||
                system.GetComponentInChildren<AudioSource>(true) == null)
                return;

            // Placed at the gate's opening, keeping the effect's world rotation, and parented to
            // this gate so the clone follows it and is removed with it.
            GameObject clone = Instantiate(
                system, Opening(), system.transform.rotation, transform);
            clone.name = "CyronorWeather_" + system.name;

            // Nothing that belongs to the original remains: no scripts, no physics,
            // colliders or lights of its own.
            foreach (var component in clone.GetComponentsInChildren<Component>(true))
            {
                // Only transforms, particle systems, their renderers and audio sources survive.
                // Object.Destroy takes effect at the end of the frame, so the removal is deferred.
                if (component is Transform || component is ParticleSystem ||
                    component is ParticleSystemRenderer || component is AudioSource)
                {
                    continue;
                }

                UnityEngine.Object.Destroy(component);
            }

            foreach (ParticleSystem particles in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The particle systems are kept but silenced visually: no play on awake, no
                // emission, existing particles cleared and the renderer disabled. Only the audio
                // remains.
                ParticleSystem.MainModule main = particles.main;
                main.playOnAwake = false;

                ParticleSystem.EmissionModule emission = particles.emission;
                emission.enabled = false;
                particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();

                if (renderer != null)
                    renderer.enabled = false;
            }

            // Every child sits at the clone's origin.
            foreach (Transform child in clone.GetComponentsInChildren<Transform>(true))
            {
                // Children are pulled onto the clone's origin so every sound source sits at the
                // opening.
                if (child != clone.transform)
                    child.localPosition = Vector3.zero;
            }

            foreach (AudioSource source in clone.GetComponentsInChildren<AudioSource>(true))
            {
                // Fully 3D and rolled off over a few metres, so it fades around the arch.
                source.spatialBlend = 1F;
                // Linear rolloff reaches silence at AudioRange, 14 units away, and keeps full
                // volume within 2 units.
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 2F;
                source.maxDistance = AudioRange;
                // Scales the effect's own volume rather than replacing it, so an original volume
                // of 0.5 plays at 0.3.
                source.volume *= 0.6F;
                source.loop = true;
            }

            // The source effect may have been inactive, so the clone is switched on before its
            // sources can play.
            clone.SetActive(true);

            foreach (AudioSource source in clone.GetComponentsInChildren<AudioSource>(true))
            {
                // Only sources that have a clip and are not already playing are started.
                if (source.clip != null && !source.isPlaying)
                    source.Play();
            }

            _spills.Add(clone);
        }

        private UnityEngine.Vector3 Opening()
        {
            // Falls back to 1.5 units above the pivot when there is no gate or no visual model.
            if (_portal == null || _portal.m_odinVisual == null)
                return transform.position + UnityEngine.Vector3.up * 1.5F;

            return _portal.m_odinVisual.transform.TransformPoint(OdinPortalAsset.OpeningCenter);
        }

        // Keeps the local player wet while standing at a wet arch.
        private void ApplyStatus()
        {
            // Runs once a second from Update, so the Wet effect keeps being added for as long as
            // the player stays close to a wet gate.
            if (!_wet)
                return;

            Player player = Player.m_localPlayer;

            if (player == null || player.IsDead())
                return;

            // Squared distance against 9, which means within 3 units.
            if ((player.transform.position - transform.position).sqrMagnitude >
                StatusRadius * StatusRadius)
            {
                return;
            }

            SEMan manager = player.GetSEMan();

            if (manager == null)
                return;

            manager.AddStatusEffect(WetHash, true, 0, 0F, -1);
        }

        // Called from the Player.UpdateEnvStatusEffects patch, for the local player only.
        internal static bool ChillsAt(UnityEngine.Vector3 position)
        {
            // Day or night is read once for all gates.
            bool night = !EnvMan.IsDay();

            foreach (CyronorWeather weather in Instances)
            {
                if (weather == null)
                    continue;

                // A gate counts when its destination is cold, or when it is cold at night and it
                // is currently night.
                if (!weather._cold && !(weather._coldAtNight && night))
                    continue;

                // Inclusive bound: a position exactly 3 units away still counts. The first
                // matching gate ends the search.
                if ((position - weather.transform.position).sqrMagnitude <=
                    StatusRadius * StatusRadius)
                {
                    return true;
                }
            }

            return false;
        }

        private void Clear()
        {
            foreach (GameObject clone in _spills)
            {
                if (clone != null)
                    UnityEngine.Object.Destroy(clone);
            }

            _spills.Clear();
            // Resets the flags, so ApplyStatus and ChillsAt stop acting on this gate until Refresh
            // applies a new environment.
            _wet = _cold = _coldAtNight = false;
            _environment = string.Empty;
        }

        // Logs the biomes and environments once.
        private static void Catalogue()
        {
            EnvMan env = EnvMan.instance;

            // Waits until EnvMan exists and has environments, so an early call does not use up the
            // single attempt.
            if (_catalogued || env == null || env.m_environments == null || env.m_environments.Count == 0)
                return;

            _catalogued = true;

            try
            {
                StringBuilder builder = new StringBuilder("Cyronor weather catalogue:");

                // One line per biome, listing each of its environments with its weight and any
                // override markers.
                foreach (BiomeEnvSetup biome in env.m_biomes)
                {
                    builder.Append("\n  ").Append(biome.m_biome).Append(':');

                    foreach (EnvEntry entry in biome.m_environments)
                    {
                        builder.Append(' ').Append(entry.m_environment)
                            .Append(" (").Append(entry.m_weight.ToString("0.##"))
                            .Append(entry.m_ashlandsOverride ? ", Ashlands" : "")
                            .Append(entry.m_deepnorthOverride ? ", Deep North" : "")
                            .Append(')');
                    }
                }

                // One line per environment, listing its flags, wind range, day and night fog, and
                // any aurora, snow buildup, ambient loop, effects and object.
                foreach (EnvSetup setup in env.m_environments)
                {
                    if (setup == null)
                        continue;

                    builder.Append("\n  '").Append(setup.m_name).Append("':");

                    if (setup.m_isWet) builder.Append(" wet");
                    if (setup.m_isCold) builder.Append(" cold");
                    if (setup.m_isColdAtNight) builder.Append(" cold-at-night");
                    if (setup.m_isFreezing) builder.Append(" freezing");
                    if (setup.m_isFreezingAtNight) builder.Append(" freezing-at-night");
                    if (setup.m_alwaysDark) builder.Append(" dark");

                    builder.Append(" wind ")
                        .Append(setup.m_windMin.ToString("0.##")).Append('-')
                        .Append(setup.m_windMax.ToString("0.##"));

                    builder.Append(" fog ")
                        .Append(setup.m_fogDensityDay.ToString("0.###"))
                        .Append('/')
                        .Append(setup.m_fogDensityNight.ToString("0.###"));

                    if (setup.m_auroraIntensityNight > 0F)
                    {
                        builder.Append(" aurora ")
                            .Append(setup.m_auroraIntensityNight.ToString("0.##"));
                    }

                    if (setup.m_snowBuildup > 0F)
                    {
                        builder.Append(" snow-buildup ")
                            .Append(setup.m_snowBuildup.ToString("0.##"));
                    }

                    if (setup.m_ambientLoop != null)
                    {
                        builder.Append(" loop '")
                            .Append(setup.m_ambientLoop.name).Append('\'');
                    }

                    if (setup.m_psystems != null && setup.m_psystems.Length > 0)
                    {
                        builder.Append(setup.m_psystemsOutsideOnly
                            ? " outdoor effects ["
                            : " effects [");

                        foreach (GameObject system in setup.m_psystems)
                        {
                            if (system == null)
                                continue;

                            builder.Append(' ').Append(system.name);

                            // Marks effects that contain a Thunder component anywhere beneath
                            // them.
                            if (system.GetComponentInChildren<Thunder>(true) != null)
                                builder.Append("(thunder)");
                        }

                        builder.Append(" ]");
                    }

                    if (setup.m_envObject != null)
                    {
                        builder.Append(" object '")
                            .Append(setup.m_envObject.name).Append('\'');
                    }
                }

                SolvaliaPlugin.LogInfo(builder.ToString());
            }
            catch (Exception exception)
            {
                // Diagnostic only.
                SolvaliaPlugin.LogWarning(
                    "Cyronor weather catalogue failed: " + exception.Message);
            }
        }
    }

    // Makes the local player cold near an arch whose destination is cold, for the
    // duration of the environment status update.
    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
    internal static class PlayerGateChillPatch
    {
        /// <summary>
        /// Static field read by reflection. If it is not found, the prefix does nothing.
        /// </summary>
        private static readonly FieldInfo ColdField = AccessTools.Field(
            typeof(EnvMan), "s_isCold");

        /// <summary>
        /// __state tells the finalizer whether this prefix changed the cold flag.
        /// </summary>
        private static void Prefix(Player __instance, out bool __state)
        {
            __state = false;

            // Only the local player is affected. When the environment is already cold the flag is
            // left alone, so the finalizer never clears real cold.
            if (ColdField == null || __instance != Player.m_localPlayer || EnvMan.IsCold())
                return;

            if (!CyronorWeather.ChillsAt(__instance.transform.position))
                return;

            // Static field, so the target object is null. The flag stays raised only while the
            // original method runs.
            ColdField.SetValue(null, true);
            __state = true;
        }

        // Restores the value set in the prefix.
        private static void Finalizer(bool __state)
        {
            // Harmony finalizers run even when the original method throws, so the cold flag is
            // always lowered again after the prefix has raised it.
            if (__state)
                ColdField?.SetValue(null, false);
        }
    }
}
