/*
 * Checks the launcher console end to end. Each test builds a scene through Crates, starts the mod
 * and advances time with Engine.Run or Engine.Frame, then reads animator parameters, transforms,
 * Trucks state and single pixels or text rows of the ModOverlay screens. The constructor spawns
 * the shared non-MK4 launcher at the origin and the player rig 7 m down -z, so a test only adds
 * what it needs before Start. Push results are asserted at once, while stick, knob and animator
 * changes need some Engine time before they show. Tests also set static state such as
 * Lobby.InLobby, Lobby.OtherHeads and SkyGuardMod.PrefSmooth.
 */
using System.Linq;
using BoneLib;
using BoneLib.Notifications;
using Il2CppSLZ.Bonelab;
using LobbyHost;
using Placeholders;
using UnityEngine;
using Xunit;

namespace SkyGuard.Tests;

public class ConsoleTests : ModTest
{
    /// <summary>
    /// Screen pixels are compared with these by exact equality, so a change in any colour the mod
    /// draws must be made here too.
    /// </summary>
    private static readonly Color32 White = new(235, 245, 255, 255), Blue = new(90, 190, 255, 255), Amber = new(255, 170, 30, 255),
        Red = new(255, 40, 25, 255), Green = new(60, 255, 100, 255), Grey = new(120, 160, 190, 255);

    /// <summary>
    /// The launcher built with the MK4 flag false. Every test uses it, and it is never listed in
    /// Trucks.All (see the first test).
    /// </summary>
    private readonly GameObject _old;
    /// <summary>
    /// Tests both set and read parameters on it: Near, YawSpeed, Zoom, Range, CamSel and others.
    /// </summary>
    private readonly Animator _a;

    public ConsoleTests()
    {
        _old = Crates.Launcher(Vector3.zero, false);
        _a = _old.GetComponent<Animator>();
        Crates.Rig(new Vector3(0, 0, -7));
    }

    /// <summary>
    /// Start has to run first so that the console exists for StandBefore and Power. The 0.3 s run
    /// lets the powered console settle before any check.
    /// </summary>
    private void Near() { Start(); StandBefore(Find(_old, "Console")); Power(_old); Engine.Run(0.3f); }

    [Fact]
    public void StartJoinsCratesRunsThemAndDropsWhatIsGone()
    {
        // Both crates are spawned before Start so that Start picks them up together with _old.
        var mk4 = Crates.Launcher(new Vector3(100, 0, 0), true);
        var radar = Crates.RadarTruck(new Vector3(200, 0, 0));
        Start();
        Assert.True(Find(_old, "Btn_VIDEO").gameObject.activeSelf);
        // The rig, 7 m from the launcher, already counts as near without StandBefore.
        Assert.True(_a.GetBool("Near"));
        // Only the MK4 and the radar truck are listed, in spawn order. The non-MK4 launcher is not
        // a truck.
        Assert.Equal(new[] { mk4.transform, radar.transform }, Trucks.All.Select(t => t.Root));
        Assert.Equal(new[] { false, true }, Trucks.All.Select(t => t.IsRadar));
        var screen = Screen(mk4, "ModOverlay_Radar");
        // One frame after the MK4 is destroyed, it must be gone from Trucks.All and its radar
        // overlay must go with it.
        Object.Destroy(mk4);
        Engine.Frame();
        Assert.Equal(radar.transform, Assert.Single(Trucks.All).Root);
        Assert.True(screen == null);
    }

    [Fact]
    public void OverlayScreensDrawWhatEachPanelHolds()
    {
        // The drone's blip is checked by one pixel on each screen. Moving the drone or changing a
        // screen's scale moves the pixel to check.
        Crates.Drone(new Vector3(600, 150, 1200));
        Near();
        Engine.Run(1f);
        Assert.Equal(Amber, Pixel(Screen(_old, "ModOverlay_Radar"), 110, 124));
        Assert.Equal(Amber, Pixel(Screen(_old, "ModOverlay_Map"), 113, 130));
        Assert.True(Shows(Screen(_old, "ModOverlay_Log"), "POWER ON", 3, Blue));
        Assert.True(Shows(Screen(_old, "ModOverlay_Status"), "GROUND 0 M", 170, Grey));
        Assert.True(Shows(Screen(_old, "ModOverlay_Main"), "RANGE     0 M", 20, White, 2));

        // The MK4 shows BOOTING until its console is On.
        var mk4 = Crates.Launcher(new Vector3(100, 0, 0), true);
        // A crate spawned after Start is expected to be joined within one frame.
        Engine.Frame();
        StandBefore(Find(mk4, "Console"));
        // Setting only the Power parameter is what gives BOOTING. The Power helper then completes
        // power-on, and the banner gives way to NO RADAR LINK, since no radar truck exists.
        mk4.GetComponent<Animator>().SetBool("Power", true);
        Engine.Run(1f);
        Assert.True(Shows(Screen(mk4, "ModOverlay_Radar"), "BOOTING", 54, Green, 2));
        Power(mk4);
        Engine.Run(1f);
        Assert.False(Shows(Screen(mk4, "ModOverlay_Radar"), "BOOTING", 54, Green, 2));
        Assert.True(Shows(Screen(mk4, "ModOverlay_Radar"), "NO RADAR LINK", 18, Amber, 2));
    }

    [Fact]
    public void OtherPlayersShowOnTheRadarOnlyInALobby()
    {
        // The other head is 1000 m along +z. Being in OtherHeads alone does not draw it: the pixel
        // turns green only once Lobby.InLobby is set.
        var other = new GameObject("OtherHead").transform;
        other.position = new Vector3(0, 1.7f, 1000);
        Lobby.OtherHeads.Add(other);
        Near();
        Engine.Run(0.5f);
        Assert.NotEqual(Green, Pixel(Screen(_old, "ModOverlay_Radar"), 96, 120));
        Lobby.InLobby = true;
        Engine.Run(0.5f);
        Assert.Equal(Green, Pixel(Screen(_old, "ModOverlay_Radar"), 96, 120));
    }

    [Fact]
    public void SticksAndKnobSetSpeedsAndRange()
    {
        Start();
        var marker = Find(_old, "Marker");
        // A yaw of -10.5 degrees on the left stick gives YawSpeed 0.5. A 2 degree tilt on the
        // right stick still gives ElevSpeed 0, so small tilts are ignored.
        Find(_old, "Stick_L").localRotation = Quaternion.Euler(0, -10.5f, 0);
        Find(_old, "Stick_R").localRotation = Quaternion.Euler(2, 0, 0);
        Engine.Run(0.2f);
        Assert.Equal(0.5f, _a.GetFloat("YawSpeed"), 3);
        Assert.Equal(0f, _a.GetFloat("ElevSpeed"));
        // The marker starts 1600 m out along +z. Turning the range knob to -135 degrees about z
        // moves it to 3000 m.
        Assert.Equal(1600f, marker.position.z, 0);
        Find(_old, "Knob_RANGE").localRotation = Quaternion.Euler(0, 0, -135);
        Engine.Run(0.2f);
        Assert.Equal(3000f, marker.position.z, 0);

        // Mast mode takes the sticks as pan and tilt, slowed by the zoom.
        Find(_old, "MastMode").gameObject.SetActive(true);
        // In mast mode at zoom 2, -21 degrees gives PanSpeed 0.54. YawSpeed keeps its last value
        // of 0.5 because the sticks no longer drive it.
        _a.SetInteger("Zoom", 2);
        Find(_old, "Stick_L").localRotation = Quaternion.Euler(0, -21f, 0);
        Engine.Run(0.2f);
        Assert.Equal(0.54f, _a.GetFloat("PanSpeed"), 3);
        Assert.Equal(0.5f, _a.GetFloat("YawSpeed"), 3);

        // With smoothing off, setting Range to 4 puts the marker at 2000 m within 0.2 s.
        // PrefSmooth is static, so the test turns it back on below.
        SkyGuardMod.PrefSmooth.Value = false;
        _a.SetInteger("Range", 4);
        Engine.Run(0.2f);
        Assert.Equal(2000f, marker.position.z, 0);

        // A knob mounted on a sloped panel reads its turn from its own rest pose.
        var sloped = Crates.Launcher(new Vector3(100, 0, 0), false);
        var knob = Find(sloped, "Knob_RANGE");
        // The sloped rest pose alone reads as an unturned knob (1600 m). The rest pose multiplied
        // by the same -135 degree turn reads like the flat knob (3000 m), so the turn is measured
        // in the knob's own tilted frame.
        knob.localRotation = Quaternion.Euler(-60, 0, 0);
        SkyGuardMod.PrefSmooth.Value = true;
        Engine.Run(0.2f);
        Assert.Equal(1600f, Find(sloped, "Marker").position.z, 0);
        knob.localRotation = Quaternion.Euler(-60, 0, 0) * Quaternion.Euler(0, 0, -135);
        Engine.Run(0.2f);
        Assert.Equal(3000f, Find(sloped, "Marker").position.z, 0);
    }

    [Fact]
    public void ManualMarkerSitsOnTheGroundAlongTheAim()
    {
        var hill = new GameObject("Hill").AddComponent<BoxCollider>();
        // The box spans y 0 to 40 around x 1600. With the turret yawed 90 degrees to aim along +x,
        // the 1600 m marker lands on the top face at (1600, 40, 0).
        hill.center = new Vector3(1600, 20, 0); hill.size = new Vector3(100, 40, 100);
        Start();
        Find(_old, "Turret").localRotation = Quaternion.Euler(0, 90, 0);
        Engine.Run(0.2f);
        var p = Find(_old, "Marker").position;
        Assert.Equal(1600f, p.x, 1); Assert.Equal(40f, p.y, 1); Assert.Equal(0f, p.z, 1);
    }

    // Flies a round as its launch clip would, from the rig towards its Point along an arc.
    private void Fly(string rig, Vector3 end, float seconds)
    {
        // Uses the rig's Missile and Point children as the rig's Launch clip would.
        var r = Find(_old, rig);
        var missile = r.Find("Missile");
        r.Find("Point").position = end;
        r.GetComponent<Animator>().Play("Launch", 0);
        var start = missile.position;
        missile.gameObject.SetActive(true);
        // Steps are 1/90 s, one Engine.Frame each, so a given number of seconds gives a fixed
        // number of frames.
        for (float t = 0; t < seconds; t += 1f / 90f)
        {
            // A full flight takes 11.7 s. Vector3.Lerp clamps k, so a longer run stays at the end.
            float k = t / 11.7f;
            // The height offset is 10 m at launch and at k = 1, and peaks at 10 + 300 × 0.25 = 85
            // m at k = 0.5.
            missile.position = Vector3.Lerp(start, end, k) + Vector3.up * (10f + 300f * k * (1 - k));
            Engine.Frame();
        }
    }

    [Fact]
    public void MissilesAreLoggedAndDetonationsRingTheMap()
    {
        Near();
        // After 3 s the round is only at k ≈ 0.26, about 0.33 km out. The log still reads 1.3 KM
        // NE, which is the Point: √(900² + 900²) ≈ 1273 m, toward +x and +z.
        Fly("Rig1", new Vector3(900, 0, 900), 3f);
        Find(_old, "Rig1").Find("Missile").gameObject.SetActive(false);
        Fly("Rig2", new Vector3(0, 0, 900), 0.5f);
        // Playing Aborted before hiding the missile is what turns the entry into ABORTED instead
        // of a detonation.
        Find(_old, "Rig2").GetComponent<Animator>().Play("Aborted", 0);
        Find(_old, "Rig2").Find("Missile").gameObject.SetActive(false);
        Engine.Run(0.6f);
        var log = Screen(_old, "ModOverlay_Log");
        Assert.True(Shows(log, "MISSILE 1 LAUNCHED", 3, Blue));
        Assert.True(Shows(log, "DETONATION 1.3 KM NE", 3, Blue));
        Assert.True(Shows(log, "MISSILE 2 ABORTED", 3, Blue));
        Assert.Equal(Red, Pixel(Screen(_old, "ModOverlay_Map"), 124, 121));
    }

    [Fact]
    public void ManualRoundsAreEasedOntoTheTargetAndJumpOnAHit()
    {
        Start();
        // With Target 3, the round is eased toward the marker at the default 1600 m along +z, not
        // toward the Point at z 500.
        Find(_old, "Rig1").GetComponent<Animator>().SetInteger("Target", 3);
        Fly("Rig1", new Vector3(0, 0, 500), 11.7f);
        Assert.Equal(1600f, Find(_old, "Rig1").Find("Missile").position.z, 0);

        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        // The wall spans z 299 to 301. Rig2's round hits the near face, so Point/Mod sits at z 299
        // and the clip jumps past 0.97 of its length.
        wall.center = new Vector3(0, 200, 300); wall.size = new Vector3(100, 400, 2);
        var anim = Find(_old, "Rig2").GetComponent<Animator>();
        anim.SetInteger("Target", 3);
        Fly("Rig2", new Vector3(0, 0, 500), 6f);
        Assert.True(anim.GetCurrentAnimatorStateInfo(0).normalizedTime > 0.97f);
        Assert.Equal(299f, Find(_old, "Rig2").Find("Point/Mod").position.z, 0);
    }

    [Fact]
    public void ManualDetonationIsLoggedWhereTheRoundWasPutOnATurnedLauncher()
    {
        // A 90 degree yaw turns the launcher's aim from +z to +x. The round is put at the 1600 m
        // marker there, so the log reads 1.6 KM E, not the Point's 500 m.
        _old.transform.rotation = Quaternion.Euler(0, 90, 0);
        Near();
        Find(_old, "Rig1").GetComponent<Animator>().SetInteger("Target", 3);
        Fly("Rig1", new Vector3(500, 0, 0), 11.7f);
        Find(_old, "Rig1").Find("Missile").gameObject.SetActive(false);
        Engine.Run(1f);
        Assert.True(Shows(Screen(_old, "ModOverlay_Log"), "DETONATION 1.6 KM E", 3, Blue));
    }

    [Fact]
    public void EventLogTellsPowerArmingAndReload()
    {
        Near();
        var armed = Find(_old, "Armed").gameObject;
        armed.SetActive(true); Engine.Run(0.2f);
        // Ready3, then Reloading, then Ready4 on layer 1 is the sequence expected to log RELOADED.
        _a.Play("Ready3", 1); Engine.Run(0.2f);
        _a.Play("Reloading", 1); Engine.Run(0.2f);
        _a.Play("Ready4", 1); Engine.Run(0.2f);
        armed.SetActive(false); Engine.Run(0.2f);
        Power(_old, false); Engine.Run(0.2f);
        Power(_old); Engine.Run(0.5f);
        var log = Screen(_old, "ModOverlay_Log");
        foreach (var line in new[] { "ARMED", "RELOADED", "SAFE", "POWER OFF" }) Assert.True(Shows(log, line, 3, Blue), line);
        // POWER ON appears twice: once from Near and once from the second Power call.
        Assert.Equal(2, Count(log, "POWER ON", 3, Blue));
    }

    [Fact]
    public void ClearSwitchesOffEveryWarhead()
    {
        // The suffixed copy is switched off too, while the unrelated Crate stays active.
        var warheads = new[] { new GameObject("SkyGuard_Warhead"), new GameObject("SkyGuard_Warhead (2)") };
        var other = new GameObject("Crate");
        Near();
        Push(_old, "Btn_CLEAR");
        Assert.All(warheads, w => Assert.False(w.activeSelf));
        Assert.True(other.activeSelf);
    }

    [Fact]
    public void VideoOutClonesTheSpectatorCameraAndFollowsTheDeck()
    {
        Near();
        // CamSel 4 is expected to put the clone at the Overhead transform.
        _a.SetInteger("CamSel", 4);
        Push(_old, "Btn_VIDEO");
        var clone = Resources.FindObjectsOfTypeAll<Camera>().Single(c => c.name == "SkyGuard Video Out");
        // The clone must not carry the spectator camera's follow or controller components.
        Assert.Null(clone.GetComponent<SmoothFollower>());
        Assert.Null(clone.GetComponent<CameraController>());
        Assert.Equal(Find(_old, "Overhead").position, clone.transform.position);
        Assert.True(Find(_old, "Sel").gameObject.activeSelf);

        // The second push turns video out off. Both pushes after the Spectator Camera is destroyed
        // must together leave exactly one NO CAMERA entry and leave Sel inactive.
        Push(_old, "Btn_VIDEO");
        Object.Destroy(Player.RigManager.transform.Find("Spectator Camera").gameObject);
        Push(_old, "Btn_VIDEO");
        Push(_old, "Btn_VIDEO");
        Engine.Run(0.5f);
        Assert.Equal(1, Count(Screen(_old, "ModOverlay_Log"), "VIDEO OUT: NO CAMERA FOU", 3, Blue));
        Assert.False(Find(_old, "Sel").gameObject.activeSelf);
    }

    [Fact]
    public void GhostCamerasParkBehindTheNearestDrone()
    {
        var drone = Crates.Drone(new Vector3(500, 150, 800));
        // A yaw of 90 degrees points the near drone along +x. The ghost camera is expected 14 m
        // behind it and 3 m up at (486, 153, 800), aimed at it. The drone at (3000, 150, 3000) is
        // farther and ignored.
        drone.transform.rotation = Quaternion.Euler(0, 90, 0);
        Crates.Drone(new Vector3(3000, 150, 3000));
        Start();
        var cam = Find(_old, "DroneGhost").Find("Cam");
        Assert.True(Vector3.Distance(new Vector3(486, 153, 800), cam.position) < 0.01f);
        Assert.True(Vector3.Angle(cam.forward, drone.transform.position - cam.position) < 0.5f);
        Assert.True(_a.GetBool("DroneUp"));
    }

    [Fact]
    public void Mk4DeckButtonsReachTheRadarTruckOverTheLink()
    {
        var mk4 = Crates.Launcher(new Vector3(100, 0, 0), true);
        // The trucks are 300 m apart, which still allows the link. Deployed is played on layer 2,
        // the Crane layer.
        var radar = Crates.RadarTruck(new Vector3(400, 0, 0));
        Start();
        StandBefore(Find(mk4, "Console"));
        Power(mk4);
        mk4.GetComponent<Animator>().Play("Deployed", 2);
        Engine.Run(1f);
        Assert.True(Shows(Screen(mk4, "ModOverlay_Radar"), "NO RADAR LINK", 18, Amber, 2));
        var model = radar.transform.Find("Model").GetComponent<Animator>();
        // Raising the radar on the truck's Model animator is what brings the link up.
        model.Play("Up", 0);
        Engine.Run(1f);
        Assert.False(Shows(Screen(mk4, "ModOverlay_Radar"), "NO RADAR LINK", 18, Amber, 2));
        Assert.True(Shows(Screen(mk4, "ModOverlay_Truck"), "LINK OK", 150, Green, 2));

        model.Play("Stowed", 0);
        // Mode buttons reach the radar truck without any Engine time. Once it is destroyed, MANUAL
        // gives a notifier message instead.
        Push(mk4, "Btn4_FOLLOW");
        var truck = Trucks.All.Single(t => t.IsRadar);
        Assert.Equal(TruckMode.Follow, truck.Mode);
        Push(mk4, "Btn4_PARK");
        Assert.Equal(TruckMode.Park, truck.Mode);
        Object.Destroy(radar);
        Push(mk4, "Btn4_MANUAL");
        Assert.Contains("No radar truck in range", Notifier.Shown);
    }

    [Fact]
    public void Mk4HidesItsCamerasUnlessLookedAtAndFreezesWithItsTruck()
    {
        var mk4 = Crates.Launcher(new Vector3(100, 0, 0), true);
        Start();
        var console = Find(mk4, "Console");
        StandBefore(console);
        // Turning the rig 180 degrees means the console is not looked at: CamMast is off while
        // VideoCam stays on.
        Player.RigManager.transform.rotation = Quaternion.Euler(0, 180, 0);
        Power(mk4);
        Engine.Run(0.3f);
        Assert.False(Find(mk4, "CamMast").GetComponent<Camera>().enabled);
        Assert.True(Find(mk4, "VideoCam").GetComponent<Camera>().enabled);

        // Boarding freezes the truck, and its console then takes no input.
        Player.LeftHand.transform.position = Find(mk4, "DoorHandleL").position;
        // Gripping the door handle boards and freezes the truck. After that, a 15 degree stick yaw
        // leaves YawSpeed at 0.
        Player.LeftController.Grip = 1f;
        Engine.Run(0.2f);
        Assert.True(Trucks.IsFrozen(mk4.transform));
        Find(mk4, "Stick_L").localRotation = Quaternion.Euler(0, -15, 0);
        Engine.Run(0.2f);
        Assert.Equal(0f, mk4.GetComponent<Animator>().GetFloat("YawSpeed"));
    }

    [Fact]
    public void CanvasClipsAtItsEdgesAndSpacesText()
    {
        var quad = new GameObject("Quad").AddComponent<MeshRenderer>();
        // Canvas is 20 × 10 px. The box, the line from x -30 to 50, the ring at the corner and
        // text above the top must all clip without failing, as must text far off the canvas.
        var c = new Canvas(quad.transform, 20, 10, true);
        var col = new Color32(9, 9, 9, 255);
        c.Box(0, 0, 3, col); c.Line(-30, 5, 50, 5, col); c.Ring(19, 9, 4, col); c.Text("WIDE TEXT", 15, 12, col, 1);
        c.Text("a", 100, 100, col, 1);
        c.Show();
        var tex = (Texture2D)quad.sharedMaterial.mainTexture;
        Assert.Equal(col, Pixel(tex, 0, 0)); Assert.Equal(col, Pixel(tex, 3, 3));
        // The clipped line covers row 5 from column 0 to column 19.
        Assert.Equal(col, Pixel(tex, 0, 5)); Assert.Equal(col, Pixel(tex, 19, 5));

        // 6 px a character at scale 1, 12 at scale 2; y is the top row; lower case is drawn as upper case.
        var wide = new Canvas(quad.transform, 100, 20, true);
        // A lower-case h at x 0 and an upper-case H at x 6 must have the same alpha over rows 13
        // to 19, the seven rows below top row 19. Row 12 stays empty.
        wide.Text("h", 0, 19, col, 1); wide.Text("H", 6, 19, col, 1); wide.Text("HH", 20, 19, col, 2);
        wide.Show();
        tex = (Texture2D)quad.sharedMaterial.mainTexture;
        for (int y = 13; y <= 19; y++)
            for (int x = 0; x < 6; x++) Assert.Equal(Pixel(tex, x, y).a, Pixel(tex, x + 6, y).a);
        Assert.Equal(col, Pixel(tex, 0, 19)); Assert.Equal(0, Pixel(tex, 0, 12).a);
        // At scale 2 the second H starts at 20 + 12 = 32, so column 32 is lit and column 31 is the
        // empty gap.
        Assert.Equal(col, Pixel(tex, 32, 19)); Assert.Equal(0, Pixel(tex, 31, 19).a);
    }
}
