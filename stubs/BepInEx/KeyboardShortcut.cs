// Stand-in for BepInEx's BepInEx.Configuration.KeyboardShortcut (BepInEx is not available here): a main key plus held modifiers, read from UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        readonly KeyCode[]? modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => k).ToArray();
        }

        public static readonly KeyboardShortcut Empty = new(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        bool ModifiersHeld() => Modifiers.All(Input.GetKey);
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        // "F6", "LeftAlt + T"; the main key comes last.
        public string Serialize() => MainKey == KeyCode.None ? string.Empty : string.Join(" + ", Modifiers.Append(MainKey));
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => Enum.TryParse(part, true, out KeyCode key) && Enum.IsDefined(key) ? key : (KeyCode?)null).ToList();
            // Text naming an unknown key gives Empty here without any log entry, while BepInEx
            // logs an error before it returns Empty.
            if (keys.Count == 0 || keys.Any(k => k == null)) return Empty;
            return new KeyboardShortcut(keys[^1]!.Value, keys.Take(keys.Count - 1).Select(k => k!.Value).ToArray());
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object? obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash * 31 + (int)key);
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
