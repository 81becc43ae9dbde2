// Blank placeholder crates: spawns, as the game spawns crates, a blank stand-in of each prefab the mod looks up
// (the older launcher, the MK4 launcher truck, the radar truck, the player's rig, a drone, the ground). Only the
// named objects, components, animator layers and states, clip lengths and rest poses that the mod reads; no art.
using BoneLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppUltEvents;
using LobbyHost;
using UnityEngine;

namespace Placeholders;

public static class Crates
{
    public const float CapRest = -0.08f, CapPushed = -0.05f;   // a deck button's cap z, at rest and pushed in

    public static GameObject Ground()
    {
        var g = new GameObject("Ground");
        var box = g.AddComponent<BoxCollider>();
        box.center = new Vector3(0, -0.5f, 0); box.size = new Vector3(20000, 1, 20000);
        return g;
    }

    public static GameObject Drone(Vector3 at) => Spawn("SkyGuard_Drone", at, 0f);

    // The older launcher, or the MK4 launcher truck (the console sits on its crane).
    public static GameObject Launcher(Vector3 at, bool mk4, float yaw = 0f)
    {
        var root = Spawn(mk4 ? "SkyGuard_SAMLauncherMK4" : "SkyGuard_SAMLauncher", at, yaw);
        var a = root.AddComponent<Animator>();
        States(a, 0, ("Stowed", 1f));
        States(a, Layer(a, "Rack"), ("Ready4", 1f), ("Ready3", 1f), ("Ready2", 1f), ("Ready1", 1f), ("Ready0", 1f), ("Reloading", 8f));
        var console = Node(root, "Console", 0, 1.2f, -5);
        States(console.gameObject.AddComponent<Animator>(), 0, ("Off", 1f), ("Booting", 3f), ("On", 1f));
        Node(root, "Console/Logic/Powered/Armed").gameObject.SetActive(false);
        foreach (var n in new[] { "Stick_L", "Stick_R", "Knob_RANGE", "AimGate", "AimMode", "MastMode", "ModOverlay_Radar", "ModOverlay_Map", "ModOverlay_Status", "ModOverlay_Log", "ModOverlay_Main" })
            Node(console, n);
        foreach (var n in new[] { "Radar", "Map", "Status", "Log", "Main" }) Quad(console.Find("ModOverlay_" + n));
        Node(console, "MastMode").gameObject.SetActive(false);
        Button(console, "Btn_CLEAR");
        var video = Button(console, "Btn_VIDEO");
        Node(video, "Sel").gameObject.SetActive(false);
        video.gameObject.SetActive(false);
        var box = Node(root, "Turret/Patriot_Box", 0, 1.5f, 2);
        Node(root, "ManualMarkers/Marker");
        Node(root, "SweepNode");
        Node(root, "TgtManual");
        Cam(Node(root, "CamMast", 0, 6, 0), true);
        Cam(Node(root, "CamLauncher", 0, 4, -8), false);
        Cam(Node(root, "Cams/DroneGhost/Cam"), true);
        Cam(Node(root, "Cams/DroneGhost/Pip"), true);
        Node(root, "Cams/TgtFixed"); Node(root, "Cams/Overhead", 0, 300, 0);
        for (int i = 1; i <= 4; i++)
        {
            var rig = Node(box, "Rig" + i, i - 2.5f, 0, 0);
            States(rig.gameObject.AddComponent<Animator>(), 0, ("Idle", 1f), ("Launch", 12f), ("Aborted", 1f));
            var missile = Node(rig, "Missile");
            Cam(Node(missile, "CamNose"), false); Cam(Node(missile, "CamChase"), false);
            missile.gameObject.SetActive(false);
            Node(rig, "Trail"); Node(rig, "Point/Mod");
        }
        if (!mk4) return root;

        States(a, Layer(a, "Crane"), ("Stowed", 1f), ("Deploying", 4f), ("Deployed", 1f), ("Stowing", 4f));
        foreach (var n in new[] { "RADAR", "MANUAL", "FOLLOW", "PARK" }) Button(console, "Btn4_" + n);
        Quad(Node(console, "ModOverlay_Truck"));
        Event(root, "Send_CrDeploy", () => a.Play("Deploying", 2));
        Event(root, "Send_CrStow", () => a.Play("Stowing", 2));
        Truck(root, 7.82f, -6.18f, 1.3f, 9.4f, "Feed_Launcher", "Feed_Crane");
        for (int i = 0; i < 8; i++)
            Node(root, $"Vehicle/Wheels/{(i < 4 ? "WheelS_" : "Wheel_")}{i}", i % 2 == 0 ? -1.3f : 1.3f, 0.75f, i < 4 ? 7.82f - (i / 2) * 1.6f : -6.18f + (i / 2 - 2) * 1.6f);
        return root;
    }

    public static GameObject RadarTruck(Vector3 at, float yaw = 0f)
    {
        var root = Spawn("SkyGuard_RadarTruck", at, yaw);
        var model = Node(root, "Model");
        var a = model.gameObject.AddComponent<Animator>();
        States(a, 0, ("Stowed", 1f), ("Raising", 6f), ("Up", 1f), ("Lowering", 6f));
        for (int i = 1; i <= 4; i++)
            foreach (var side in new[] { "lf", "rt" })
                Node(model, $"{side}_wheel_{i}_jnt", side == "lf" ? -1.19f : 1.19f, 0.74f, i <= 2 ? 3.94f - (i - 1) * 1.5f : -3.4f + (i - 3) * 1.5f);
        Truck(root, 3.94f, -3.4f, 1.5f, 7.45f, "Feed_Radar", null);
        return root;
    }

    // The player's rig: hands with index fingertips, controllers, a head and the spectator camera.
    public static GameObject Rig(Vector3 feet, float yaw = 0f)
    {
        var root = Spawn("PlayerRig", feet, yaw);
        var rm = root.AddComponent<RigManager>();
        var phys = Node(root, "PhysicsRig");
        rm.physicsRig = phys.gameObject.AddComponent<PhysicsRig>();
        var pelvis = Node(phys, "Pelvis", 0, 1, 0);
        pelvis.gameObject.AddComponent<Rigidbody>().interpolation = RigidbodyInterpolation.Interpolate;
        pelvis.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.4f, 1.6f, 0.3f);
        var av = Node(root, "Avatar").gameObject.AddComponent<Avatar>();
        av.animator = av.gameObject.AddComponent<Animator>();
        rm.avatar = av;
        Player.RigManager = rm;
        Player.Head = Node(root, "Head", 0, 1.7f, 0);
        Player.LeftHand = Node(root, "Hand_L", -0.3f, 1.2f, 0.3f).gameObject.AddComponent<Hand>();
        Player.RightHand = Node(root, "Hand_R", 0.3f, 1.2f, 0.3f).gameObject.AddComponent<Hand>();
        av.animator.Bones[HumanBodyBones.LeftIndexDistal] = Node(Player.LeftHand.transform, "Tip", 0, 0, 0.1f);
        av.animator.Bones[HumanBodyBones.RightIndexDistal] = Node(Player.RightHand.transform, "Tip", 0, 0, 0.1f);
        Player.LeftController = Node(root, "Controller_L").gameObject.AddComponent<BaseController>();
        Player.RightController = Node(root, "Controller_R").gameObject.AddComponent<BaseController>();
        var spec = Node(root, "Spectator Camera", 0, 1.7f, 0).gameObject;
        spec.AddComponent<Camera>();
        spec.AddComponent<RigScreenOptions>();
        spec.AddComponent<SmoothFollower>();
        spec.AddComponent<CameraController>();
        return root;
    }

    // Cab, lights, doors, feeds and body shared by both trucks; lengths along the truck's z.
    private static void Truck(GameObject root, float front, float rear, float halfWidth, float cabZ, string feedA, string feedB)
    {
        var body = root.AddComponent<BoxCollider>();
        body.center = new Vector3(0, 2, (front + rear) / 2); body.size = new Vector3(halfWidth * 2, 2.6f, front - rear + 3);
        var lights = Node(root, "TruckLights");
        foreach (var n in new[] { "Gate_Head", "Gate_High", "Gate_Tail", "Gate_Brake", "Gate_Reverse", "Gate_Cab", "Blink/Gate_TurnL", "Blink/Gate_TurnR", "Blink/Gate_Hazard", "Blink/Gate_Beacon" })
            Node(lights, n).gameObject.SetActive(false);
        var cab = Node(root, "Cab", 0, 1.6f, cabZ);
        Node(cab, "SeatMark", -0.5f, 0, 0);
        Node(cab, "ExitMark", -halfWidth - 1.2f, -1.5f, 0);
        Node(cab, "SteerWheel", -0.5f, 0.45f, 0.55f);
        Node(cab, "SteerColumn", -0.5f, 0.45f, 0.55f).localScale = new Vector3(0.19f, 1, 1);
        foreach (var n in new[] { "EngineSnd", "HornSnd" })
        {
            var s = Node(cab, n); s.gameObject.AddComponent<AudioSource>(); s.gameObject.SetActive(false);
        }
        Quad(Node(cab, "VideoScreen/ModOverlay_Video", 0.1f, 0.5f, 0.8f));
        var tablet = Node(cab, "Tablet/ModOverlay_Tablet", 0.1f, 0.2f, 0.6f);
        tablet.localScale = new Vector3(0.3f, 0.17f, 1f);
        Quad(tablet);
        Node(cab, "Tablet/TabletClick");
        Node(root, "DoorHandleL", -halfWidth - 0.1f, 1.6f, cabZ);
        Node(root, "DoorHandleR", halfWidth + 0.1f, 1.6f, cabZ);
        var feeds = Node(root, "CamFeeds", 0, 3, 0);
        Cam(Node(feeds, "VideoCam"), true);
        foreach (var n in new[] { "Feed_Front", "Feed_Rear", "Feed_Left", "Feed_Right", "Feed_Top", "Feed_Target", feedA, feedB })
            if (n != null) Node(feeds, n);
    }

    private static GameObject Spawn(string name, Vector3 at, float yaw)
    {
        var g = new GameObject(name);
        g.transform.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0));
        Lobby.Register(g.transform);
        return g;
    }

    // Finds or makes each part of a path under a parent, the last part at the given local position.
    private static Transform Node(Transform parent, string path, float x = 0, float y = 0, float z = 0)
    {
        foreach (var part in path.Split('/'))
        {
            var t = parent.Find(part);
            if (t == null) { t = new GameObject(part).transform; t.SetParent(parent, false); }
            parent = t;
        }
        parent.localPosition = new Vector3(x, y, z);
        return parent;
    }
    private static Transform Node(GameObject parent, string path, float x = 0, float y = 0, float z = 0) => Node(parent.transform, path, x, y, z);

    private static Transform Button(Transform parent, string name)
    {
        var b = Node(parent, name);
        Node(b, "Cap", 0, 0, CapRest);
        return b;
    }

    private static void Quad(Transform t) => t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(null);

    private static void Cam(Transform t, bool toTexture)
    {
        var c = t.gameObject.AddComponent<Camera>();
        if (toTexture) c.targetTexture = new RenderTexture(64, 64, 16);
    }

    private static void Event(GameObject root, string name, System.Action run) =>
        Node(root, name).gameObject.AddComponent<UltEventHolder>().Event = run;

    /// <summary>
    /// Unity's animator layers come from its controller asset and cannot be added at runtime; here
    /// they are appended to a list, and the returned index is what States and Play use.
    /// </summary>
    private static int Layer(Animator a, string name) { a.Layers.Add(name); return a.Layers.Count - 1; }

    // Registers a layer's states with their clip lengths and plays the first, as the controller's entry would.
    private static void States(Animator a, int layer, params (string name, float len)[] states)
    {
        foreach (var (n, len) in states) a.AddState(layer, n, len);
        a.Play(states[0].name, layer);
    }
}
