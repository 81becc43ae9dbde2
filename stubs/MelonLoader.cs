// Stand-in for the mod loader (MelonLoader): the mod base class and the attributes that name a mod, a console
// logger, preferences held in memory, and the loader's start of a mod, hooked to the engine's frame loop.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader;

public abstract class MelonMod
{
    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
{
    public Type SystemType => type;
    public string Name => name;
    public string Version => version;
    public string Author => author;
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class MelonGameAttribute(string developer = null, string name = null) : Attribute;

public static class MelonLogger
{
    public static void Msg(string s) => Console.WriteLine($"[{Time.time,7:0.00}] {s}");
    public static void Warning(string s) => Msg("WARNING " + s);
    public static void Error(string s) => Msg("ERROR " + s);
}

public static class MelonPreferences
{
    private static readonly Dictionary<string, MelonPreferences_Category> All = new();
    public static MelonPreferences_Category CreateCategory(string id) =>
        All.TryGetValue(id, out var c) ? c : All[id] = new MelonPreferences_Category();
}

public sealed class MelonPreferences_Category
{
    private readonly Dictionary<string, object> _entries = new();
    // An entry made again keeps the value it holds, as a saved preference would.
    public MelonPreferences_Entry<T> CreateEntry<T>(string id, T defaultValue) =>
        _entries.TryGetValue(id, out var e) ? (MelonPreferences_Entry<T>)e : (MelonPreferences_Entry<T>)(_entries[id] = new MelonPreferences_Entry<T> { Value = defaultValue });
}

public sealed class MelonPreferences_Entry<T> { public T Value; }

// The loader: finds the mod an assembly names, creates it and calls it from the frame loop.
public static class Loader
{
    public static MelonMod Start(Assembly assembly)
    {
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException("no MelonInfo");
        if (assembly.GetCustomAttribute<MelonGameAttribute>() == null) throw new InvalidOperationException("no MelonGame");
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        MelonLogger.Msg($"Loading {info.Name} v{info.Version} by {info.Author}");
        mod.OnInitializeMelon();
        Engine.FixedUpdating += mod.OnFixedUpdate;
        Engine.Updating += mod.OnUpdate;
        Engine.LateUpdating += mod.OnLateUpdate;
        SceneManager.sceneUnloaded += s => mod.OnSceneWasUnloaded(-1, "scene");
        return mod;
    }
}
