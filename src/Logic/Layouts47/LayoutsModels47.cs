using System;

namespace ZaltaVel.Logic.Layouts47;

/// <summary>
/// Raw fields keep the arguments as typed. The sanitized fields are null when an argument is
/// invalid.
/// </summary>
public sealed class LayoutArgs47
{
    public string Name;

    public string RawName;

    public string Blueprint;

    public string RawBlueprint;

    public string Kind;

    public string RawKind;

    public float Radius;
}

public sealed class StandIn47
{
    public StandInKind47 Kind;

    public string Type = "";

    public float Lift;

    public string Data = "";

    public int Floor = -1;
}
