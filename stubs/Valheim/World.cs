// Stand-in for the game: the world around the players (Game, EnvMan, ZoneSystem, WorldGenerator,
// Heightmap, terrain, locations, random events, the scene of networked objects, localization,
// Utils and the global keys). World generation is not rebuilt: only what src/ reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys
{
}

public class Game : MonoBehaviour
{
}

public class EnvMan : MonoBehaviour
{
}

public class EnvSetup
{
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    public static ZoneSystem instance;

    /// <summary>A sector's number: both coordinates in one value.</summary>
    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public readonly int m_index;

        public SectorIndex(int index) { m_index = index; }

        public bool Equals(SectorIndex other) { return m_index == other.m_index; }
        public override bool Equals(object obj) { return obj is SectorIndex o && Equals(o); }
        public override int GetHashCode() { return m_index; }
    }

    public static Vector2s GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize);
        int y = Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize);
        return new Vector2s(x, y);
    }

    public static Vector3 GetZonePos(Vector2s id)
    {
        return new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);
    }

    public static SectorIndex SectorToIndex(int x, int y)
    {
        return new SectorIndex((x & 0xFFFF) << 16 | (y & 0xFFFF));
    }

    public static SectorIndex SectorToIndex(Vector2s sector)
    {
        return SectorToIndex(sector.x, sector.y);
    }
}

public class WorldGenerator
{
}

public class Heightmap : MonoBehaviour
{
}

public class TerrainComp : MonoBehaviour
{
}

public class TerrainOp : MonoBehaviour
{
}

public class TerrainModifier : MonoBehaviour
{
}

public class Location : MonoBehaviour
{
}

public class RandEventSystem : MonoBehaviour
{
}

public class RandomEvent
{
}

public class Localization
{
    private static Localization m_instance;

    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage("English");
            }
            return m_instance;
        }
    }

    public string GetSelectedLanguage() { return m_language; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        return true;
    }

    public void AddWord(string key, string value) { m_translations[key] = value; }

    /// <summary>Replaces each $token by its translation (tokens without one stay as written).</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '$')
            {
                int end = i + 1;
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
                string key = text.Substring(i + 1, end - i - 1);
                if (key.Length > 0 && m_translations.TryGetValue(key, out string word)) sb.Append(word);
                else sb.Append(text, i, end - i);
                i = end;
            }
            else sb.Append(text[i++]);
        }
        return sb.ToString();
    }
}

namespace SoftReferenceableAssets
{
}

namespace Splatform
{
}
