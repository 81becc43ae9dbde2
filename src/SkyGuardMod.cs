/*
 * Loader entry point that finds launcher, truck and other roots in the active scene and keeps
 * driving them. Every update first rescans: drivers whose objects are gone are disposed and
 * forgotten, and new active roots are sorted by name prefix. It then marks the MK4 console nearest
 * the player's head as the live one before updating consoles and trucks. Fixed and late updates
 * pass straight through, and unloading a scene disposes and clears all of this state.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

[assembly: MelonInfo(typeof(SkyGuard.SkyGuardMod), "SkyGuard", "1.0.0", "SkyGuard")]
[assembly: MelonGame]

namespace SkyGuard;

// The mod's start: joins spawned launchers, trucks and targets, and runs them from the loader's frame calls.
public sealed class SkyGuardMod : MelonMod
{
    public static MelonPreferences_Entry<bool> PrefSmooth;
    private static MelonPreferences_Entry<TruckSmoothing> _smoothing;
    internal static TruckSmoothing Smoothing => _smoothing.Value;

    private readonly List<ConsoleDriver> _consoles = new();
    // Roots already looked at, by instance id, so each is joined once.
    private readonly HashSet<int> _seen = new();

    public override void OnInitializeMelon()
    {
        var prefs = MelonPreferences.CreateCategory("SkyGuard");
        PrefSmooth = prefs.CreateEntry("SmoothControls", true);
        _smoothing = prefs.CreateEntry("TruckSmoothing", TruckSmoothing.MatchRig);
        TruckNet.Hook();
    }

    public override void OnUpdate()
    {
        Scan();
        // With no head yet, or no MK4 console, LiveMk4 is null for this frame.
        ConsoleDriver live = null; float best = float.MaxValue;
        var head = BoneLib.Player.Head;
        if (head != null)
            foreach (var c in _consoles)
                if (c.IsMk4 && Vector3.Distance(head.position, c.ConsolePos) is var d && d < best) { best = d; live = c; }
        ConsoleDriver.LiveMk4 = live;
        foreach (var c in _consoles) c.Update();
        foreach (var t in Trucks.All) t.Update();
    }

    public override void OnFixedUpdate() { foreach (var t in Trucks.All) t.FixedUpdate(); }

    public override void OnLateUpdate()
    {
        foreach (var c in _consoles) c.LateUpdate();
        foreach (var t in Trucks.All) t.LateUpdate();
    }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        foreach (var c in _consoles) c.Dispose();
        foreach (var t in Trucks.All) t.Dispose();
        _consoles.Clear(); Trucks.All.Clear(); _seen.Clear(); World.Clear();
        Trucks.Mine = null; ConsoleDriver.LiveMk4 = null;
    }

    private void Scan()
    {
        // What is gone is dropped, and may be joined again if it comes back.
        _consoles.RemoveAll(c => c.Gone && Drop(c.Root, c.Dispose));
        Trucks.All.RemoveAll(t => t.Gone && Drop(t.Root, t.Dispose));
        World.Prune();
        foreach (var go in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            // Inactive roots are not marked, so they are tried each frame until they turn active;
            // a root whose constructor throws stays marked and is not tried again.
            if (!go.activeInHierarchy || !_seen.Add(go.GetInstanceID())) continue;
            var n = go.name;
            try
            {
                if (n.StartsWith("SkyGuard_SAMLauncher")) _consoles.Add(new ConsoleDriver(go.transform));
                // An MK4's name also starts with the older launcher's prefix, so an MK4 gets both
                // a console driver and a truck.
                if (n.StartsWith("SkyGuard_SAMLauncherMK4")) Trucks.All.Add(new Truck(go.transform, false));
                else if (n.StartsWith("SkyGuard_RadarTruck")) Trucks.All.Add(new Truck(go.transform, true));
                else World.Take(go);
            }
            catch (Exception e) { MelonLogger.Error($"[SkyGuard] {n} could not be joined: {e}"); }
        }
    }

    /// <summary>
    /// Always true, so RemoveAll drops the entry once it is disposed and its id is freed for
    /// rejoining.
    /// </summary>
    private bool Drop(Transform root, Action dispose)
    {
        dispose();
        _seen.Remove(root.GetInstanceID());
        return true;
    }
}
