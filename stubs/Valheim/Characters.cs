// Stand-in for Valheim's characters, creatures, attacks, projectiles and items (the game is not available here): plain data,
// a player that walks by its rigidbody, and the methods the mod patches with the calls its transpilers look for.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public partial interface IDestructible { }
public partial interface IWaterInteractable { }
public partial interface IProjectile { }

public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public partial interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public enum PlayerStatType { Deaths, Jumps, Builds, Crafts, PortalsUsed, DistanceWalk, DistanceRun, DistanceSail }

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    public float m_time;
    public int NameHash() => name.GetStableHashCode();
}

public partial class SEMan
{
    public Character m_character;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public readonly HashSet<int> m_active = new HashSet<int>();

    public SEMan(Character character) => m_character = character;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        // The hash is marked active before the lookup. HaveStatusEffect therefore reports true
        // even when ObjectDB has no such effect and null is returned. In the game, an effect that
        // cannot be found is not added.
        m_active.Add(nameHash);
        var existing = GetStatusEffect(nameHash);
        if (existing != null) { if (resetTime) existing.m_time = 0f; return existing; }
        var template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        // The ObjectDB template itself is stored, not a copy. Every character given the same
        // effect shares one object, so a resetTime on one character clears m_time for all of them.
        // The game adds a clone to each character.
        if (template != null) m_statusEffects.Add(template);
        return template;
    }

    public bool HaveStatusEffect(int nameHash) => m_active.Contains(nameHash);
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) { m_statusEffects.RemoveAll(s => s.NameHash() == nameHash); return m_active.Remove(nameHash); }
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s != null && s.NameHash() == nameHash);
}

public partial class Character : MonoBehaviour, IDestructible, Hoverable, IWaterInteractable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_flying;
    public bool m_tamed;
    public bool m_dead;
    public bool m_crouching;
    public bool m_swimming;
    public bool m_attached;
    public bool m_teleporting;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 4f;
    public float m_noiseRange = 10f;
    public float m_stealthFactor = 1f;
    public float m_health = 100f;
    public Transform m_eye;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    public Quaternion m_lookYaw = Quaternion.identity;
    public Vector3 m_lookDir = Vector3.forward;
    public Vector3 m_moveDir;
    public Vector3 m_currentVel;
    public float m_maxAirAltitude;
    public bool m_run;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        m_lookYaw = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
        if (m_eye == null) m_eye = transform;
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public virtual void FixedUpdate()
    {
        // Movement here only replaces the rigidbody's horizontal velocity from m_moveDir, and
        // m_maxAirAltitude just follows the current height. Unlike the game, no fall height ever
        // builds up and ground contact is not checked.
        if (m_body != null && m_moveDir.sqrMagnitude > 0f)
        {
            var velocity = m_moveDir * (m_run ? m_runSpeed : m_walkSpeed);
            velocity.y = m_body.velocity.y;
            m_body.velocity = velocity;
        }
        m_currentVel = m_body != null ? m_body.velocity : Vector3.zero;
        m_maxAirAltitude = transform.position.y;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().SetPosition(transform.position);
            m_nview.GetZDO().SetRotation(transform.rotation);
        }
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public static List<Character> GetAllCharacters() => s_characters;
    public static bool InInterior(Transform me) => me.position.y > 3000f;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public bool IsBoss() => m_boss;
    public bool IsFlying() => m_flying;
    public bool IsSwimming() => m_swimming;
    public bool IsCrouching() => m_crouching;
    public bool IsAttached() => m_attached;
    public bool IsTeleporting() => m_teleporting;
    public float GetNoiseRange() => m_noiseRange;
    public float GetStealthFactor() => m_stealthFactor;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public CapsuleCollider GetCollider() => m_collider;
    public Vector3 GetVelocity() => m_body != null ? m_body.velocity : Vector3.zero;
    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up * 0.9f;
    public Vector3 GetTopPoint() => m_collider != null ? m_collider.bounds.center + Vector3.up * (m_collider.bounds.extents.y) : transform.position + Vector3.up * 1.8f;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetLookDir(Vector3 dir) { m_lookDir = dir.normalized; var flat = new Vector3(dir.x, 0f, dir.z); if (flat.sqrMagnitude > 0f) m_lookYaw = Quaternion.LookRotation(flat); }
    public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => m_name;

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        if (m_body != null) { m_body.position = pos; m_body.rotation = rot; }
        m_lookYaw = Quaternion.Euler(0f, rot.eulerAngles.y, 0f);
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().SetPosition(pos); m_nview.GetZDO().SetRotation(rot); }
        return true;
    }
}

public partial class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public long m_playerID;
    public string m_playerName = "";
    public float m_lookPitch;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_shownTutorials = new HashSet<string>();
    public PieceTable m_buildPieces;
    public bool m_placementMode;
    public GameObject m_placementGhost;
    public int m_placeRotation;
    public int m_placeRayMask, m_placeWaterRayMask, m_removeRayMask, m_interactMask;
    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public WearNTear m_wearNTearHover;
    public bool m_ghostMode, m_debugFly;
    public RaycastHit[] m_raycastHoverHits = new RaycastHit[64];

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_runSpeed = 7f;
        m_walkSpeed = 4f;
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        m_placeWaterRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "Water");
        m_removeRayMask = m_placeRayMask;
        m_interactMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "hitbox");
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override void FixedUpdate()
    {
        transform.rotation = m_lookYaw;
        if (m_eye != null && m_eye != transform) m_eye.localRotation = Quaternion.Euler(m_lookPitch, 0f, 0f);
        m_lookDir = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;
        base.FixedUpdate();
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_playerID, m_playerID);
        if (this == m_localPlayer) UpdateEnvStatusEffects(Time.fixedDeltaTime);
    }

    public void Update()
    {
        if (this != m_localPlayer || GameCamera.instance == null) return;
        FindHoverObject(out m_hovering, out m_hoveringCreature);
        if (InPlaceMode()) UpdatePlacementGhost(false);
        UpdateWearNTearHover();
    }

    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool InPlaceMode() => m_placementMode && m_buildPieces != null;
    public bool InGhostMode() => m_ghostMode;
    public bool InDebugFlyMode() => m_debugFly;
    public bool IsDebugFlying() => m_debugFly && m_flying;
    public bool IsTeleportable(bool allowAllItems) => m_inventory.IsTeleportable(allowAllItems);
    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);

    public void ShowTutorial(string name, bool force = false)
    {
        if (HaveSeenTutorial(name) && !force) return;
        var text = Tutorial.instance != null ? Tutorial.instance.m_texts.Find(t => t.m_name == name) : null;
        if (text != null) Raven.AddTempText(text.m_topic, text.m_text, text.m_label, text.m_isMunin);
        m_shownTutorials.Add(name);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else System.Console.WriteLine("[Message] " + msg);
    }

    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The flag is set only for the length of this call, so nothing can observe it afterwards.
        // In the game a distant teleport takes time and m_teleporting stays true until it
        // finishes.
        m_teleporting = true;
        base.TeleportTo(pos, rot, distantTeleport);
        m_teleporting = false;
        return true;
    }

    public static Player GetPlayerNoiseRange(Vector3 point, float maxNoiseRange = 100f)
    {
        foreach (var player in s_players)
            if (player != null && Vector3.Distance(player.transform.position, point) < Mathf.Min(player.GetNoiseRange(), maxNoiseRange)) return player;
        return null;
    }

    public void UpdateEnvStatusEffects(float dt)
    {
        int cold = "Cold".GetStableHashCode(), wet = "Wet".GetStableHashCode();
        if (EnvMan.IsCold()) m_seman.AddStatusEffect(cold); else m_seman.RemoveStatusEffect(cold, true);
        if (EnvMan.IsWet()) m_seman.AddStatusEffect(wet, true); // Wet is never taken away here: it runs out by its own time
    }

    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero; normal = Vector3.zero; piece = null; heightmap = null; waterSurface = null;
        var camera = GameCamera.instance.transform;
        int mask = water ? m_placeWaterRayMask : m_placeRayMask;
        if (!Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f, mask) || hit.collider == null || hit.collider.attachedRigidbody != null) return false;
        float distance = m_maxPlaceDistance;
        var ghostPiece = m_placementGhost != null ? m_placementGhost.GetComponent<Piece>() : null;
        if (ghostPiece != null) distance += ghostPiece.m_extraPlacementDistance;
        if (Vector3.Distance(m_eye.position, hit.point) >= distance) return false;
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        waterSurface = hit.collider.gameObject.layer == LayerMask.NameToLayer("Water") ? hit.collider : null;
        return true;
    }

    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        var ghostPiece = m_placementGhost.GetComponent<Piece>();
        bool water = ghostPiece != null && ghostPiece.m_waterPiece;
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, water))
        {
            m_placementGhost.SetActive(false);
            return;
        }
        // The ghost is only moved to the ray hit, turned in 22.5 degree steps by m_placeRotation
        // and lifted to ground height. The game's method also checks placement rules and snaps to
        // nearby pieces, and none of that happens here.
        m_placementGhost.SetActive(true);
        Quaternion rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        if (ghostPiece != null && ghostPiece.m_groundOnly)
        {
            float ground = ZoneSystem.instance.GetGroundHeight(point);
            if (point.y < ground) point.y = ground;
        }
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = rotation;
    }

    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        var camera = GameCamera.instance.transform;
        int count = Physics.RaycastNonAlloc(camera.position, camera.forward, m_raycastHoverHits, 50f, m_interactMask);
        float best = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            var hit = m_raycastHoverHits[i];
            if (hit.collider == null || hit.distance >= best || (m_body != null && hit.collider.attachedRigidbody == m_body) || hit.collider.transform.IsChildOf(transform)) continue;
            if (Vector3.Distance(m_eye.position, hit.point) >= m_maxInteractDistance) continue;
            best = hit.distance;
            hover = hit.collider.attachedRigidbody != null ? hit.collider.attachedRigidbody.gameObject : hit.collider.gameObject;
        }
        if (hover != null) hoverCreature = hover.GetComponentInParent<Character>();
    }

    public bool RemovePiece()
    {
        var camera = GameCamera.instance.transform;
        if (!Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f, m_removeRayMask) || Vector3.Distance(hit.point, m_eye.position) >= m_maxPlaceDistance) return false;
        var piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null && hit.collider.GetComponent<Heightmap>() != null) piece = TerrainModifier.FindClosestModifierPieceInRange(hit.point, 2.5f);
        if (piece == null || !piece.m_canBeRemoved || !PrivateArea.CheckAccess(piece.transform.position, 0f, true, false)) return false;
        var wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove(); else ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    public bool CopyPiece()
    {
        var camera = GameCamera.instance.transform;
        if (!Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f, m_removeRayMask) || Vector3.Distance(hit.point, m_eye.position) >= m_maxPlaceDistance) return false;
        var piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null && hit.collider.GetComponent<Heightmap>() != null) piece = TerrainModifier.FindClosestModifierPieceInRange(hit.point, 2.5f);
        if (piece == null || m_buildPieces == null) return false;
        return m_buildPieces.SetSelected(Utils.GetPrefabName(piece.gameObject));
    }

    public void UpdateWearNTearHover()
    {
        m_wearNTearHover = null;
        if (!InPlaceMode()) return;
        var camera = GameCamera.instance.transform;
        if (Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f, m_removeRayMask) && Vector3.Distance(m_eye.position, hit.point) < m_maxPlaceDistance)
            m_wearNTearHover = hit.collider.GetComponentInParent<WearNTear>();
    }
}

public partial class PlayerController : MonoBehaviour
{
    public static float m_takeInputDelay;
    public static void SetTakeInputDelay(float delayInSeconds) => m_takeInputDelay = Mathf.Max(m_takeInputDelay, delayInSeconds);
}

public partial class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> s_instances = new List<BaseAI>();
    public static int m_viewBlockMask;
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_mistVision;
    public bool m_alerted;
    public float m_randomMoveRange = 5f;
    public Vector3 m_spawnPoint;
    public Vector3 m_randomMoveTarget;
    public Vector3 m_lastPosition;
    public float m_lastFindPathTime;
    public List<Vector3> m_path = new List<Vector3>();
    public Character m_character;
    public ZNetView m_nview;

    public virtual void Awake()
    {
        s_instances.Add(this);
        if (m_viewBlockMask == 0) m_viewBlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = m_randomMoveTarget = m_lastPosition = transform.position;
    }

    public virtual void OnDestroy() => s_instances.Remove(this);

    public void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) UpdateAI(Time.fixedDeltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        if (m_character == null || m_character.IsDead()) return false;
        m_lastPosition = transform.position;
        return true;
    }

    public virtual Character GetTargetCreature() => null;
    public Vector3 EyePoint() => m_character != null && m_character.m_eye != null ? m_character.m_eye.position : transform.position;
    public bool CanHearTarget(Character target) => CanHearTarget(transform, m_hearRange, target);
    public bool CanSeeTarget(Character target) => CanSeeTarget(transform, EyePoint(), m_viewRange, m_viewAngle, m_alerted, m_mistVision, target);

    public static bool CanHearTarget(Transform me, float hearRange, Character target)
    {
        if (target == null) return false;
        if (Character.InInterior(me)) hearRange = Mathf.Min(12f, hearRange);
        return Vector3.Distance(target.transform.position, me.position) <= Mathf.Min(hearRange, target.GetNoiseRange());
    }

    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted, bool mistVision, Character target)
    {
        if (target == null) return false;
        var targetPoint = target.GetCenterPoint();
        var direction = targetPoint - eyePoint;
        float distance = direction.magnitude;
        if (distance > viewRange * target.GetStealthFactor()) return false;
        if (!alerted && Vector3.Angle(new Vector3(direction.x, 0f, direction.z), me.forward) > viewAngle) return false;
        if (distance > 0.001f && Physics.Raycast(eyePoint, direction / distance, out RaycastHit hit, distance, m_viewBlockMask)) return false;
        return mistVision || !ParticleMist.IsMistBlocked(eyePoint, targetPoint);
    }

    /// <summary>
    /// Here any two characters of different factions are enemies, apart from tamed creatures and
    /// players. The game applies further faction rules, so some pairs that count as enemies here do
    /// not in the game.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) => a != null && b != null && a != b && a.m_faction != b.m_faction && !(a.IsTamed() && b.IsPlayer()) && !(b.IsTamed() && a.IsPlayer());

    public static void DoProjectileHitNoise(Vector3 center, float range, Character attacker)
    {
        foreach (var ai in s_instances)
            if (ai != null && ai.m_character != null && IsEnemy(ai.m_character, attacker) && Vector3.Distance(ai.transform.position, center) < range) ai.Alert();
    }

    public void Alert() => m_alerted = true;

    public bool MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        if (m_character == null) return false;
        m_character.SetMoveDir(dir.sqrMagnitude > 0f ? dir.normalized : Vector3.zero);
        m_character.SetRun(run);
        if (dir.sqrMagnitude > 0f) m_character.SetLookDir(dir);
        return true;
    }

    public void StopMoving()
    {
        if (m_character == null) return;
        m_character.SetMoveDir(Vector3.zero);
        if (m_character.m_body != null) m_character.m_body.velocity = new Vector3(0f, m_character.m_body.velocity.y, 0f);
    }

    /// <summary>
    /// The character walks in a straight line toward the point, and the one-entry m_path is only
    /// recorded. The game's MoveTo follows a computed path around obstacles.
    /// </summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        var offset = point - transform.position;
        offset.y = 0f;
        if (offset.magnitude <= dist) { StopMoving(); return true; }
        m_path.Clear();
        m_path.Add(point);
        m_lastFindPathTime = Time.time;
        MoveTowards(offset, run);
        return false;
    }

    public bool Flee(float dt, Vector3 from)
    {
        var away = transform.position - from;
        return !MoveTo(dt, transform.position + away.normalized * 10f, 0.5f, true);
    }

    public bool MoveAwayAndDespawn(float dt, bool run)
    {
        var target = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_spawnPoint;
        return Flee(dt, target);
    }

    /// <summary>
    /// Both methods always return false and never move the character, whereas the game's versions
    /// can steer it toward water or away from fire.
    /// </summary>
    public bool MoveToWater(float dt, float maxRange) => false;
    public bool AvoidFire(float dt, Character moveToTarget, bool superAfraid) => false;

    public void RandomMovementArroundPoint(float dt, Vector3 point, float distance, bool run)
    {
        if (Utils.DistanceXZ(m_randomMoveTarget, transform.position) < 0.5f || Utils.DistanceXZ(m_randomMoveTarget, point) > distance)
        {
            m_randomMoveTarget = point + new Vector3(UnityEngine.Random.Range(-distance, distance), 0f, UnityEngine.Random.Range(-distance, distance));
        }
        MoveTo(dt, m_randomMoveTarget, 0.5f, run);
    }
}

public partial class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public Vector3 m_lastKnownTargetPos;
    public float m_attackRange = 2f;
    public Vector3 m_aimPoint;
    public Vector3 m_aimTop;
    public Vector3 m_targetVelocity;

    public override Character GetTargetCreature() => m_targetCreature;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || EffectArea.IsPointInsideNoMonsterArea(m_targetCreature.transform.position))) m_targetCreature = null;
        if (m_targetCreature == null) m_targetCreature = FindEnemy();
        if (m_targetCreature == null)
        {
            RandomMovementArroundPoint(dt, m_spawnPoint, m_randomMoveRange, false);
            return true;
        }
        m_lastKnownTargetPos = m_targetCreature.transform.position;
        m_aimPoint = m_targetCreature.GetCenterPoint();
        m_aimTop = m_targetCreature.GetTopPoint();
        m_targetVelocity = m_targetCreature.GetVelocity();
        MoveTo(dt, m_lastKnownTargetPos, m_attackRange, true);
        return true;
    }

    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (var other in Character.GetAllCharacters())
        {
            if (other == null || other.IsDead() || !IsEnemy(m_character, other)) continue;
            if (!CanSeeTarget(other) && !CanHearTarget(other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance < bestDistance) { best = other; bestDistance = distance; }
        }
        return best;
    }
}

[Serializable]
public partial class HitData
{
    public Collider m_hitCollider;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_damage;
}

[Serializable]
public partial class Attack
{
    [Serializable]
    public partial class HitPoint
    {
        public GameObject go;
        public Collider collider;
        public Vector3 avgPoint;
        public Vector3 firstPoint;
        public Vector3 closestPoint;
        public float closestDistance = 999999f;
        public int count;
    }

    public Humanoid m_character;
    public BaseAI m_baseAI;
    public bool m_useCharacterFacing;
    public float m_attackRange = 1.5f;
    public float m_attackRayWidth;
    public float m_damage = 10f;
    public bool m_harvest;
    public float m_harvestRadius = 1.5f;
    public float m_attackRadius = 4f;
    public int m_attackMask;
    public readonly List<HitData> m_hits = new List<HitData>();
    public static readonly RaycastHit[] s_hits = new RaycastHit[128];
    public static readonly Collider[] s_colliders = new Collider[128];

    public void Setup(Humanoid character, BaseAI baseAI = null)
    {
        m_character = character;
        m_baseAI = baseAI ?? character?.GetBaseAI();
        if (m_attackMask == 0) m_attackMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "hitbox");
    }

    public void AddHitPoint(List<HitPoint> list, GameObject go, Collider collider, Vector3 point, float distance, bool multiCollider)
    {
        var hit = list.Find(h => h.go == go && (!multiCollider || h.collider == collider));
        if (hit == null)
        {
            hit = new HitPoint { go = go, collider = collider, firstPoint = point };
            list.Add(hit);
        }
        hit.avgPoint += point;
        hit.count++;
        if (distance < hit.closestDistance) { hit.closestPoint = point; hit.closestDistance = distance; }
    }

    public void DoMeleeAttack()
    {
        if (m_character == null) return;
        Vector3 origin = m_character.GetCenterPoint();
        Vector3 forward = m_character.transform.forward;
        var points = new List<HitPoint>();
        int count = m_attackRayWidth > 0f
            ? Physics.SphereCastNonAlloc(origin, m_attackRayWidth, forward, s_hits, m_attackRange, m_attackMask, QueryTriggerInteraction.Ignore)
            : Physics.RaycastNonAlloc(origin, forward, s_hits, m_attackRange, m_attackMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            var collider = s_hits[i].collider;
            if (collider == null || collider.transform.IsChildOf(m_character.transform)) continue;
            var go = collider.attachedRigidbody != null ? collider.attachedRigidbody.gameObject : collider.gameObject;
            AddHitPoint(points, go, collider, s_hits[i].point, s_hits[i].distance, false);
        }
        // Hits are only collected into m_hits, and nothing is damaged. The game's attack applies
        // damage to each thing it hits, so tests read m_hits instead. The hit point is the mean of
        // all ray hits on one object, avgPoint divided by count.
        foreach (var point in points)
        {
            var hit = new HitData { m_point = point.avgPoint / point.count, m_dir = forward, m_damage = m_damage };
            hit.m_hitCollider = point.collider;
            m_hits.Add(hit);
        }
        if (m_harvest)
        {
            int harvested = Physics.OverlapSphereNonAlloc(origin + forward * m_attackRange, m_harvestRadius, s_colliders, m_attackMask);
            for (int i = 0; i < harvested; i++)
                if (s_colliders[i] != null) m_hits.Add(new HitData { m_point = s_colliders[i].transform.position, m_dir = forward, m_hitCollider = s_colliders[i] });
        }
    }

    public void DoAreaAttack()
    {
        if (m_character == null) return;
        Vector3 center = m_character.GetCenterPoint() + m_character.transform.forward * m_attackRange;
        int count = Physics.OverlapSphereNonAlloc(center, m_attackRadius, s_colliders, m_attackMask, QueryTriggerInteraction.UseGlobal);
        for (int i = 0; i < count; i++) checkHits(s_colliders[i], center);

        void checkHits(Collider collider, Vector3 origin)
        {
            if (collider == null || collider.transform.IsChildOf(m_character.transform)) return;
            Vector3 closest = collider.ClosestPoint(origin);
            if (closest == origin) closest = collider.ClosestPointOnBounds(origin);
            var dir = closest - origin;
            dir.y = 0f;
            var hit = new HitData { m_point = closest, m_dir = dir.sqrMagnitude > 0f ? dir.normalized : m_character.transform.forward, m_damage = m_damage };
            hit.m_hitCollider = collider;
            m_hits.Add(hit);
        }
    }

    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        var eye = m_character != null && m_character.m_eye != null ? m_character.m_eye : m_character?.transform;
        spawnPoint = eye != null ? eye.position + eye.forward * 0.5f : Vector3.zero;
        aimDir = m_character != null ? m_character.transform.forward : Vector3.forward;
        if (m_baseAI != null && !m_useCharacterFacing)
        {
            var target = m_baseAI.GetTargetCreature();
            if (target != null) aimDir = (target.GetCenterPoint() - spawnPoint).normalized;
        }
    }
}

public partial class Projectile : MonoBehaviour, IProjectile
{
    public static int s_rayMaskSolids;
    public Vector3 m_vel;
    public float m_gravity;
    public float m_rayRadius;
    public float m_ttl = 4f;
    public bool m_didHit;
    public bool m_haveStartPoint;
    public Vector3 m_startPoint;
    public Character m_owner;
    public Collider m_hitCollider;
    public ZNetView m_nview;

    public void Awake()
    {
        if (s_rayMaskSolids == 0) s_rayMaskSolids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "hitbox", "character");
        m_nview = GetComponent<ZNetView>();
    }

    public void Setup(Character owner, Vector3 velocity)
    {
        m_owner = owner;
        m_vel = velocity;
    }

    public void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        var position = transform.position;
        if (!m_haveStartPoint) { m_startPoint = position; m_haveStartPoint = true; }
        m_vel += Vector3.down * (m_gravity * dt);
        var step = m_vel * dt;
        float length = step.magnitude;
        if (length > 0f && Physics.Raycast(position, step / length, out RaycastHit hit, length, s_rayMaskSolids, QueryTriggerInteraction.Ignore)
            && (m_owner == null || !hit.collider.transform.IsChildOf(m_owner.transform)))
        {
            // On a hit the projectile only stops at the hit point and records the collider. Unlike
            // the game, it deals no damage, spawns no effects and is not destroyed, and from then
            // on the m_didHit check above ends every update.
            transform.position = hit.point;
            m_didHit = true;
            m_hitCollider = hit.collider;
            return;
        }
        transform.position = position + step;
        if (m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel);
        m_ttl -= dt;
        if (m_ttl <= 0f) Object.Destroy(gameObject);
    }
}

public partial class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public bool IsTeleportable(bool allowAllItems) => allowAllItems || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll)) || m_inventory.TrueForAll(item => item.m_shared.m_teleportable);
}

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class ItemData
    {
        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public bool m_teleportable = true;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public Rigidbody m_body;
    public ZNetView m_nview;

    public void Awake() { s_instances.Add(this); m_body = GetComponent<Rigidbody>(); m_nview = GetComponent<ZNetView>(); m_itemData.m_dropPrefab ??= ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(gameObject)); }
    public void OnDestroy() => s_instances.Remove(this);

    public void FixedUpdate()
    {
        if (m_body == null || ZoneSystem.instance == null) return;
        float ground = ZoneSystem.instance.GetGroundHeight(transform.position);
        if (transform.position.y >= ground) return;
        transform.position = new Vector3(transform.position.x, ground, transform.position.z);
        if (m_body.velocity.y < 0f) m_body.velocity = new Vector3(m_body.velocity.x, 0f, m_body.velocity.z);
    }

    public string GetHoverText() => m_itemData.m_shared.m_name;
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null) return false;
        // The item is copied straight into the user's inventory with no check for room or
        // stacking, and the drop is destroyed. The game routes pickup through the character's own
        // pickup logic.
        user.GetInventory().AddItem(m_itemData.Clone());
        ZNetScene.instance?.Destroy(gameObject);
        return true;
    }
    public bool UseItem(Humanoid user, ItemData item) => false;
}

public partial class Container : MonoBehaviour
{
    public Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}

public partial class Vagon : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<Vagon> m_instances = new List<Vagon>();
    public Rigidbody m_body;
    public Container m_container;
    public ZNetView m_nview;
    public Character m_attachedTo;

    public void Awake() { m_instances.Add(this); m_body = GetComponent<Rigidbody>(); m_nview = GetComponent<ZNetView>(); m_container = GetComponentInChildren<Container>(true); }
    public void OnDestroy() => m_instances.Remove(this);
    public bool IsAttached(Character character) => character != null && m_attachedTo == character;
    public string GetHoverText() => "$tool_cart";
    public string GetHoverName() => "$tool_cart";
    public bool Interact(Humanoid user, bool hold, bool alt) { if (hold) return false; m_attachedTo = m_attachedTo == user ? null : user; return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Tameable : MonoBehaviour
{
    public bool m_haveRider;
    public bool HaveRider() => m_haveRider;
}

public partial class Ragdoll : MonoBehaviour { }

public partial class Ship : MonoBehaviour
{
    public Rigidbody m_body;
}
