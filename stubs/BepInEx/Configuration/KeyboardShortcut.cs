// Stand-in for BepInEx's KeyboardShortcut: a main key with modifier keys, stored in the .cfg file as
// "Main + Modifier + ..." ("None" for no key); IsDown is true on the frame the main key goes down
// while every modifier is held (Unity stand-in's Input).
using System;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _allKeys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public KeyCode MainKey { get { return _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None; } }

        public KeyCode[] Modifiers { get { return _allKeys?.Skip(1).ToArray() ?? new KeyCode[0]; } }

        public bool IsDown()
        {
            KeyCode main = MainKey;
            return main != KeyCode.None && Input.GetKeyDown(main) && Modifiers.All(Input.GetKey);
        }

        public string Serialize()
        {
            return MainKey == KeyCode.None ? "None" : string.Join(" + ", _allKeys);
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x.Trim(), true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() { return Serialize(); }

        public override bool Equals(object obj) { return obj is KeyboardShortcut other && Serialize() == other.Serialize(); }

        public override int GetHashCode() { return Serialize().GetHashCode(); }
    }
}
