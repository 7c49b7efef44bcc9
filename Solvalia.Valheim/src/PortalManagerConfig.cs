/*
 * Declares every BepInEx setting of the mod as a static ConfigEntry field, binds them in sections,
 * and provides helpers that read or batch-write them. Bind must run first, since it creates each
 * entry through BindEntry or BindRange. Both helpers mark server-enforced entries with an
 * admin-only tag and hook each entry's SettingChanged to one handler that raises Changed. ApplyTo
 * copies the rendering and streaming values into a PortalConfiguration. ApplyPreset and
 * ResetToDefaults write many entries under a shared batching flag, so listeners hear a single
 * Changed. The class also parses the excluded-creature list into a cached set, carries over a
 * renamed key from BepInEx's orphaned entries, and decides whether the local user may edit
 * server-enforced settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Solvalia.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Static holder for all settings, so every entry and the batching flag are shared
    /// process-wide. Nothing here is usable until Bind has assigned the fields.
    /// </summary>
    internal static class PortalManagerConfig
    {
        /// <summary>
        /// Every entry field stays null until Bind assigns it, because null! only silences nullable
        /// warnings. That is why IsEnabled, IsRenderingEnabled and IsCreatureExcluded guard against
        /// null, while ApplyTo and the preset methods assume Bind has already run.
        /// </summary>
        internal static ConfigEntry<bool> EnableSolvalia = null!;
        internal static ConfigEntry<bool> EnablePortalRendering = null!;
        internal static ConfigEntry<bool> EnablePlayerTraversal = null!;
        internal static ConfigEntry<bool> EnableObjectTraversal = null!;
        internal static ConfigEntry<bool> DefaultPortalTravel = null!;
        internal static ConfigEntry<float> ReentryClearance = null!;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey = null!;

        /// <summary>
        /// The menu's size.
        /// </summary>
        internal static ConfigEntry<float> MenuScale = null!;
        /// <summary>
        /// Bound in the Gameplay section. Bind then passes it to MigrateRenamed, so a value saved
        /// under the old General/EnableCreatureTraversal key is carried over into this entry.
        /// </summary>
        internal static ConfigEntry<bool> AllowCreatureTraversal = null!;
        internal static ConfigEntry<float> MaxCreatureHeight = null!;
        internal static ConfigEntry<float> MaxCreatureWidth = null!;
        internal static ConfigEntry<float> CreatureTraversalCooldown = null!;
        internal static ConfigEntry<float> CreaturePortalSearchRadius = null!;
        internal static ConfigEntry<float> PortalRouteAdvantage = null!;
        /// <summary>
        /// Kept as one comma-separated string and parsed lazily by IsCreatureExcluded, not when it
        /// is bound.
        /// </summary>
        internal static ConfigEntry<string> ExcludedCreatures = null!;
        internal static ConfigEntry<bool> AllowVanillaLinks = null!;
        internal static ConfigEntry<bool> ApplyVanillaItemRules = null!;
        internal static ConfigEntry<bool> ReachThroughPortals = null!;
        internal static ConfigEntry<bool> CreaturesSenseThroughPortals = null!;
        internal static ConfigEntry<bool> PortalHearing = null!;
        internal static ConfigEntry<float> PortalHearingMultiplier = null!;
        internal static ConfigEntry<float> PortalHearingMaxRange = null!;
        internal static ConfigEntry<float> PortalHearingDistanceFactor = null!;
        internal static ConfigEntry<bool> AllowTiltedPlacement = null!;
        internal static ConfigEntry<bool> UseVanillaRecipe = null!;
        internal static ConfigEntry<bool> CloseWalledSides = null!;
        internal static ConfigEntry<KeyboardShortcut> TiltKey = null!;
        internal static ConfigEntry<bool> EnableTemporaryLinks = null!;
        internal static ConfigEntry<float> TemporaryLinkSeconds = null!;
        /// <summary>
        /// Stored as the flags enum CyronorTravellerKinds with default All. Several kinds can
        /// therefore be combined in one value.
        /// </summary>
        internal static ConfigEntry<CyronorTravellerKinds> OneWayAppliesTo = null!;
        internal static ConfigEntry<float> PortalRenderScale = null!;
        /// <summary>
        /// Bound under the key MaxPortalViewsPerFrame, not the field name. ApplyTo copies it into
        /// MaxPortalRenderPassesPerFrame.
        /// </summary>
        internal static ConfigEntry<int> MaxPortalViews = null!;
        internal static ConfigEntry<float> MinPortalScreenPixels = null!;
        internal static ConfigEntry<float> MaxPortalViewDistance = null!;
        internal static ConfigEntry<bool> AdaptiveQuality = null!;
        /// <summary>
        /// Stored as a CyronorCompositeStage value, with BeforeTransparent as its bound default.
        /// </summary>
        internal static ConfigEntry<CyronorCompositeStage> CompositeStage = null!;
        internal static ConfigEntry<bool> WritePortalDepth = null!;
        internal static ConfigEntry<float> CompositeExposure = null!;
        internal static ConfigEntry<bool> ExposureCatchUp = null!;
        internal static ConfigEntry<float> OpeningInset = null!;
        internal static ConfigEntry<bool> EnableVisualStraddling = null!;
        internal static ConfigEntry<bool> EnableAtmosphere = null!;
        internal static ConfigEntry<float> AtmosphereDensity = null!;
        internal static ConfigEntry<bool> EnableClimateSpread = null!;
        internal static ConfigEntry<float> ImpressionGlowDay = null!;
        internal static ConfigEntry<float> ImpressionGlowNight = null!;
        internal static ConfigEntry<bool> EnableFrozenViews = null!;
        internal static ConfigEntry<bool> EnableWeatherSounds = null!;
        internal static ConfigEntry<bool> EnableTransitionEffects = null!;
        internal static ConfigEntry<bool> EnableLightLeakage = null!;
        internal static ConfigEntry<float> LightLeakageIntensity = null!;
        internal static ConfigEntry<float> LightLeakageRange = null!;
        internal static ConfigEntry<bool> EnablePortalTransition = null!;
        internal static ConfigEntry<bool> TransitionRefraction = null!;
        internal static ConfigEntry<bool> TransitionEnvironmentBlend = null!;
        internal static ConfigEntry<bool> TransitionDepthStretch = null!;
        internal static ConfigEntry<bool> TransitionPull = null!;
        internal static ConfigEntry<float> PullDuration = null!;
        internal static ConfigEntry<float> PullStrength = null!;
        internal static ConfigEntry<float> RefractionDuration = null!;
        internal static ConfigEntry<float> RefractionStrength = null!;
        internal static ConfigEntry<float> EnvironmentBlendDuration = null!;
        internal static ConfigEntry<float> DepthStretchDuration = null!;
        internal static ConfigEntry<float> DepthStretchStrength = null!;
        internal static ConfigEntry<bool> EnableGlassEdge = null!;
        internal static ConfigEntry<float> GlassRefraction = null!;
        internal static ConfigEntry<float> GlassHighlight = null!;
        internal static ConfigEntry<bool> DisableForeignCameraComponents = null!;
        internal static ConfigEntry<string> IsolationDisabledKeywords = null!;
        internal static ConfigEntry<string> IsolationWhiteTextures = null!;
        internal static ConfigEntry<string> IsolationBlackTextures = null!;
        /// <summary>
        /// Base streaming radius in zones. ApplyTo derives the interactive and crossing-ready radii
        /// from it by adding one and two.
        /// </summary>
        internal static ConfigEntry<int> RemoteZoneRadius = null!;
        internal static ConfigEntry<int> MaxRemoteZones = null!;
        internal static ConfigEntry<float> PortalInterestActivationDistance = null!;
        internal static ConfigEntry<float> RemoteUnloadGraceSeconds = null!;
        internal static ConfigEntry<float> DepartedAreaRetainSeconds = null!;
        internal static ConfigEntry<bool> LogStreamingStats = null!;

        /// <summary>
        /// True only while ApplyPreset or ResetToDefaults is writing entries. During that time
        /// OnSettingChanged stays silent, and the method raises Changed once itself afterwards.
        /// </summary>
        private static bool _batching;

        /// <summary>Raised once when a batched change set (preset / reset) is applied.</summary>
        internal static event Action? Changed;

        /// <summary>
        /// Creates every entry on the given file and assigns the static fields, so it has to run
        /// before any other member here that reads .Value directly. Section and key strings are
        /// what BepInEx saves under. Changing one leaves the old saved value orphaned, which is the
        /// case MigrateRenamed exists for.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // The key is EnableSeamlessPortals even though the field has another name. IsEnabled
            // and the other combined accessors all read this entry.
            EnableSolvalia = BindEntry(config, "General", "EnableSeamlessPortals", true,
                @"Master switch for Cyronor pieces (Cyronor_Wood). When off they stay as "
                + "inert frames: no traversal, views, or remote streaming. Vanilla portals are never affected.");
            EnablePlayerTraversal = BindEntry(config, "General", "EnablePlayerTraversal", true,
                "Allow the local player and camera to cross linked Solvalia while the master switch is on.");
            EnableObjectTraversal = BindEntry(config, "General", "EnableObjectTraversal", true,
                "Allow dropped and thrown items, projectiles, and other rigidbodies owned by this peer to cross linked Solvalia.");
            DefaultPortalTravel = BindEntry(config, "General", "DefaultPortalTravel", false,
                "For this player, Solvalia that follow the default use Valheim's normal loading-screen "
                + "teleport: no live view, remote streaming or seamless crossing. A gate set Live or classic "
                + "in the Solvalia list keeps its own setting.");
            // Bound through BindRange, so BepInEx clamps a stored value outside 0.02 to 0.5 to the
            // nearest bound. For example, 1.0 written in the file is read back as 0.5.
            ReentryClearance = BindRange(config, "General", "ReentryClearance", 0.10f, 0.02f, 0.5f,
                "After emerging from a portal, a return crossing is deferred until the traveller is "
                + "this far (metres) from the exit plane on either side.");
            // KeyboardShortcut is BepInEx's own key type, and F6 is only the default. The saved
            // value replaces it once the file exists.
            ToggleKey = BindEntry(config, "General", "ToggleKey",
                new KeyboardShortcut(KeyCode.F6),
                "Opens or closes the in-game portal manager while in a world.");
            TiltKey = BindEntry(config, "General", "TiltKey",
                new KeyboardShortcut(KeyCode.T),
                "While placing a Cyronor with AllowTiltedPlacement on, tilts it a quarter turn: upright, "
                + "lying flat (for floors and ceilings), upside down, flat the other way round.");
            MenuScale = BindRange(config, "General", "MenuScale", 1.5f, 1.0f, 2.0f,
                "Size of the in-game portal manager. It is shrunk further only when it would not fit the screen.");

            // adminOnly: true places a ConfigurationManagerAttributes tag with IsAdminOnly in the
            // description, which IsServerSetting later detects. In this method every Gameplay and
            // Links entry is bound that way. General, Rendering, Atmosphere, Transition, Glass,
            // RayTracingIsolation and Streaming entries are not.
            AllowCreatureTraversal = BindEntry(config, "Gameplay", "AllowCreatureTraversal", true,
                "Allows small enemies and animals to physically pass through connected Solvalia. Off, "
                + "creatures neither cross nor route toward gates; players, items and projectiles are unaffected.",
                adminOnly: true);
            // This runs after AllowCreatureTraversal is bound, because it writes into that entry.
            // If the old key is not among BepInEx's orphaned entries, the new entry keeps its
            // loaded or default value.
            MigrateRenamed(config, new ConfigDefinition("General", "EnableCreatureTraversal"),
                AllowCreatureTraversal);
            MaxCreatureHeight = BindRange(config, "Gameplay", "MaxCreatureHeight", 2.6f, 0.5f, 6f,
                "Tallest creature collider (metres) that may cross. A creature must also fit the "
                + "gate's measured opening (about 2.05 x 2.22 m).",
                adminOnly: true);
            MaxCreatureWidth = BindRange(config, "Gameplay", "MaxCreatureWidth", 1.8f, 0.2f, 6f,
                "Widest creature collider (metres) that may cross. A creature must also fit the "
                + "gate's measured opening.",
                adminOnly: true);
            CreatureTraversalCooldown = BindRange(config, "Gameplay", "CreatureTraversalCooldown", 0.75f, 0f, 10f,
                "After crossing, a creature cannot go back through the exit gate for this many "
                + "seconds, and not before it has stepped clear of the exit.",
                adminOnly: true);
            CreaturePortalSearchRadius = BindRange(config, "Gameplay", "CreaturePortalSearchRadius",
                40f, 5f, 128f,
                "A creature chasing a target or following its owner considers Solvalia within "
                + "this distance (metres).",
                adminOnly: true);
            PortalRouteAdvantage = BindRange(config, "Gameplay", "PortalRouteAdvantage", 8f, 0f, 64f,
                "A creature routes through a Cyronor only when that is at least this many "
                + "metres shorter than going straight to its target.",
                adminOnly: true);
            // The default is an empty string, so no creature is excluded until names are entered.
            // The split and trim happen in IsCreatureExcluded.
            ExcludedCreatures = BindEntry(config, "Gameplay", "ExcludedCreatures", string.Empty,
                "Comma-separated creature prefab names that never cross, whatever their size "
                + "(for example Wolf,Deer). Bosses never cross.",
                adminOnly: true);

            AllowVanillaLinks = BindEntry(config, "Gameplay", "AllowVanillaLinks", false,
                "Let a Cyronor link to one of Valheim's own portals with the same tag when no other "
                + "Cyronor of that tag is free. Vanilla portals pair among themselves first. Such a "
                + "link always uses the loading-screen teleport, both ways, and Valheim's item rules "
                + "apply at both ends. Decided by the server.",
                adminOnly: true);
            ApplyVanillaItemRules = BindEntry(config, "Gameplay", "ApplyVanillaItemRules", false,
                "Apply Valheim's portal item rules to every Cyronor: ores, metals and other "
                + "non-teleportable items cannot be carried through (the world's Teleport All "
                + "modifier lifts this). Off, only links to vanilla portals apply them. The world's "
                + "No Portals and boss-fight modifiers always apply.",
                adminOnly: true);
            ReachThroughPortals = BindEntry(config, "Gameplay", "ReachThroughPortals", true,
                "Let players reach through the opening of a live Cyronor: pick up, open and use "
                + "what they see on the far side, build, remove and repair there, and strike it with "
                + "melee weapons, at the same reach as on this side. Area attacks and scythes reach "
                + "through too. Wards on the far side still apply.",
                adminOnly: true);
            CreaturesSenseThroughPortals = BindEntry(config, "Gameplay", "CreaturesSenseThroughPortals", true,
                "Let creatures see and hear through the opening of a live Cyronor, within their "
                + "normal view and hearing range. A creature that notices a target this way chases "
                + "it through the gate when AllowCreatureTraversal is on.",
                adminOnly: true);
            PortalHearing = BindEntry(config, "Gameplay", "PortalHearing", true,
                "Let sounds pass through the opening of a live Cyronor, weaker, as through an "
                + "opening in a wall: footsteps, fighting, building and breaking things are heard "
                + "by creatures around the far gate (with CreaturesSenseThroughPortals also on), "
                + "wake creatures sleeping there, and a projectile hit near one gate alerts creatures "
                + "near the other. Creatures react by Valheim's own hearing rules. Sound only goes "
                + "the way a one-way gate lets travellers through, and through one gate at most.",
                adminOnly: true);
            PortalHearingMultiplier = BindRange(config, "Gameplay", "PortalHearingMultiplier",
                0.5f, 0f, 1f,
                "How much of a sound's remaining range gets through a gate: a sound still heard 20 m "
                + "on from the opening it reaches is heard 20 m x this from the far opening.",
                adminOnly: true);
            PortalHearingMaxRange = BindRange(config, "Gameplay", "PortalHearingMaxRange",
                24f, 4f, 64f,
                "Farthest a sound is heard from the far opening, in metres, however loud it was.",
                adminOnly: true);
            PortalHearingDistanceFactor = BindRange(config, "Gameplay", "PortalHearingDistanceFactor",
                0f, 0f, 10f,
                "Metres of hearing range lost per 100 m between the two linked gates, so long "
                + "links carry less sound. 0 ignores how far apart the gates are.",
                adminOnly: true);
            CloseWalledSides = BindEntry(config, "Gameplay", "CloseWalledSides", true,
                "Close a side of a Cyronor that has something solid right against it: a wall, rock "
                + "or hillside it was built flush with, or the ground under a gate lying flat. "
                + "Nothing comes out there, so nobody ends up inside the wall, and nothing goes in "
                + "through the matching side of the linked gate. The side reopens once the obstacle "
                + "is gone.",
                adminOnly: true);
            AllowTiltedPlacement = BindEntry(config, "Gameplay", "AllowTiltedPlacement", false,
                "Let players tilt a Cyronor while placing it (TiltKey), so it can lie flat in a floor "
                + "or ceiling or hang upside down. Off, gates are always placed upright.",
                adminOnly: true);
            UseVanillaRecipe = BindEntry(config, "Gameplay", "UseVanillaRecipe", false,
                "Build Solvalia from the wooden portal's own materials (by default 20 Fine Wood, 10 "
                + "Greydwarf Eyes and 2 Surtling Cores) instead of their own recipe (20 Fine Wood, 10 "
                + "Greydwarf Eyes, 5 Yggdrasil Wood, 5 Refined Eitr and 6 Crystal). Removing a gate "
                + "returns the materials of the recipe in use at that moment.",
                adminOnly: true);

            // Like the Gameplay entries above, all three Links entries are tagged admin-only.
            EnableTemporaryLinks = BindEntry(config, "Links", "EnableTemporaryLinks", true,
                "Let players link a Cyronor to another temporarily from the destination list at the "
                + "gate (Alternate + Use): for TemporaryLinkSeconds, or until the first player crosses. "
                + "Both ends then go back to what they led to before. Decided by the server.",
                adminOnly: true);
            TemporaryLinkSeconds = BindRange(config, "Links", "TemporaryLinkSeconds", 300f, 10f, 3600f,
                "How long a timed temporary link lasts, in seconds of world time (it does not run "
                + "while the server is down). Decided by the server.",
                adminOnly: true);
            // Passes an enum default through BindEntry. Because the enum is marked [Flags],
            // standard enum parsing accepts a comma-separated list such as "Players, Projectiles".
            OneWayAppliesTo = BindEntry(config, "Links", "OneWayAppliesTo", CyronorTravellerKinds.All,
                "What a one-way gate (set in the manager's gate details) holds back in its closed "
                + "direction: any of Players, Creatures, Tames, Projectiles, Objects, "
                + "comma-separated, or All or None. Kinds not listed cross both ways. "
                + "Decided by the server.",
                adminOnly: true);

            // From here on, the entries are bound without adminOnly, so IsServerSetting reports
            // them as local settings.
            EnablePortalRendering = BindEntry(config, "Rendering", "EnablePortalRendering", true,
                "Render destination views through linked portal openings.");
            // Range 0.25 to 1, so a value of 0.25 renders portal views at a quarter of the
            // screen's resolution. The Conservative preset sets 0.5.
            PortalRenderScale = BindRange(config, "Rendering", "PortalRenderScale", 1f, 0.25f, 1f,
                "Portal view resolution as a fraction of the screen's (1 = full resolution). "
                + "Lower values reduce portal view cost; the portal frame remains full resolution.");
            MaxPortalViews = BindRange(config, "Rendering", "MaxPortalViewsPerFrame", 4, 1, 16,
                "Maximum destination view renders per frame. The nearest visible portals are rendered first.");
            MinPortalScreenPixels = BindRange(config, "Rendering", "MinPortalScreenPixels", 64f, 0f, 512f,
                "Portal views whose opening projects smaller than this many pixels stay visible but are "
                + "refreshed only every 8 frames when other views need the per-frame budget.");
            // Together with the seven other entries that the presets write, this one is compared
            // in ActivePreset.
            MaxPortalViewDistance = BindRange(config, "Rendering", "MaxPortalViewDistance", 400f, 50f, 1000f,
                "Maximum distance at which a portal destination view is rendered, in metres. Exits within it "
                + "are streamed (render radius beyond PortalInterestActivationDistance); farther linked "
                + "portals show the classic swirl.");
            AdaptiveQuality = BindEntry(config, "Rendering", "AdaptiveQuality", true,
                "Render large openings every frame, medium openings every 1-2 frames and small ones "
                + "every 4 frames with reprojection. Resolution always follows PortalRenderScale.");
            CompositeStage = BindEntry(config, "Rendering", "CompositeStage", CyronorCompositeStage.BeforeTransparent,
                "Where destination views are composited into the gameplay camera. BeforeTransparent runs "
                + "after lighting and opaque effects (including ray-traced augmentation of the opaque scene); "
                + "BeforePostProcessing runs after everything except post-processing.");
            WritePortalDepth = BindEntry(config, "Rendering", "WritePortalDepth", true,
                "Write the opening plane into the depth buffer after compositing, so transparent objects "
                + "and later effects treat the opening as a surface.");
            CompositeExposure = BindRange(config, "Rendering", "CompositeExposure", 1f, 0.1f, 8f,
                "Linear brightness multiplier for the destination view. Leave at 1 unless another renderer "
                + "pre-exposes the gameplay image.");
            ExposureCatchUp = BindEntry(config, "Rendering", "ExposureCatchUp", true,
                "After walking through a gate into a brighter or darker place, let eye adaptation settle "
                + "in about half a second instead of staying over- or underexposed for a few seconds.");
            OpeningInset = BindRange(config, "Rendering", "OpeningInset", 0f, -0.1f, 0.3f,
                "Shrinks (positive) or grows (negative) the measured opening, in metres. Applies to the "
                + "view and to traversal alike.");
            EnableVisualStraddling = BindEntry(config, "Rendering", "EnableVisualStraddling", true,
                "Draw objects that are partly through an opening in both spaces at once.");

            EnableAtmosphere = BindEntry(config, "Atmosphere", "EnableAtmosphere", true,
                "Let each linked gate let out a little of the place it leads to: embers and haze from the "
                + "Ashlands, cold mist and snow from mountains, drizzle from rain, thick mist from the "
                + "Mistlands, leaves on the wind. The opening itself never glows.");
            AtmosphereDensity = BindRange(config, "Atmosphere", "AtmosphereDensity", 1f, 0f, 2f,
                "Scales how much of the far side's weather and air each gate lets out: rain, snow, fog and "
                + "the biome's atmosphere. 0 turns them off; 2 doubles the effect.");
            EnableClimateSpread = BindEntry(config, "Atmosphere", "EnableClimateSpread", true,
                "Let the far side's climate spread around each linked gate: frost and ice around a gate to "
                + "the cold, snow melting and warmth like a campfire's around a gate to the heat, rain "
                + "stopping short of either, and a little of the far ground around gates between other "
                + "biomes. Ground changes are visual only and never saved into the world. A gate set on or "
                + "off in the Solvalia list keeps its own setting.");

            ImpressionGlowDay = BindRange(config, "Atmosphere", "ImpressionGlowDay", 1.45f, 0f, 3f,
                "Brightness of the blurred impression shown in a linked gate without a live view, by day. "
                + "Above 1 the game's bloom makes it glow.");
            ImpressionGlowNight = BindRange(config, "Atmosphere", "ImpressionGlowNight", 1.2f, 0f, 3f,
                "Brightness of the blurred impression shown in a linked gate without a live view, at night. "
                + "Dawn and dusk blend between the day and night values.");
            EnableFrozenViews = BindEntry(config, "Atmosphere", "EnableFrozenViews", false,
                "A linked gate without a live view shows a still 3D picture of its far side instead of the "
                + "blurred impression, with depth, so it shifts as you move. The picture is taken when you "
                + "stand near the other gate, refreshed on each visit, and kept per world in BepInEx's cache "
                + "folder. Until then the gate shows the impression.");
            EnableWeatherSounds = BindEntry(config, "Atmosphere", "EnableWeatherSounds", true,
                "Let each linked gate be heard: the far side's rain, wind or the Ashlands' roar close to "
                + "the opening, and in a thunderstorm there, the opening flashing with the lightning and "
                + "the thunder following. Uses the game's ambient volume.");
            EnableTransitionEffects = BindEntry(config, "Atmosphere", "EnableTransitionEffects", true,
                "When you step through a live gate into another biome, let the new place touch the edges of "
                + "the view for a few seconds: frost creeping in and cold mist in the mountains and the Deep "
                + "North, heat shimmer and ember streaks in the Ashlands, a greenish mist and droplets in the "
                + "swamp, mist flowing toward you in the Mistlands, pollen and dust on the wind in the Black "
                + "Forest, a warm lift and grass on the wind on the Plains, a watery ripple at sea. The world "
                + "stays in view throughout.");
            EnableLightLeakage = BindEntry(config, "Atmosphere", "EnableLightLeakage", true,
                "Let a little of the far side's light fall out of each linked gate's opening onto the ground "
                + "and the frame around it, coloured and dimmed by the far side's own environment, weather "
                + "and time of day: a warm cast from a Plains evening, a restrained red-orange from the "
                + "Ashlands, a dim cold light from a snowy night. A far side darker than here leaks nothing. "
                + "Only the few nearest gates light up. Gates without a live view leak much less.");
            LightLeakageIntensity = BindRange(config, "Atmosphere", "LightLeakageIntensity", 1f, 0f, 2f,
                "Scales the light a gate leaks. 1 is a subtle cast that never outshines the world's own "
                + "light; 0 turns it off.");
            LightLeakageRange = BindRange(config, "Atmosphere", "LightLeakageRange", 4.5f, 1f, 8f,
                "How far from the opening the leaked light reaches, in metres. It fades to nothing at this "
                + "distance.");

            EnablePortalTransition = BindEntry(config, "Transition", "EnablePortalTransition", true,
                "Dress the moment your view passes a live gate's plane as crossing a thin warped boundary: "
                + "a brief refraction, a slight stretch of the far side towards you, and the new place's "
                + "light and fog blending in instead of snapping. Crossing itself stays instant; nothing "
                + "fades or covers the view.");
            TransitionRefraction = BindEntry(config, "Transition", "TransitionRefraction", true,
                "A short full-screen warp, like looking through thick heated glass, rising as you reach the "
                + "plane, strongest as you cross it and gone right after. The middle of the view stays clear.");
            TransitionEnvironmentBlend = BindEntry(config, "Transition", "TransitionEnvironmentBlend", true,
                "Blend fog, ambient light, sunlight and clouds from the place you left into the new one "
                + "over EnvironmentBlendDuration instead of switching at once. Valheim still picks the "
                + "environment; weather and time of day carry on as normal.");
            TransitionDepthStretch = BindEntry(config, "Transition", "TransitionDepthStretch", true,
                "As you cross, the far side swells very slightly from the middle of the view, as if the "
                + "distance between the two places were squeezed for an instant. The camera itself never moves.");
            RefractionDuration = BindRange(config, "Transition", "RefractionDuration", 0.45f, 0.10f, 1.2f,
                "Seconds the refraction lasts, about half before the crossing and half after.");
            RefractionStrength = BindRange(config, "Transition", "RefractionStrength", 1.85f, 0f, 3f,
                "How far the refraction bends the view. 1 moves the edges of the view by roughly 3-5 % of "
                + "the screen height at the peak; 0 turns it off.");
            EnvironmentBlendDuration = BindRange(config, "Transition", "EnvironmentBlendDuration", 0.95f, 0.10f, 2f,
                "Seconds over which the environment blends from the place you left into the new one after crossing.");
            DepthStretchDuration = BindRange(config, "Transition", "DepthStretchDuration", 0.50f, 0.05f, 0.8f,
                "Seconds the depth stretch lasts, about half before the crossing and half after.");
            // The default equals the top of its range, so this value can only be lowered from the
            // default.
            DepthStretchStrength = BindRange(config, "Transition", "DepthStretchStrength", 0.15f, 0f, 0.15f,
                "Largest stretch at the crossing, as a share of the view (0.06 = 6 %, a little more in the "
                + "middle than at the edges). 0 turns it off.");
            TransitionPull = BindEntry(config, "Transition", "TransitionPull", true,
                "As you reach the plane the view widens, as if the gate were pulling you through, then "
                + "settles back once you are across. Changes only the field of view for a moment; works "
                + "with upscalers and frame generation.");
            PullDuration = BindRange(config, "Transition", "PullDuration", 0.95f, 0.1f, 1.5f,
                "Seconds the pull lasts, about half before the crossing and half after.");
            PullStrength = BindRange(config, "Transition", "PullStrength", 9f, 0f, 30f,
                "Degrees the field of view widens at the crossing. 0 turns it off.");

            EnableGlassEdge = BindEntry(config, "Glass", "EnableGlassEdge", false,
                "Not available yet; has no effect. Give each live view a glass edge where it meets "
                + "the frame, like the rounded rim of a thick lens: the middle stays clear, the view "
                + "bends outwards towards the rim so the wood is drawn in around it, and a thin "
                + "highlight catches the light along the edge.");
            GlassRefraction = BindRange(config, "Glass", "GlassRefraction", 1f, 0f, 2f,
                "How strongly the glass edge bends the view and the wood at the rim. 0 turns the "
                + "bending off (and saves one copy of the frame per frame); 2 doubles it.");
            GlassHighlight = BindRange(config, "Glass", "GlassHighlight", 1f, 0f, 2f,
                "Brightness of the thin highlight along the glass edge, brightest where the rim faces "
                + "the upper left. 0 turns it off.");
            DisableForeignCameraComponents = BindEntry(config, "RayTracingIsolation", "DisableForeignCameraComponents", true,
                "Disable image effects and other components that other mods add to Cyronor cameras, "
                + "and strip their command buffers.");
            // These three isolation lists are stored as raw comma-separated strings. Nothing in
            // this class splits them.
            IsolationDisabledKeywords = BindEntry(config, "RayTracingIsolation", "DisabledGlobalKeywords",
                string.Empty,
                "Comma-separated global shader keywords to disable while a portal camera renders "
                + "(for example a ray-tracing mod's screen-space GI or shadow keyword).");
            IsolationWhiteTextures = BindEntry(config, "RayTracingIsolation", "NeutralWhiteGlobalTextures",
                string.Empty,
                "Comma-separated global textures bound to white while a portal camera renders "
                + "(for example ray-traced shadow or occlusion masks).");
            IsolationBlackTextures = BindEntry(config, "RayTracingIsolation", "NeutralBlackGlobalTextures",
                string.Empty,
                "Comma-separated global textures bound to black while a portal camera renders "
                + "(for example ray-traced reflection or GI buffers).");

            // The range is 0 to 3 zones. After ApplyTo adds one and two, the crossing-ready radius
            // spans 2 to 5 zones. The Conservative, Balanced and High Fidelity presets set 0, 1
            // and 2.
            RemoteZoneRadius = BindRange(config, "Streaming", "RemoteZoneRadius", 1, 0, 3,
                "Base radius in 64 m zones around linked exits. Interactive and crossing-ready interest "
                + "add one and two zones respectively.");
            // Bound under the key MaxRemoteZonesPerPlayer, and copied by ApplyTo into the field of
            // the same name on PortalConfiguration.
            MaxRemoteZones = BindRange(config, "Streaming", "MaxRemoteZonesPerPlayer", 98, 1, 512,
                "Budget for simultaneously requested remote zones. Shared zones count once.");
            PortalInterestActivationDistance = BindRange(config, "Streaming",
                "PortalInterestActivationDistance", 128f, 0f, 512f,
                "Player-to-portal distance within which exits load their interactive and "
                + "crossing-ready radius, in metres. Views stream their render radius up to "
                + "MaxPortalViewDistance.");
            RemoteUnloadGraceSeconds = BindRange(config, "Streaming",
                "RemoteUnloadGraceSeconds", 10f, 0f, 60f,
                "How long an unused remote zone remains in the interest budget before it is released.");
            DepartedAreaRetainSeconds = BindRange(config, "Streaming",
                "DepartedAreaRetainSeconds", 8f, 0f, 30f,
                "After crossing a Cyronor, keep the objects around the spot just left (up to 5x5 "
                + "zones) this many seconds, so stepping straight back through does not rebuild "
                + "them. Retained objects stay alive alongside the new side's, so keep this "
                + "short. 0 turns it off.");
            LogStreamingStats = BindEntry(config, "Streaming", "LogStreamingStats", false,
                "Log exit streaming counters once a second: zones spawned, exit objects created, "
                + "objects destroyed and deferred, and time spent.");
        }

        /// <summary>
        /// Requires both the master switch and AllowCreatureTraversal. Before Bind, both entries
        /// are null and the property yields false.
        /// </summary>
        internal static bool IsCreatureTraversalEnabled =>
            IsEnabled && AllowCreatureTraversal != null && AllowCreatureTraversal.Value;

        /// <summary>
        /// The exact string instance last parsed into ExcludedNames. IsCreatureExcluded compares it
        /// by reference to decide whether to parse again.
        /// </summary>
        private static string _excludedSource = string.Empty;

        /// <summary>
        /// Parsed creature names. The set uses OrdinalIgnoreCase, so "wolf" matches an entry typed
        /// as "Wolf".
        /// </summary>
        private static readonly HashSet<string> ExcludedNames = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reports whether a prefab name appears in ExcludedCreatures, rebuilding the cached set
        /// only when the setting's string changes.
        /// </summary>
        internal static bool IsCreatureExcluded(string prefabName)
        {
            // The null-conditional read lets this run before Bind, in which case it is treated as
            // an empty list.
            string source = ExcludedCreatures?.Value ?? string.Empty;
            // A reference check is used instead of a content comparison, so the common path costs
            // no string compare. Any newly assigned value is a new instance and triggers a
            // rebuild. An equal string in a different instance only causes a harmless re-parse.
            if (!ReferenceEquals(source, _excludedSource))
            {
                _excludedSource = source;
                ExcludedNames.Clear();
                // Empty and whitespace-only pieces are skipped. For example, "Wolf, Deer ,,"
                // yields the two names Wolf and Deer.
                foreach (string name in source.Split(','))
                    if (name.Trim().Length > 0) ExcludedNames.Add(name.Trim());
            }
            // An empty set returns false before any hash lookup.
            return ExcludedNames.Count > 0 && ExcludedNames.Contains(prefabName);
        }

        /// <summary>
        /// Keep a setting's value if only its name changed. Reads the orphaned-entry
        /// dictionary BepInEx itself keeps.
        /// </summary>
        private static void MigrateRenamed<T>(ConfigFile config, ConfigDefinition oldDefinition,
            ConfigEntry<T> entry)
        {
            try
            {
                // AccessTools.Property finds the property even when it is not public. If it is
                // absent, property is null, the pattern match fails and the method returns.
                var property = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                // The value has to be exactly a Dictionary keyed by ConfigDefinition with string
                // values. Any other shape ends the migration silently.
                if (property?.GetValue(config)
                    is not Dictionary<ConfigDefinition, string> orphans) return;
                // No orphan under the old section and key means there is nothing to carry over,
                // and the new entry keeps its current value.
                if (!orphans.TryGetValue(oldDefinition, out string? serialized)) return;
                // The old definition is removed before saving, so the file is written without the
                // old key and the migration does not repeat on the next load.
                orphans.Remove(oldDefinition);
                // Applies the stored text through the entry's own deserialisation, so the value is
                // converted to T just like a normally loaded setting.
                entry.SetSerializedValue(serialized);
                // Saves right away so the renamed key is persisted even if nothing else changes in
                // this session.
                config.Save();
            }
            catch
            {
                // A setting still at its old name is a cosmetic issue; never fatal.
            }
        }

        /// <summary>
        /// False until Bind has assigned EnableSolvalia. Every other combined accessor here starts
        /// from this check.
        /// </summary>
        internal static bool IsEnabled => EnableSolvalia != null && EnableSolvalia.Value;
        /// <summary>
        /// Combines the master switch with EnablePortalRendering. ApplyTo, by contrast, copies the
        /// raw EnablePortalRendering value without the master switch.
        /// </summary>
        internal static bool IsRenderingEnabled => IsEnabled && EnablePortalRendering != null && EnablePortalRendering.Value;

        /// <summary>
        /// Copies the rendering and streaming entries into the given PortalConfiguration. It reads
        /// .Value without null checks, so it needs Bind to have run.
        /// </summary>
        internal static void ApplyTo(PortalConfiguration configuration)
        {
            configuration.PortalRenderEnabled = EnablePortalRendering.Value;
            configuration.EnablePlayerTraversal = EnablePlayerTraversal.Value;
            configuration.PortalRenderScale = PortalRenderScale.Value;
            configuration.MaxPortalRenderPassesPerFrame = MaxPortalViews.Value;
            configuration.MinPortalScreenPixels = MinPortalScreenPixels.Value;
            configuration.MaxPortalViewDistance = MaxPortalViewDistance.Value;
            // One base radius feeds three fields. With the default of 1, this gives render 1,
            // interactive 2 and crossing-ready 3 zones.
            int radius = RemoteZoneRadius.Value;
            configuration.RenderZoneRadius = radius;
            configuration.InteractiveZoneRadius = radius + 1;
            configuration.CrossingReadyZoneRadius = radius + 2;
            configuration.MaxRemoteZonesPerPlayer = MaxRemoteZones.Value;
            configuration.PortalInterestActivationDistance = PortalInterestActivationDistance.Value;
            configuration.RemoteUnloadGraceSeconds = RemoteUnloadGraceSeconds.Value;
            // Called last, so it sees every field that was assigned above.
            configuration.Validate();
        }

        /// <summary>
        /// Index-aligned with Presets. ApplyPreset and ActivePreset both map between a name and a
        /// row through this position.
        /// </summary>
        internal static readonly string[] PresetNames = { "Conservative", "Balanced", "High Fidelity" };

        /// <summary>
        /// Each row holds the eight values that a preset writes, in the order ApplyPreset assigns
        /// them. The Balanced row matches the defaults given in Bind, so on a fresh configuration
        /// ActivePreset returns "Balanced". Every value lies inside its entry's range, so it is
        /// stored unclamped and can later match exactly.
        /// </summary>
        private static readonly (float Scale, int Views, float MinPixels, float Distance,
                                 int Radius, int Zones, float Activation, float Grace)[] Presets =
        {
            (0.5f, 2, 96f, 200f, 0, 49, 72f, 5f),
            (1f, 4, 64f, 400f, 1, 98, 128f, 10f),
            (1f, 8, 24f, 500f, 2, 196, 192f, 15f),
        };

        /// <summary>
        /// Applies a preset as one change set; an unknown name falls back to the middle preset.
        /// </summary>
        internal static void ApplyPreset(string preset)
        {
            // IndexOf is an exact, case-sensitive match. "balanced" would give -1 and fall back to
            // index 1.
            int index = Array.IndexOf(PresetNames, preset);
            var values = Presets[index < 0 ? 1 : index];
            // The flag is set before the eight writes, so each entry's SettingChanged reaches
            // OnSettingChanged without raising Changed.
            _batching = true;
            try
            {
                PortalRenderScale.Value = values.Scale;
                MaxPortalViews.Value = values.Views;
                MinPortalScreenPixels.Value = values.MinPixels;
                MaxPortalViewDistance.Value = values.Distance;
                RemoteZoneRadius.Value = values.Radius;
                MaxRemoteZones.Value = values.Zones;
                PortalInterestActivationDistance.Value = values.Activation;
                RemoteUnloadGraceSeconds.Value = values.Grace;
            }
            finally
            {
                // Clearing the flag in finally means a throwing setter cannot leave later single
                // edits muted. In that case the exception propagates and Changed is not raised.
                _batching = false;
            }
            // Raised once after all eight values are in place, so listeners never see a
            // half-applied preset.
            Changed?.Invoke();
        }

        /// <summary>The matching preset, or null once any related slider has been nudged.</summary>
        internal static string? ActivePreset()
        {
            // Rows are checked in order, and the first full match wins.
            for (int index = 0; index < Presets.Length; index++)
            {
                var values = Presets[index];
                // Float fields use Mathf.Approximately and integer fields use exact equality. A
                // single slider moved off its preset value makes the row fail. For example,
                // Balanced with MaxPortalViewsPerFrame changed from 4 to 5 matches no row.
                if (Mathf.Approximately(PortalRenderScale.Value, values.Scale)
                 && MaxPortalViews.Value == values.Views
                 && Mathf.Approximately(MinPortalScreenPixels.Value, values.MinPixels)
                 && Mathf.Approximately(MaxPortalViewDistance.Value, values.Distance)
                 && RemoteZoneRadius.Value == values.Radius
                 && MaxRemoteZones.Value == values.Zones
                 && Mathf.Approximately(PortalInterestActivationDistance.Value, values.Activation)
                 && Mathf.Approximately(RemoteUnloadGraceSeconds.Value, values.Grace))
                    return PresetNames[index];
            }
            // Null tells callers that the current values form a custom mix rather than one of the
            // named presets.
            return null;
        }

        /// <summary>Restores every setting here to its default as one batched change.</summary>
        internal static void ResetToDefaults(IEnumerable<ConfigEntryBase> entries)
        {
            // Uses the same muting pattern as ApplyPreset, but over whatever entries the caller
            // passes in.
            _batching = true;
            try
            {
                // Assigns through BoxedValue, so entries of any type can be reset in one loop.
                foreach (var entry in entries) entry.BoxedValue = entry.DefaultValue;
            }
            finally
            {
                _batching = false;
            }
            // Raised once even when entries is empty, after the flag has been cleared.
            Changed?.Invoke();
        }

        /// <summary>
        /// Whether the local user may change settings a dedicated server enforces.
        /// True on single player and listen servers; on a dedicated server only an
        /// admin (Jotunn's synchronised admin flag).
        /// </summary>
        internal static bool CanEditServerSettings
        {
            get
            {
                // With no ZNet instance, as in the main menu, or when this peer is the server,
                // editing is allowed without asking Jotunn.
                if (ZNet.instance == null || ZNet.instance.IsServer()) return true;
                try
                {
                    // Only reached on a client connected to a remote server, where Jotunn's
                    // synchronised admin flag decides.
                    return SynchronizationManager.Instance.PlayerIsAdmin;
                }
                catch
                {
                    return true; // never block the manager over a missing sync flag
                }
            }
        }

        internal static bool IsServerSetting(ConfigEntryBase entry)
        {
            // Reads the tags that Tags(adminOnly) attached during binding. An entry with no
            // description or no tags counts as local.
            var tags = entry.Description?.Tags;
            // Matches only a ConfigurationManagerAttributes tag whose IsAdminOnly is true. An
            // attributes tag with the flag false does not count.
            return tags != null && Array.Exists(tags, tag =>
                tag is ConfigurationManagerAttributes attributes && attributes.IsAdminOnly);
        }

        /// <summary>
        /// Builds the tag array for a binding. An admin-only entry gets a single attributes object
        /// with IsAdminOnly set, and any other entry gets an empty array.
        /// </summary>
        private static object[] Tags(bool adminOnly) => adminOnly
            ? new object[] { new ConfigurationManagerAttributes { IsAdminOnly = true } }
            : Array.Empty<object>();

        /// <summary>
        /// Binds an entry with no value range and the admin tags. It is the common path for
        /// booleans, strings, keys and enums.
        /// </summary>
        private static ConfigEntry<T> BindEntry<T>(ConfigFile config, string section, string key,
            T defaultValue, string description, bool adminOnly = false)
        {
            var entry = config.Bind(section, key, defaultValue,
                new ConfigDescription(description, null, Tags(adminOnly)));
            // Every entry bound here shares this handler, so any single user edit raises Changed
            // unless a batch is running.
            entry.SettingChanged += OnSettingChanged;
            return entry;
        }

        /// <summary>
        /// Same as BindEntry, but it also attaches an AcceptableValueRange. BepInEx then clamps
        /// values outside min to max to the nearest bound.
        /// </summary>
        private static ConfigEntry<T> BindRange<T>(ConfigFile config, string section, string key,
            T defaultValue, T min, T max, string description, bool adminOnly = false)
            where T : System.IComparable
        {
            // The range and the tags share one ConfigDescription, so ranged entries are detected
            // by IsServerSetting just like unranged ones.
            var entry = config.Bind(section, key, defaultValue,
                new ConfigDescription(description, new AcceptableValueRange<T>(min, max),
                    Tags(adminOnly)));
            entry.SettingChanged += OnSettingChanged;
            return entry;
        }

        /// <summary>
        /// Shared SettingChanged handler for every bound entry. Sender and arguments are ignored,
        /// so listeners learn only that something changed, not which entry.
        /// </summary>
        private static void OnSettingChanged(object sender, System.EventArgs args)
        {
            if (!_batching) Changed?.Invoke();
        }
    }

    /// <summary>
    /// A flags enum whose values are distinct powers of two, so kinds combine bitwise. For example,
    /// Players | Projectiles is 1 + 8 = 9. All is every listed kind together, 31.
    /// </summary>
    [Flags]
    internal enum CyronorTravellerKinds
    {
        None = 0, Players = 1, Creatures = 2, Tames = 4, Projectiles = 8, Objects = 16,
        All = Players | Creatures | Tames | Projectiles | Objects,
    }

    /// <summary>Where a live view is composited, in the order the panel cycles them.</summary>
    internal enum CyronorCompositeStage { BeforeTransparent, AfterTransparent, BeforePostProcessing }
}
