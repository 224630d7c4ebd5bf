namespace IxdeZa.Core.Content;

using System;
using System.Collections.Generic;

/// <summary>A figure's part in a day: from this hour, head here and do this.</summary>
public sealed class WorldFigureDuty
{
    public WorldFigureDuty(float fromHour, float x, float z, WorldFigureTask task,
        float facingDegrees = 0.0f, string[]? lines = null)
    {
        // Hours run over [0, 24). Midnight is 0, and 24.0 itself is rejected.
        if (float.IsNaN(fromHour) || fromHour < 0.0f || fromHour >= 24.0f)
            throw new ArgumentOutOfRangeException(nameof(fromHour));
        FromHour = fromHour;
        X = x;
        Z = z;
        Task = task;
        FacingDegrees = facingDegrees;
        // A missing lines array becomes empty, so Lines is never null.
        Lines = lines ?? Array.Empty<string>();
    }

    /// <summary>The hour this part of the day begins, measured from midnight.</summary>
    public float FromHour { get; }
    public float X { get; }
    public float Z { get; }
    public WorldFigureTask Task { get; }
    public float FacingDegrees { get; }
    /// <summary>What this figure says if spoken to during this part of the day.</summary>
    public string[] Lines { get; }

    /// <summary>
    /// Which of a day's parts stands at an hour: the latest part already begun, and the
    /// day's last one before the first has begun. The hour wraps past midnight.
    /// </summary>
    public static int IndexAt(IReadOnlyList<WorldFigureDuty> day, float hour)
    {
        // -1 means there are no parts at all. A non-empty day always yields a valid index.
        if (day is null || day.Count == 0) return -1;
        // Wraps any hour into [0, 24): -1 becomes 23 and 25 becomes 1.
        hour = ((hour % 24.0f) + 24.0f) % 24.0f;
        var current = -1;
        var earliest = 0;
        for (var i = 0; i < day.Count; i++)
        {
            // earliest ends at the part with the greatest FromHour, which runs on past midnight.
            // The list need not be sorted.
            if (day[i].FromHour > day[earliest].FromHour) earliest = i;
            if (day[i].FromHour > hour) continue;
            // With ">=", a later-listed part wins over an earlier one that has the same FromHour.
            if (current < 0 || day[i].FromHour >= day[current].FromHour) current = i;
        }
        // Example: parts from 6, 12 and 20. Hour 13 gives the part from 12. Hour 3 comes before
        // any part has begun, so it gives the part from 20.
        return current < 0 ? earliest : current;
    }
}

/// <summary>
/// A standing figure: who they are, what they do, and where.
/// </summary>
public sealed class WorldFigurePlacement
{
    public WorldFigurePlacement(
        ContentKey character,
        WorldFigureConduct conduct,
        (float x, float z)[] route,
        float facingDegrees = 0.0f,
        ContentKey speaker = default,
        string? name = null,
        string[]? greetings = null,
        float speed = 1.2f,
        float pause = 3.0f,
        IReadOnlyList<WorldFigureDuty>? day = null,
        CharacterLoadout? loadout = null,
        CharacterDna dna = default)
    {
        if (!character.IsValid)
            throw new ArgumentException("A figure needs the key of its character.", nameof(character));
        // Every conduct needs at least one point, and a walk needs two.
        if (route is null || route.Length == 0)
            throw new ArgumentException("A placement needs at least one point.", nameof(route));
        if (conduct == WorldFigureConduct.Walk && route.Length < 2)
            throw new ArgumentException("A walk needs two points.", nameof(route));
        Character = character;
        Conduct = conduct;
        // The caller's array is kept, not copied, so later changes to it show through Route.
        Route = route;
        FacingDegrees = facingDegrees;
        Speaker = speaker;
        Name = name;
        Greetings = greetings ?? Array.Empty<string>();
        Speed = speed;
        Pause = pause;
        Day = day ?? Array.Empty<WorldFigureDuty>();
        Loadout = loadout ?? CharacterLoadout.Empty;
        Dna = dna;
    }

    /// <summary>These appearance numbers instead.</summary>
    public WorldFigurePlacement WithDna(CharacterDna dna)
        => new WorldFigurePlacement(Character, Conduct, Route, FacingDegrees, Speaker, Name,
            Greetings, Speed, Pause, Day, Loadout, dna);

    /// <summary>This gear instead.</summary>
    public WorldFigurePlacement WithLoadout(CharacterLoadout loadout)
        => new WorldFigurePlacement(Character, Conduct, Route, FacingDegrees, Speaker, Name,
            Greetings, Speed, Pause, Day, loadout, Dna);

    /// <summary>This heading instead.</summary>
    public WorldFigurePlacement WithFacing(float facingDegrees)
        => new WorldFigurePlacement(Character, Conduct, Route, facingDegrees, Speaker, Name,
            Greetings, Speed, Pause, Day, Loadout, Dna);

    /// <summary>A walking figure whose route runs through the places of their day, in order.</summary>
    public static WorldFigurePlacement WithDay(
        ContentKey character,
        IReadOnlyList<WorldFigureDuty> day,
        string? name = null,
        string[]? greetings = null,
        float speed = 1.1f,
        ContentKey speaker = default)
    {
        // At least two parts, because the route built from them drives a walk, and a walk needs
        // two points.
        if (day is null || day.Count < 2)
            throw new ArgumentException("A day needs at least two parts.", nameof(day));
        var route = new (float x, float z)[day.Count];
        // The route visits the day's places in list order, not sorted by hour.
        for (var i = 0; i < day.Count; i++) route[i] = (day[i].X, day[i].Z);
        return new WorldFigurePlacement(character, WorldFigureConduct.Walk, route,
            speaker: speaker, name: name, greetings: greetings, speed: speed, day: day);
    }

    public ContentKey Character { get; }
    public WorldFigureConduct Conduct { get; }
    public (float x, float z)[] Route { get; }
    public float FacingDegrees { get; }
    public ContentKey Speaker { get; }
    /// <summary>The figure's own name; null when none is given.</summary>
    public string? Name { get; }
    public string[] Greetings { get; }
    public float Speed { get; }
    public float Pause { get; }
    /// <summary>
    /// Their parts of the day; empty for a figure without a routine.
    /// </summary>
    public IReadOnlyList<WorldFigureDuty> Day { get; }
    /// <summary>Their gear; empty unless one is given.</summary>
    public CharacterLoadout Loadout { get; }
    /// <summary>The numbers their look is taken from.</summary>
    public CharacterDna Dna { get; }
}
