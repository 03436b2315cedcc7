/*
 * Validates and repairs match settings, fleet lists and player names. Sanitize returns a copy with
 * each numeric setting clamped between the first and last of its option list. SanitizeFleet and
 * RandomFleet both read MaxFleet and Budget from the settings and look ships up in Ships.All and
 * Ships.Ids.
 */
using System.Text.RegularExpressions;
using Lanretia.Core.Sim;

namespace Lanretia.Core;

public static class Rules
{
    public const int MaxPlayers = 4;
    public static readonly string[] TeamNames = { "Blue", "Red" };
    public static readonly int[] BudgetOptions = { 11, 30, 50, 75, 100, 150, 200 };
    public static readonly int[] MaxFleetOptions = { 1, 2, 3, 4, 5, 6, 8, 10 };
    public static readonly int[] AsteroidOptions = { 0, 2, 5, 8, 12 };
    public static readonly (double V, string L)[] ArenaOptions = { (1, "Classic"), (1.25, "Large"), (1.5, "Huge"), (2, "Vast") };

    public static MatchSettings Sanitize(MatchSettings input)
    {
        var s = input.Clone();
        s.Budget = Math.Clamp(s.Budget, BudgetOptions[0], BudgetOptions[^1]);
        s.MaxFleet = Math.Clamp(s.MaxFleet, MaxFleetOptions[0], MaxFleetOptions[^1]);
        s.Asteroids = Math.Clamp(s.Asteroids, AsteroidOptions[0], AsteroidOptions[^1]);
        // Arena snaps to quarter steps before clamping: 1.3 becomes Round(5.2)/4 = 1.25, and 2.6
        // rounds to 2.5 and then clamps to 2.
        s.Arena = Math.Clamp(Math.Round(s.Arena * 4) / 4, 1, 2);
        if (s.Mode != "ffa" && s.Mode != "teams") s.Mode = "ffa";
        return s;
    }

    public static string[] SanitizeFleet(IEnumerable<string> fleet, MatchSettings settings)
    {
        var list = new List<string>();
        if (fleet is null) return list.ToArray();
        int spent = 0;
        foreach (var id in fleet)
        {
            // Null and unknown ids are dropped. A ship over budget is skipped rather than ending
            // the scan, so a cheaper later entry can still fit: budget 30 with [kestrel 13,
            // bulwark 25, wisp 11] keeps kestrel, skips bulwark (38 > 30), then keeps wisp (24).
            if (id is null || !Ships.All.TryGetValue(id, out var def)) continue;
            // Once MaxFleet ships are kept, the rest of the input is ignored, even if it is
            // affordable.
            if (list.Count >= settings.MaxFleet) break;
            if (spent + def.Cost > settings.Budget) continue;
            spent += def.Cost; list.Add(id);
        }
        return list.ToArray();
    }

    public static string[] RandomFleet(MatchSettings settings, Random? rng = null)
    {
        rng ??= Random.Shared;
        var list = new List<string>();
        int spent = 0;
        // Picks uniformly from Ships.Ids, with repeats allowed. A pick over budget just uses up
        // one of the 60 tries, so a tight budget can end with fewer ships than MaxFleet.
        for (int tries = 0; list.Count < settings.MaxFleet && tries < 60; tries++)
        {
            var id = Ships.Ids[rng.Next(Ships.Ids.Count)];
            int cost = Ships.All[id].Cost;
            if (spent + cost > settings.Budget) continue;
            list.Add(id); spent += cost;
        }
        // Wisp costs 11, the smallest BudgetOptions value, so a sanitized budget always affords
        // this fallback.
        if (list.Count == 0) list.Add("wisp");
        return list.ToArray();
    }

    public static string CleanName(string? name, string fallback = "Pilot")
    {
        if (string.IsNullOrWhiteSpace(name)) return fallback;
        // Keeps letters, digits, space, underscore, hyphen, dot, !, ? and apostrophe. A name made
        // only of other symbols trims to empty and gets the fallback.
        var n = Regex.Replace(name, @"[^\p{L}\p{N} _\-.!?']", "").Trim();
        // The cut to 16 characters happens after trimming.
        if (n.Length > 16) n = n[..16];
        return n.Length > 0 ? n : fallback;
    }
}
