using System.Collections.Generic;
using UnityEngine;

namespace SkyGuard;

// What the consoles show and clear, taken from spawned roots by name:
// SkyGuard_Drone… 'D', SkyGuard_Bandit… 'B', SkyGuard_Neutral… 'N', SkyGuard_Warhead… a warhead.
internal static class World
{
    public sealed class Thing { public Transform T; public char Kind; }

    public static readonly List<Thing> Things = new();
    public static readonly List<GameObject> Warheads = new();

    public static void Take(GameObject go)
    {
        var n = go.name;
        if (n.StartsWith("SkyGuard_Warhead")) { Warheads.Add(go); return; }
        char kind = n.StartsWith("SkyGuard_Drone") ? 'D' : n.StartsWith("SkyGuard_Bandit") ? 'B' : n.StartsWith("SkyGuard_Neutral") ? 'N' : '\0';
        if (kind != '\0') Things.Add(new Thing { T = go.transform, Kind = kind });
    }

    // Destroyed objects drop out before anyone reads them.
    public static void Prune() { Things.RemoveAll(t => t.T == null); Warheads.RemoveAll(w => w == null); }

    public static void Clear() { Things.Clear(); Warheads.Clear(); }

    public static Thing NearestDrone(Vector3 pos, float range)
    {
        Thing best = null;
        foreach (var t in Things)
        {
            if (t.Kind != 'D') continue;
            float d = Vector3.Distance(t.T.position, pos);
            if (d <= range) { best = t; range = d; }
        }
        return best;
    }
}
