using System;
using System.Linq;
using BoneLib;
using BoneLib.Notifications;
using LobbyHost;
using MelonLoader;
using Placeholders;
using SkyGuard;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkyGuard.Tests;

// Each test starts from an empty scene with the ground, spawns its crates and starts the mod as the loader does.
public abstract class ModTest : IDisposable
{
    protected ModTest() { Engine.Reset(); Lobby.Reset(); Notifier.Shown.Clear(); Trucks.Said = ""; Trucks.SaidUntil = 0f; Crates.Ground(); }
    public void Dispose() => Engine.Reset();

    protected static void Start(bool smooth = true)
    {
        Loader.Start(typeof(SkyGuardMod).Assembly);
        SkyGuardMod.PrefSmooth.Value = smooth;
        Engine.Frame();
    }

    protected static Transform Find(GameObject root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    // Stands the player on the ground before a point, looking at it.
    protected static void StandBefore(Transform t, float back = 2f)
    {
        var feet = t.position - t.forward * back; feet.y = 0f;
        Player.RigManager.transform.SetPositionAndRotation(feet, Quaternion.LookRotation(new Vector3(t.forward.x, 0, t.forward.z)));
    }

    protected static void Power(GameObject root, bool on = true)
    {
        root.GetComponent<Animator>().SetBool("Power", on);
        root.transform.Find("Console").GetComponent<Animator>().Play(on ? "On" : "Off", 0);
    }

    protected static void Push(GameObject root, string button)
    {
        var cap = Find(root, button).Find("Cap");
        cap.localPosition = new Vector3(0, 0, Crates.CapPushed); Engine.Frame();
        cap.localPosition = new Vector3(0, 0, Crates.CapRest); Engine.Run(1.1f);
    }

    protected static Texture2D Screen(GameObject root, string name) => (Texture2D)Find(root, name).GetComponent<Renderer>().sharedMaterial.mainTexture;

    protected static Color32 Pixel(Texture2D t, int x, int y) => t.GetPixels32()[y * t.width + x];

    // Whether the screen shows the text in that colour at x, on any row: drawn again on a scratch canvas, and
    // within the text's box a pixel must have the colour exactly where the text puts one.
    protected static bool Shows(Texture2D screen, string text, int x, Color32 col, int scale = 1) => Count(screen, text, x, col, scale) > 0;

    protected static int Count(Texture2D screen, string text, int x, Color32 col, int scale = 1)
    {
        var quad = new GameObject("scratch").AddComponent<MeshRenderer>();
        quad.sharedMaterial = new Material(null);
        var c = new Canvas(quad.transform, screen.width, screen.height, false);
        var have = screen.GetPixels32();
        bool Is(Color32 p) => p.r == col.r && p.g == col.g && p.b == col.b && p.a == col.a;
        try
        {
            int n = 0;
            for (int y = screen.height - 1; y >= 7 * scale - 1; y--)
            {
                c.Clear(); c.Text(text, x, y, col, scale); c.Show();
                var mask = ((Texture2D)quad.sharedMaterial.mainTexture).GetPixels32();
                bool same = true;
                for (int j = y - 7 * scale + 1; j <= y && same; j++)
                    for (int i = x; i < Math.Min(x + 6 * scale * text.Length, screen.width) && same; i++)
                        same = Is(mask[j * screen.width + i]) == Is(have[j * screen.width + i]);
                if (same) n++;
            }
            return n;
        }
        finally { UnityEngine.Object.Destroy(quad.gameObject); }
    }
}
