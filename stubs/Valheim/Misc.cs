// Stand-in for the game: its version, the local platform user, floating damage numbers and smoke puffs.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The game's own version.</summary>
public struct GameVersion
{
    public int m_major;
    public int m_minor;
    public int m_patch;

    public GameVersion(int major, int minor, int patch) { m_major = major; m_minor = minor; m_patch = patch; }

    public override string ToString() { return m_major + "." + m_minor + "." + m_patch; }
}

public static class Version
{
    public static GameVersion CurrentVersion { get; } = new GameVersion(1, 0, 32);
}

/// <summary>The platform account of whoever runs this game.</summary>
public class UserInfo
{
    public Splatform.PlatformUserID UserId;

    public static UserInfo GetLocalUser()
    {
        return new UserInfo { UserId = new Splatform.PlatformUserID(System.Environment.UserName) };
    }
}

/// <summary>Damage numbers floating over characters; nothing is drawn, the last ones are kept.</summary>
public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public static DamageText instance;
    public readonly List<string> m_shown = new List<string>();

    private void Awake() { instance = this; }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        m_shown.Add(type + " " + dmg);
    }
}

/// <summary>A smoke puff rising from a fire; every live one is listed, newest last.</summary>
public class Smoke : MonoBehaviour
{
    public static List<Smoke> Instances { get; } = new List<Smoke>();

    private void Awake() { Instances.Add(this); }

    private void OnDestroy() { Instances.Remove(this); }
}
