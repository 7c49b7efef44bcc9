using System.Collections.Generic;
using UnityEngine;

namespace Solvalia.Valheim;

// Hugin's bridge to Valheim's own message bearers. The announcement itself is the game's tutorial popup, because that is what draws the
// right-hand panel, picks Hugin or Munin by the line's own flag, and plays its sound. A line is appended to the tutorial singleton when it
// is missing, keyed by a name no game token uses, and every line is held until the shown one is marked seen.
internal static class CyronorHugin
{
    // A status line is about what was just done, so one announced further away would read as happening somewhere else.
    private const float NearbyDistance = 30f;
    /// <summary>
    /// The danger line is only checked when the player stands within this distance of the gate.
    /// </summary>
    private const float DangerCheckDistance = 8f;
    private const float HostileRadius = 20f;
    internal const int ManyGates = 8;
    private const float PauseSeconds = 1.5f;
    private const bool MuninnSpeaks = false;
    private const float UnreadTimeoutSeconds = 120f;
    private static readonly Queue<Line> Pending = new();

    private static readonly Line[] Linked = { new("cyronor_linked", false, "$cyronor_linked_text"), };
    private static readonly Line[] Severed = { new("cyronor_severed_munin", true, "$cyronor_severed_munin_text"), new("cyronor_severed_hugin", false, "$cyronor_severed_hugin_text"), };
    private static readonly Line[] Renamed = { new("cyronor_renamed_munin", true, "$cyronor_renamed_munin_text"), new("cyronor_renamed_hugin", false, "$cyronor_renamed_hugin_text"), };
    private static readonly Line[] Many = { new("cyronor_many_hugin", false, "$cyronor_many_hugin_text"), new("cyronor_many_munin", true, "$cyronor_many_munin_text"), };
    private static readonly Line[] Danger = { new("cyronor_danger_hugin", false, "$cyronor_danger_hugin_text"), new("cyronor_danger_munin", true, "$cyronor_danger_munin_text"), };
    private static string _current;
    private static Player _player;
    private static float _nextAt;
    private static float _shownAt;

    internal static void OnLinked(Vector3 gatePosition)
    {
        if (IsNear(gatePosition)) Show(Linked);
    }

    internal static void OnSevered(Vector3 gatePosition)
    {
        if (IsNear(gatePosition)) Show(Severed);
    }

    internal static void OnRenamed() => Show(Renamed);

    internal static void OnBuilt(int knownGates)
    {
        // knownGates counts the gates the caller already knows about. The line speaks once there
        // are 8 or more.
        if (knownGates >= ManyGates) Show(Many);
    }

    // "It leads somewhere dangerous" speaks only until its lines are seen — and only when the exit genuinely is: hostiles close by or a
    // biome at least two tiers riskier than the approach, while the player looks at the gate from close by.
    internal static void CheckDanger(Transform gate, Vector3 exit)
    {
        var player = Player.m_localPlayer;
        if (player == null || AllSeen(Danger)) return;

        var toGate = gate.position - player.transform.position;
        if (toGate.sqrMagnitude > DangerCheckDistance * DangerCheckDistance) return;

        var forward = player.m_eye != null ? player.m_eye.forward : player.transform.forward;
        // Only the horizontal parts are compared, and a dot of 0.5 or more means the player faces
        // within 60° of the gate. A player directly above the gate gives a zero vector, a dot of
        // 0, and no line.
        if (Vector3.Dot(new Vector3(forward.x, 0f, forward.z).normalized, new Vector3(toGate.x, 0f, toGate.z).normalized) < 0.5f) return;

        // Tier gap example: Meadows (0) to Swamp (2) counts as danger, but Black Forest (1) to
        // Swamp (2) does not.
        if (HasHostilesNear(player, exit) || BiomeTier(exit) >= BiomeTier(player.transform.position) + 2) Show(Danger);
    }

    private static bool HasHostilesNear(Player player, Vector3 exit)
    {
        foreach (var character in Character.GetAllCharacters())
        {
            // Tamed creatures never count, whatever IsEnemy would say.
            if (character == null || character.IsDead() || character.IsTamed()) continue;
            if ((character.transform.position - exit).sqrMagnitude > HostileRadius * HostileRadius) continue;
            if (BaseAI.IsEnemy(player, character)) return true;
        }

        return false;
    }

    private static int BiomeTier(Vector3 position)
    {
        // With no world generator every place is tier 0, so only hostiles can trigger the line.
        if (WorldGenerator.instance == null) return 0;

        return WorldGenerator.instance.GetBiome(position) switch
        {
            Heightmap.Biome.BlackForest => 1,
            Heightmap.Biome.Swamp or Heightmap.Biome.Ocean => 2,
            Heightmap.Biome.Mountain => 3,
            Heightmap.Biome.Plains => 4,
            Heightmap.Biome.Mistlands => 5,
            Heightmap.Biome.AshLands => 6,
            Heightmap.Biome.DeepNorth => 7,
            _ => 0,
        };
    }

    private static bool IsNear(Vector3 position)
    {
        var player = Player.m_localPlayer;
        return player != null && (player.transform.position - position).sqrMagnitude <= NearbyDistance * NearbyDistance;
    }

    private static bool AllSeen(IEnumerable<Line> lines)
    {
        var player = Player.m_localPlayer;
        // With no player, lines count as seen and nothing is queued.
        if (player == null) return true;
        foreach (var line in lines)
            if (!line.Munin && !player.HaveSeenTutorial(line.Key)) return false;
        return true;
    }

    private static void Show(Line[] lines)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;

        // New lines join the queue now; whether they can be announced is decided by Tick. A line that was already read, a Munin line and
        // the current line are skipped outright.
        foreach (var line in lines)
        {
            if (line.Munin || player.HaveSeenTutorial(line.Key) || line.Key == _current) continue;
            var queued = false;
            // A line already waiting is not queued twice.
            foreach (var pending in Pending) queued |= pending.Key == line.Key;
            if (!queued) Pending.Enqueue(line);
        }

        Tick();
    }

    // Announcements happen only between one line being read and the next: sentences never overlap, and a pause follows each. A line's
    // seen flag is the game's own, so reading it clears the way.
    internal static void Tick()
    {
        var player = Player.m_localPlayer;
        var tutorial = Tutorial.instance;
        // Seen flags belong to a player, so a change of local player drops the queue and the line
        // on screen.
        if (player != _player)
        {
            _player = player;
            Pending.Clear();
            _current = null;
        }

        if (player == null || tutorial == null) return;

        if (_current != null)
        {
            // Sticky until the line is confirmed seen, or until it has been up long enough.
            if (!player.HaveSeenTutorial(_current) && Time.time - _shownAt < UnreadTimeoutSeconds) return;
            _current = null;
            // The pause runs from the moment the current line clears, not from when it was shown.
            _nextAt = Time.time + PauseSeconds;
        }

        if (Pending.Count == 0 || Time.time < _nextAt) return;

        var line = Pending.Dequeue();
        // A line read in the meantime is dropped. The next one waits for a later Tick.
        if (player.HaveSeenTutorial(line.Key)) return;

        // Our lines join the game's texts only once.
        if (!tutorial.m_texts.Exists(text => text.m_name == line.Key))
            tutorial.m_texts.Add(new Tutorial.TutorialText { m_name = line.Key, m_topic = "$piece_cyronor", m_label = "$piece_cyronor", m_text = line.Text, m_isMunin = line.Munin, });

        _current = line.Key;
        _shownAt = Time.time;
        // The popup finds its text by name, which is why the text is added to m_texts before this
        // call.
        player.ShowTutorial(line.Key);
    }

    private readonly struct Line
    {
        internal string Key { get; }

        internal bool Munin { get; }

        internal string Text { get; }

        internal Line(string key, bool munin, string text)
        {
            Key = key;
            Munin = munin;
            Text = text;
        }
    }
}
