// Stand-in for Valheim's build pieces (the game is not available here): Piece with its creator and requirements, the Hammer's
// PieceTable, WearNTear, wards (PrivateArea), crafting stations, doors, the vanilla portal (TeleportWorld) and ObjectDB.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class StaticTarget : MonoBehaviour
{
}

public partial class Piece : StaticTarget
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Max = 5, All = 100 }

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category = PieceCategory.Misc;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_groundPiece, m_groundOnly, m_waterPiece, m_inCeilingOnly, m_notOnFloor, m_notOnTiltingSurface, m_noInWater;
    public bool m_canBeRemoved = true;
    public float m_extraPlacementDistance;
    public ZNetView m_nview;
    public long m_creator;

    public void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    public void OnDestroy() => s_allPieces.Remove(this);

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public bool IsCreator() => Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID();
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public GameObject m_selectedPiece;

    public bool SetSelected(string prefabName)
    {
        var found = m_pieces.Find(p => p != null && p.name == prefabName);
        if (found == null) return false;
        m_selectedPiece = found;
        return true;
    }

}

public partial class WearNTear : MonoBehaviour, IDestructible
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public Action m_onDestroyed;
    public bool m_supports = true;
    public float m_support = 100f;
    public float m_health = 100f;
    public ZNetView m_nview;
    public Piece m_piece;

    public void Awake() { s_allInstances.Add(this); m_nview = GetComponent<ZNetView>(); m_piece = GetComponent<Piece>(); }
    public void OnDestroy() => s_allInstances.Remove(this);
    public bool HaveSupport() => m_supports || m_support > 0f;

    public void Remove()
    {
        // Only runs the callback and destroys the object; the game's WearNTear also plays its
        // destroyed effect and drops the piece's recoverable resources.
        m_onDestroyed?.Invoke();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    public void Destroy() => Remove();
}

public partial class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allInstances = new List<PrivateArea>();
    public string m_name = "Guardstone";
    public float m_radius = 32f;
    public Piece m_piece;
    public ZNetView m_nview;
    public bool m_flashed;

    public void Awake() { m_allInstances.Add(this); m_piece = GetComponent<Piece>(); m_nview = GetComponent<ZNetView>(); }
    public void OnDestroy() => m_allInstances.Remove(this);

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, false);
    public void SetEnabled(bool enabled) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled); }
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public bool IsPermitted(long playerID)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        var zdo = m_nview.GetZDO();
        int count = zdo.GetInt("permitted", 0);
        for (int i = 0; i < count; i++)
            if (zdo.GetLong("pu_id" + i, 0L) == playerID) return true;
        return false;
    }

    public void AddPermitted(long playerID, string playerName)
    {
        if (IsPermitted(playerID) || m_nview == null || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        int count = zdo.GetInt("permitted", 0);
        zdo.Set("pu_id" + count, playerID);
        zdo.Set("pu_name" + count, playerName ?? "");
        zdo.Set("permitted", count + 1);
    }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        var player = Player.m_localPlayer;
        long playerID = player != null ? player.GetPlayerID() : 0L;
        bool allowed = false, denied = false;
        // A ward that denies access only gets its m_flashed field set here, where the game's ward
        // plays a visible flashing shield effect.
        foreach (var area in m_allInstances)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            bool mine = (area.m_piece != null && area.m_piece.GetCreator() == playerID) || area.IsPermitted(playerID);
            if (mine) allowed = true;
            else { denied = true; if (flash) area.m_flashed = true; }
        }
        return !denied || (allowed && !wardCheck);
    }
}

public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_useDistance = 2f;

    public void Awake() => s_allStations.Add(this);
    public void OnDestroy() => s_allStations.Remove(this);
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && InUseDistance(user);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public partial class Door : MonoBehaviour
{
    public EffectList m_lockedEffects = new EffectList();
}

public partial class EffectFade : MonoBehaviour
{
    /// <summary>
    /// Switches the whole GameObject on or off at once, while the game's EffectFade fades its
    /// particles and lights over time.
    /// </summary>
    public void SetActive(bool active) => gameObject.SetActive(active);
}

public partial class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public MeshRenderer m_model;
    public Color m_colorUnconnected = Color.black;
    public Color m_colorTargetfound = new Color(1f, 0.4f, 0.1f);
    public float m_hoverOffset = 2.1f;
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public EffectFade m_target_found;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public void Update()
    {
        // Only the found-target effect is toggled here; m_model's colors are never changed, while
        // the game's portal also shifts the model's glow between m_colorUnconnected and
        // m_colorTargetfound.
        if (m_target_found != null && m_target_found.gameObject.activeSelf != HaveTarget()) m_target_found.gameObject.SetActive(HaveTarget());
    }

    public bool HaveTarget() => m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();
    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";
    public void SetText(string text) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tag, text ?? ""); }
    public string GetHoverText() => Localization.instance.Localize("$piece_portal $piece_portal_tag:\"" + GetText() + "\"  [" + (HaveTarget() ? "$piece_portal_connected" : "$piece_portal_unconnected") + "]");
    public string GetHoverName() => "$piece_portal";
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) { user.Message(MessageHud.MessageType.Center, "$piece_noaccess"); return true; }
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public bool Teleport(Player player)
    {
        if (!HaveTarget() || player == null) return false;
        if (!player.IsTeleportable(m_allowAllItems)) { player.Message(MessageHud.MessageType.Center, "$msg_noteleport"); return false; }
        var target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null) return false;
        var rotation = target.GetRotation();
        return player.TeleportTo(target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up, rotation, true);
    }
}

public partial class TeleportWorldTrigger : MonoBehaviour
{
    public TeleportWorld m_teleportWorld;
    public void Awake() => m_teleportWorld = GetComponentInParent<TeleportWorld>();
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(i => i != null && i.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash);
}
