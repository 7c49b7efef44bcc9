// Stand-in for Valheim's game manager, camera, menus, HUD, minimap, tutorials, text input and localization (the game is not
// available here): visibility flags, messages and raven texts printed to standard output, a text input a host can answer.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public HashSet<int> PortalPrefabHash = new HashSet<int>();
    public float m_portalConnectInterval = 1f;
    public float m_nextPortalConnect;
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        if (Time.time < m_nextPortalConnect) return;
        m_nextPortalConnect = Time.time + m_portalConnectInterval;
        ConnectPortals();
    }


    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) =>
        m_playerStats[stat] = (m_playerStats.TryGetValue(stat, out var value) ? value : 0f) + amount;

    // What the hosting server does for vanilla portals: keeps pairs whose tags still match, then pairs free portals by tag.
    public void ConnectPortals()
    {
        var man = ZDOMan.instance;
        if (man == null) return;
        var portals = man.GetPortalList();
        foreach (var portal in portals)
        {
            var targetID = portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (targetID.IsNone()) continue;
            var target = man.GetZDO(targetID);
            if (target == null || target.GetString(ZDOVars.s_tag, "") != portal.GetString(ZDOVars.s_tag, ""))
                portal.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
        }
        foreach (var portal in portals)
        {
            if (!portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()) continue;
            string tag = portal.GetString(ZDOVars.s_tag, "");
            var other = portals.Find(p => p != portal && p.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone() && p.GetString(ZDOVars.s_tag, "") == tag);
            if (other == null) continue;
            portal.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
            other.SetConnection(ZDOExtraData.ConnectionType.Portal, portal.m_uid);
        }
    }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public static bool s_freeFly;
    public Camera m_camera;
    public Camera m_skyCamera;
    public float m_nearClipPlaneMin = 0.1f;
    public float m_raycastWidth = 0.35f;
    public int m_blockCameraMask;
    public Vector3 m_playerPos;
    public Vector3 m_playerVel;

    public void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "viewblock", "vehicle");
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool InFreeFly() => s_freeFly;

    // Follows the local player's eye: first person, looking along the player's yaw and pitch.
    public void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player == null || s_freeFly) return;
        var eye = player.m_eye != null ? player.m_eye.position : player.transform.position + Vector3.up * 1.6f;
        m_playerVel = player.GetVelocity();
        m_playerPos = player.transform.position;
        transform.position = eye;
        transform.rotation = player.m_lookYaw * Quaternion.Euler(player.m_lookPitch, 0f, 0f);
    }
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public static bool s_visible;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => s_visible;
}

public partial class SplitDialog : MonoBehaviour
{
    public Slider m_splitSlider;
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public static bool s_visible;
    public Button m_takeAllButton;
    public Button m_craftButton;
    public SplitDialog m_splitDialog;
    public Container m_currentContainer;
    public float m_autoCloseDistance = 4f;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => s_visible;

    public void Update()
    {
        if (s_visible && Player.m_localPlayer != null) UpdateContainer(Player.m_localPlayer);
    }

    public void Show(Container container) { m_currentContainer = container; s_visible = true; }
    public void Hide() { m_currentContainer = null; s_visible = false; }

    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null || player == null) return;
        if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance) m_currentContainer = null;
    }
}

public partial class Terminal : MonoBehaviour
{
    public bool m_focused;
    public bool HasFocus() => m_focused;
}

public partial class Console : Terminal
{
    public static Console instance;
    public static bool s_visible;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => s_visible;
}

public partial class Chat : Terminal
{
    public static Chat m_instance;
    public static Chat instance => m_instance;
    public void Awake() => m_instance = this;
    public void OnDestroy() { if (m_instance == this) m_instance = null; }
}

public partial class StoreGui : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public static bool s_visible;
    public void Awake() => instance = this;
    public static bool IsVisible() => s_visible;
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        m_shown.Add(shown);
        System.Console.WriteLine("[Message] " + shown);
    }
}

public partial class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    [Serializable]
    public partial class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
    }

    public static Minimap instance;
    public static bool s_open;
    public List<PinData> m_pins = new List<PinData>();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsOpen() => s_open;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public partial class Tutorial : MonoBehaviour
{
    [Serializable]
    public partial class TutorialText
    {
        public string m_name = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
        public bool m_isMunin;
    }

    public static Tutorial instance;
    public List<TutorialText> m_texts = new List<TutorialText>();
    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
}

public partial class Raven : MonoBehaviour
{
    public partial class RavenText
    {
        public string m_topic = "";
        public string m_text = "";
        public string m_label = "";
        public bool m_munin;
    }

    public static readonly List<RavenText> m_tempTexts = new List<RavenText>();

    public static void AddTempText(string topic, string text, string label, bool munin)
    {
        m_tempTexts.Add(new RavenText { m_topic = topic, m_text = text, m_label = label, m_munin = munin });
        var localization = Localization.instance;
        System.Console.WriteLine("[" + (munin ? "Munin" : "Hugin") + "] " + localization.Localize(topic) + ": " + localization.Localize(text));
    }
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public static bool s_visible;
    public GameObject m_panel;
    public TextReceiver m_queuedSign;
    public string m_topic = "";
    public int m_charLimit;

    public void Awake()
    {
        instance = this;
        if (m_panel == null) { m_panel = new GameObject("panel"); m_panel.transform.SetParent(transform, false); m_panel.SetActive(false); }
    }

    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => s_visible;

    /// <summary>
    /// The receiver's current text is not read here, while the game puts it into the input field
    /// for editing.
    /// </summary>
    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        m_queuedSign = sender;
        m_topic = topic;
        m_charLimit = charLimit;
        s_visible = true;
        if (m_panel != null) m_panel.SetActive(true);
    }

    // Stand-in only: the player types text and presses Enter.
    public void Submit(string text)
    {
        var receiver = m_queuedSign;
        Hide();
        if (receiver == null) return;
        text ??= "";
        receiver.SetText(m_charLimit > 0 && text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }

    public void Hide()
    {
        m_queuedSign = null;
        s_visible = false;
        if (m_panel != null) m_panel.SetActive(false);
    }
}

public partial class Localization
{
    public static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();
    public string m_language = "English";
    /// <summary>
    /// This starts empty and is filled only through AddWord. The game loads its translations for
    /// the selected language instead.
    /// </summary>
    public Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static void Reset() => m_instance = null;
    public string GetSelectedLanguage() => m_language;
    // The game's language setting; Jotunn's localization hears of it, as it hooks the game's language setup.
    public static event Action<Localization> LanguageChanged;
    public void SetLanguage(string language) { m_language = language; LanguageChanged?.Invoke(this); }
    public void AddWord(string key, string value) => m_words[key.TrimStart('$')] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var result = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            int end = i + 1;
            while (text[i] == '$' && end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            if (text[i] != '$' || end == i + 1) { result.Append(text[i]); continue; }
            string token = text.Substring(i + 1, end - i - 1);
            result.Append(m_words.TryGetValue(token, out var word) ? word : "[$" + token + "]");
            i = end - 1;
        }
        return result.ToString();
    }
}

public static partial class ZInput
{
    public static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>();
    /// <summary>
    /// Only keyboard keys listed in m_buttons count, and an unknown name gives false. The game's
    /// ZInput also reads gamepad buttons.
    /// </summary>
    public static bool GetButtonDown(string name) => m_buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
}

public partial class UIGamePad : MonoBehaviour { }

public partial class FrameBufferScaler : MonoBehaviour
{
    public RawImage m_rawImage;
}

public static partial class Utils
{
    public static Camera GetMainCamera() => GameCamera.instance != null && GameCamera.instance.m_camera != null ? GameCamera.instance.m_camera : Camera.main;
    public static float DistanceXZ(Vector3 v0, Vector3 v1) { float x = v1.x - v0.x, z = v1.z - v0.z; return Mathf.Sqrt(x * x + z * z); }
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (clone >= 0) name = name.Substring(0, clone);
        int suffix = name.IndexOf(" (", StringComparison.Ordinal);
        return suffix >= 0 ? name.Substring(0, suffix) : name;
    }
}
