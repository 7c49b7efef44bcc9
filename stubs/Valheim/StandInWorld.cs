// Stand-in for Valheim's world start-up (the game is not available here): stand-in-only entry points that create the hosting
// server's world with its singletons, the vanilla prefabs built in code and the local player, and that build a piece.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class StandInWorld
{
    public static readonly Dictionary<string, string> s_vanillaWords = new Dictionary<string, string>
    {
        ["piece_portal"] = "Portal", ["piece_portal_description"] = "Teleport to another portal with the same tag.",
        ["piece_portal_tag"] = "Tag", ["piece_portal_settag"] = "Set tag", ["piece_portal_connected"] = "Connected",
        ["piece_portal_unconnected"] = "Not connected", ["piece_noaccess"] = "You don't have access to this",
        ["piece_guardstone"] = "Ward", ["piece_workbench"] = "Workbench",
        ["msg_noteleport"] = "You can't teleport carrying those items", ["msg_blocked"] = "Blocked",
        ["msg_blockedbyboss"] = "Blocked by the boss",
        ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Left Shift",
        ["biome_meadows"] = "Meadows", ["biome_blackforest"] = "Black Forest", ["biome_swamp"] = "Swamp",
        ["biome_mountain"] = "Mountain", ["biome_plains"] = "Plains", ["biome_mistlands"] = "Mistlands",
        ["biome_ashlands"] = "Ashlands", ["biome_deepnorth"] = "Deep North", ["biome_ocean"] = "Ocean",
        ["item_finewood"] = "Fine wood", ["item_greydwarfeye"] = "Greydwarf eye", ["item_yggdrasilwood"] = "Yggdrasil wood",
        ["item_eitr"] = "Refined eitr", ["item_crystal"] = "Crystal", ["item_surtlingcore"] = "Surtling core",
        ["item_wood"] = "Wood", ["item_stone"] = "Stone", ["item_copperore"] = "Copper ore", ["item_hammer"] = "Hammer",
    };

    public static GameObject s_root;

    // Stand-in only: creates the hosting server's world (server and local client in one process) and the local player.
    public static Player Start(string playerName = "Player")
    {
        ResetStatics();
        long uid = 1000000L + (uint)playerName.GetStableHashCode();
        ZNet.s_uid = uid;
        new ZDOMan(uid);
        new ZRoutedRpc();
        new WorldGenerator();
        Localization.m_instance = new Localization();
        foreach (var word in s_vanillaWords) Localization.instance.AddWord(word.Key, word.Value);

        s_root = new GameObject("_GameMain");
        var net = s_root.AddComponent<ZNet>();
        net.m_worldUID = 100L + uid % 1000L;
        var scene = s_root.AddComponent<ZNetScene>();
        s_root.AddComponent<ZoneSystem>();
        var env = s_root.AddComponent<EnvMan>();
        var game = s_root.AddComponent<Game>();
        var objectDB = s_root.AddComponent<ObjectDB>();
        s_root.AddComponent<RandEventSystem>();
        s_root.AddComponent<AudioMan>();
        s_root.AddComponent<Minimap>();
        s_root.AddComponent<MessageHud>();
        s_root.AddComponent<TextInput>();
        s_root.AddComponent<Tutorial>();
        var inventoryGui = s_root.AddComponent<InventoryGui>();
        s_root.AddComponent<Menu>();
        s_root.AddComponent<Console>();
        s_root.AddComponent<Chat>();
        s_root.AddComponent<Hud>();
        inventoryGui.m_splitDialog = new GameObject("SplitDialog").AddComponent<SplitDialog>();
        inventoryGui.m_splitDialog.transform.SetParent(s_root.transform, false);
        env.m_dirLight = new GameObject("Directional Light").AddComponent<Light>();
        env.m_dirLight.type = LightType.Directional;
        env.m_dirLight.transform.SetParent(s_root.transform, false);
        SetupEnvironments(env);

        BuildPrefabs(scene, objectDB);
        game.PortalPrefabHash.Add("portal_wood".GetStableHashCode());
        objectDB.m_StatusEffects.Add(NewStatusEffect("Cold"));
        objectDB.m_StatusEffects.Add(NewStatusEffect("Wet"));

        var clutter = new GameObject("_Clutter");
        clutter.AddComponent<ClutterSystem>();
        new GameObject("_TerrainLod").AddComponent<TerrainLod>();

        var player = CreatePlayer(playerName, uid, net);
        var hammer = scene.GetPrefab("Hammer");
        player.m_buildPieces = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;

        var cameraObject = new GameObject("Main Camera");
        cameraObject.tag = "MainCamera";
        cameraObject.AddComponent<Camera>();
        var profile = ScriptableObject.CreateInstance<UnityEngine.PostProcessing.PostProcessingProfile>();
        profile.eyeAdaptation.enabled = true;
        cameraObject.AddComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>().profile = profile;
        var gameCamera = cameraObject.AddComponent<GameCamera>();
        var sky = new GameObject("SkyCamera");
        sky.transform.SetParent(cameraObject.transform, false);
        gameCamera.m_skyCamera = sky.AddComponent<Camera>();
        gameCamera.m_skyCamera.enabled = false;
        gameCamera.LateUpdate();

        ZoneSystem.instance.UpdateLoadedZones();
        return player;
    }

    // Stand-in only: what placing a piece does: the prefab instantiated by code (its ZNetView creates the ZDO),
    // with the local player as creator.
    public static GameObject Build(string prefabName, Vector3 position, Quaternion rotation)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null) throw new ArgumentException("No prefab named '" + prefabName + "' is registered with ZNetScene.");
        ZNetView.m_initZDO = null;
        var go = Object.Instantiate(prefab, position, rotation, null);
        if (!go.activeSelf) go.SetActive(true);
        // Unlike placing with the Hammer in the game, nothing here checks or takes the piece's
        // resources or requires the crafting station or ward access.
        long creator = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        var piece = go.GetComponent<Piece>();
        if (piece != null) piece.SetCreator(creator);
        var ward = go.GetComponent<PrivateArea>();
        if (ward != null) ward.SetEnabled(true);
        Game.instance?.IncrementPlayerStat(PlayerStatType.Builds);
        return go;
    }

    public static void ResetStatics()
    {
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        WorldGenerator.instance = null;
        ZDOExtraData.Reset();
        Localization.Reset();
        ZNetView.m_initZDO = null;
        Character.s_characters.Clear();
        Player.s_players.Clear();
        Player.m_localPlayer = null;
        BaseAI.s_instances.Clear();
        Piece.s_allPieces.Clear();
        PrivateArea.m_allInstances.Clear();
        WearNTear.s_allInstances.Clear();
        CraftingStation.s_allStations.Clear();
        ItemDrop.s_instances.Clear();
        Vagon.m_instances.Clear();
        TerrainModifier.s_instances.Clear();
        EffectArea.s_allAreas.Clear();
        Heightmap.s_heightmaps.Clear();
        Raven.m_tempTexts.Clear();
        SoftReferenceableAssets.Runtime.Reset();
        EnvMan.s_isCold = EnvMan.s_isWet = EnvMan.s_isNight = false;
        EnvMan.s_isDay = true;
        Menu.s_visible = InventoryGui.s_visible = Console.s_visible = StoreGui.s_visible = TextViewer.s_visible = false;
        TextInput.s_visible = Minimap.s_open = GameCamera.s_freeFly = false;
        PlayerController.m_takeInputDelay = 0f;
        ZNet.instance = null;
        ZNetScene.instance = null;
        ZoneSystem.instance = null;
        EnvMan.instance = null;
        Game.instance = null;
        ObjectDB.instance = null;
        GameCamera.instance = null;
        ClutterSystem.instance = null;
        MessageHud.instance = null;
        TextInput.instance = null;
        Tutorial.instance = null;
        Minimap.instance = null;
        InventoryGui.instance = null;
        Menu.instance = null;
        Console.instance = null;
        Chat.m_instance = null;
        Hud.instance = null;
        AudioMan.instance = null;
        RandEventSystem.instance = null;
        TextViewer.instance = null;
    }

    static Player CreatePlayer(string playerName, long uid, ZNet net)
    {
        var go = new GameObject("Player");
        int layer = LayerMask.NameToLayer("character");
        if (layer >= 0) go.layer = layer;
        var body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.5f;
        capsule.height = 1.8f;
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.direction = 1;
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        player.m_eye = eye.transform;
        player.m_body = body;
        player.m_collider = capsule;
        player.m_name = playerName;
        player.m_playerName = playerName;
        player.m_playerID = 2000000L + (uint)(playerName + "/id").GetStableHashCode();
        Player.m_localPlayer = player;
        var zdo = go.GetComponent<ZNetView>().GetZDO();
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_playerID, player.m_playerID);
            zdo.Set(ZDOVars.s_playerName, playerName);
        }
        net.m_localPeer = new ZNetPeer
        {
            m_uid = uid, m_playerName = playerName, m_characterID = zdo != null ? zdo.m_uid : ZDOID.None,
            m_refPos = go.transform.position, m_socket = new StandInSocket("Steam_" + uid), m_server = true, m_playerID = player.m_playerID,
        };
        net.m_peers.Add(net.m_localPeer);
        return player;
    }

    static StatusEffect NewStatusEffect(string name)
    {
        var effect = ScriptableObject.CreateInstance<StatusEffect>();
        effect.name = name;
        effect.m_name = "$se_" + name.ToLowerInvariant() + "_name";
        return effect;
    }

    static void SetupEnvironments(EnvMan env)
    {
        EnvSetup Add(string name, Action<EnvSetup> tune = null)
        {
            var setup = new EnvSetup { m_name = name };
            tune?.Invoke(setup);
            env.m_environments.Add(setup);
            return setup;
        }

        var clear = Add("Clear", e => e.m_default = true);
        var misty = Add("Misty", e => { e.m_fogDensityDay = e.m_fogDensityMorning = e.m_fogDensityEvening = 0.05f; });
        var rain = Add("Rain", e => { e.m_isWet = true; e.m_rainCloudAlpha = 1f; e.m_windMin = 0.3f; });
        var thunder = Add("ThunderStorm", e => { e.m_isWet = true; e.m_rainCloudAlpha = 1f; e.m_windMin = 0.6f; });
        var deepForest = Add("DeepForest Mist", e => { e.m_fogDensityDay = 0.03f; });
        var swampRain = Add("SwampRain", e => { e.m_isWet = true; e.m_rainCloudAlpha = 1f; });
        var snow = Add("Snow", e => { e.m_isCold = true; e.m_isFreezingAtNight = true; e.m_snowBuildup = 0.5f; });
        var snowStorm = Add("SnowStorm", e => { e.m_isCold = true; e.m_isFreezing = true; e.m_windMin = 0.7f; e.m_snowBuildup = 1f; });
        var heath = Add("Heath clear");
        var mistlands = Add("Mistlands_clear", e => { e.m_fogDensityDay = 0.04f; });
        var ashrain = Add("Ashrain", e => { e.m_alwaysDark = true; e.m_windMin = 0.5f; });
        var twilightSnow = Add("Twilight_Snow", e => { e.m_isCold = true; e.m_isFreezing = true; });

        void Biome(Heightmap.Biome biome, params (EnvSetup env, float weight)[] entries)
        {
            var setup = new BiomeEnvSetup { m_name = biome.ToString(), m_biome = biome };
            foreach (var (e, weight) in entries)
                setup.m_environments.Add(new EnvEntry { m_environment = e.m_name, m_env = e, m_weight = weight });
            env.m_biomes.Add(setup);
        }

        Biome(Heightmap.Biome.Meadows, (clear, 5f), (misty, 1f), (rain, 1f));
        Biome(Heightmap.Biome.BlackForest, (deepForest, 3f), (rain, 1f), (clear, 1f));
        Biome(Heightmap.Biome.Swamp, (swampRain, 1f));
        Biome(Heightmap.Biome.Mountain, (snow, 3f), (snowStorm, 1f));
        Biome(Heightmap.Biome.Plains, (heath, 3f), (misty, 1f), (thunder, 1f));
        Biome(Heightmap.Biome.Mistlands, (mistlands, 1f));
        Biome(Heightmap.Biome.AshLands, (ashrain, 1f));
        Biome(Heightmap.Biome.DeepNorth, (twilightSnow, 1f));
        Biome(Heightmap.Biome.Ocean, (clear, 3f), (rain, 1f), (thunder, 1f));
    }

    static GameObject Template(string name, string layer = null)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        if (layer != null && LayerMask.NameToLayer(layer) >= 0) go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    static T Child<T>(GameObject parent, string name, Vector3 localPosition, string layer = null) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        if (layer != null && LayerMask.NameToLayer(layer) >= 0) go.layer = LayerMask.NameToLayer(layer);
        return go.AddComponent<T>();
    }

    static BoxCollider Box(GameObject parent, string name, Vector3 center, Vector3 size, string layer, bool trigger = false)
    {
        var box = Child<BoxCollider>(parent, name, center, layer);
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }

    public static Mesh BoxMesh(Vector3 center, Vector3 size)
    {
        var h = size * 0.5f;
        var vertices = new Vector3[8];
        for (int i = 0; i < 8; i++)
            vertices[i] = center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
        var mesh = new Mesh { name = "box" };
        mesh.vertices = vertices;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    static Piece.Requirement Requirement(ObjectDB objectDB, string item, int amount) =>
        new Piece.Requirement { m_resItem = objectDB.GetItemPrefab(item)?.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true };

    static GameObject Item(ZNetScene scene, ObjectDB objectDB, string name, string token, bool teleportable = true)
    {
        var go = Template(name);
        var view = go.AddComponent<ZNetView>();
        view.m_persistent = true;
        go.AddComponent<Rigidbody>();
        Box(go, "collider", Vector3.zero, new Vector3(0.3f, 0.3f, 0.3f), "Default");
        var item = go.AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = token;
        item.m_itemData.m_shared.m_teleportable = teleportable;
        item.m_itemData.m_shared.m_maxStackSize = 50;
        scene.AddPrefab(go);
        objectDB.m_items.Add(go);
        return go;
    }

    static GameObject PieceTemplate(ZNetScene scene, string name, string token, out Piece piece, string layer = "piece")
    {
        var go = Template(name, layer);
        var view = go.AddComponent<ZNetView>();
        view.m_persistent = true;
        piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_description = token + "_description";
        piece.m_category = Piece.PieceCategory.Misc;
        go.AddComponent<WearNTear>();
        scene.AddPrefab(go);
        return go;
    }

    static void BuildPrefabs(ZNetScene scene, ObjectDB objectDB)
    {
        Item(scene, objectDB, "Wood", "$item_wood");
        Item(scene, objectDB, "Stone", "$item_stone");
        Item(scene, objectDB, "FineWood", "$item_finewood");
        Item(scene, objectDB, "GreydwarfEye", "$item_greydwarfeye");
        Item(scene, objectDB, "YggdrasilWood", "$item_yggdrasilwood");
        Item(scene, objectDB, "Eitr", "$item_eitr");
        Item(scene, objectDB, "Crystal", "$item_crystal");
        Item(scene, objectDB, "SurtlingCore", "$item_surtlingcore");
        Item(scene, objectDB, "CopperOre", "$item_copperore", teleportable: false);

        var tableObject = Template("_HammerPieceTable");
        var table = tableObject.AddComponent<PieceTable>();
        var hammer = Item(scene, objectDB, "Hammer", "$item_hammer");
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 1;

        var workbench = PieceTemplate(scene, "piece_workbench", "$piece_workbench", out var workbenchPiece);
        Box(workbench, "collider", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f), "piece");
        var station = workbench.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        workbenchPiece.m_category = Piece.PieceCategory.Crafting;
        workbenchPiece.m_resources = new[] { Requirement(objectDB, "Wood", 10) };

        var portal = PieceTemplate(scene, "portal_wood", "$piece_portal", out var portalPiece);
        portalPiece.m_craftingStation = station;
        portalPiece.m_resources = new[] { Requirement(objectDB, "FineWood", 20), Requirement(objectDB, "GreydwarfEye", 10), Requirement(objectDB, "SurtlingCore", 2) };
        var filter = Child<MeshFilter>(portal, "model", Vector3.zero, "piece");
        filter.sharedMesh = BoxMesh(new Vector3(0f, 1.25f, 0f), new Vector3(2.2f, 2.5f, 0.3f));
        var renderer = filter.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material(Shader.Find("Standard"));
        Box(portal, "frame_left", new Vector3(-1.1f, 1.2f, 0f), new Vector3(0.15f, 2.4f, 0.3f), "piece");
        Box(portal, "frame_right", new Vector3(1.1f, 1.2f, 0f), new Vector3(0.15f, 2.4f, 0.3f), "piece");
        Box(portal, "frame_top", new Vector3(0f, 2.3f, 0f), new Vector3(2.35f, 0.16f, 0.3f), "piece");
        var trigger = Box(portal, "TeleportTrigger", new Vector3(0f, 1.11f, 0f), new Vector3(2.05f, 2.22f, 0.5f), "character_trigger", trigger: true);
        trigger.gameObject.AddComponent<TeleportWorldTrigger>();
        var found = Child<EffectFade>(portal, "_target_found", new Vector3(0f, 1.1f, 0f));
        found.gameObject.SetActive(false);
        var teleport = portal.AddComponent<TeleportWorld>();
        teleport.m_model = renderer;
        teleport.m_target_found = found;

        var ward = PieceTemplate(scene, "guard_stone", "$piece_guardstone", out var wardPiece);
        Box(ward, "collider", new Vector3(0f, 0.75f, 0f), new Vector3(0.5f, 1.5f, 0.5f), "piece");
        wardPiece.m_craftingStation = station;
        wardPiece.m_resources = new[] { Requirement(objectDB, "Wood", 5), Requirement(objectDB, "Stone", 5), Requirement(objectDB, "SurtlingCore", 1) };
        ward.AddComponent<PrivateArea>().m_radius = 32f;

        table.m_pieces.Add(workbench);
        table.m_pieces.Add(portal);
        table.m_pieces.Add(ward);
    }
}
