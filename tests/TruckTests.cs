/*
 * Drives the trucks through the player's hands and controllers and checks the results on Truck and
 * TruckSim state, the Gate_ light objects, tablet and video pixels, and lobby messages. Join
 * spawns the rig beside a crate, starts the mod and returns its Truck. Grip and Board put the left
 * hand on the door handle, GetOut holds B, and Gas, Tip and Tap set the triggers and the right
 * fingertip. Lobby tests set InLobby and LocalId first and then feed raw byte messages through
 * Lobby.Deliver. The final tests step a standalone TruckSim with fixed dimensions to check its
 * rules without a scene.
 */
using System;
using System.Linq;
using BoneLib;
using LobbyHost;
using Placeholders;
using UnityEngine;
using Xunit;

namespace SkyGuard.Tests;

// The trucks (jobs 13-21): the player grips a door handle, works triggers, sticks and B, and touches the cab tablet.
public class TruckTests : ModTest
{
    /// <summary>
    /// Compared by exact equality with screen pixels.
    /// </summary>
    private static readonly Color32 White = new(235, 245, 255, 255), Red = new(255, 50, 30, 255);

    // Spawns the player beside the truck, starts the mod and runs past the first ground snap.
    private static Truck Join(GameObject root)
    {
        // The rig is placed 6 m along -x of the crate. First selects by root, so with several
        // crates Join returns this crate's truck.
        Crates.Rig(root.transform.position + new Vector3(-6, 0, 0));
        Start();
        Engine.Run(0.6f);
        return Trucks.All.First(t => t.Root == root.transform);
    }

    private static void Grip(GameObject root)
    {
        Player.LeftHand.transform.position = Find(root, "DoorHandleL").position;
        // The grip is released after 0.2 s, so later frames start with the left controller
        // neutral.
        Player.LeftController.Grip = 1f; Engine.Run(0.2f); Player.LeftController.Grip = 0f;
    }

    private static Truck Board(GameObject root)
    {
        var truck = Join(root);
        Grip(root);
        // Board also asserts that the boarded truck becomes Trucks.Mine.
        Assert.Same(truck, Trucks.Mine);
        return truck;
    }

    /// <summary>
    /// Holding B for 1.1 s is long enough to leave the truck, as the first test checks.
    /// </summary>
    private static void GetOut() { Player.RightController.B = true; Engine.Run(1.1f); Player.RightController.B = false; }

    /// <summary>
    /// Right trigger drives forward and left trigger brakes and then reverses. The left trigger
    /// defaults to 0, so Gas(1f) also lifts the brake.
    /// </summary>
    private static void Gas(float right, float left = 0f) { Player.RightController.Trigger = right; Player.LeftController.Trigger = left; }

    private static bool On(GameObject root, string name) => Find(root, name).gameObject.activeSelf;

    // Puts the right index fingertip on the tablet button at row, col; z is the quad's local z (negative: in front).
    private static void Tip(GameObject root, int row, int col, float z = 0f) =>
        Player.RightHand.transform.Find("Tip").position = Find(root, "ModOverlay_Tablet").TransformPoint((col * 90 + 45) / 540f - .5f, (228 - row * 65) / 300f - .5f, z);

    /// <summary>
    /// The tip touches the quad for one frame, then moves 0.3 in front of it for 0.3 s, so each Tap
    /// is one press and a release.
    /// </summary>
    private static void Tap(GameObject root, int row, int col) { Tip(root, row, col); Engine.Frame(); Tip(root, row, col, -.3f); Engine.Run(.3f); }

    private static TruckSim Sim(Vector3 at)
    {
        // These dimensions apply only to the standalone rule tests. Scene trucks take their own
        // from the crates.
        var sim = new TruckSim(new TruckSpec { FrontAxle = 3.94f, RearAxle = -3.4f, HalfTrack = 1.19f, FrontBumper = 7.3f, RearBumper = -7.6f, HalfWidth = 1.5f, MaxSteer = 35f });
        // The sim starts facing +z, matching identity.
        sim.Reset(at, Quaternion.identity);
        return sim;
    }

    // 13
    [Fact]
    public void Gripping_a_door_handle_boards_and_holding_B_sets_the_player_down_by_the_exit_mark()
    {
        var mk4 = Crates.Launcher(Vector3.zero, mk4: true);
        Board(mk4);
        // Boarding puts the rig within 1 cm of SeatMark.
        Assert.True(Vector3.Distance(Player.RigManager.transform.position, Find(mk4, "SeatMark").position) < 0.01f);
        GetOut();
        var exit = Find(mk4, "ExitMark").position;
        Assert.Null(Trucks.Mine);
        // On leaving, the rig goes to ExitMark's x and z, with y fixed at 0.1.
        Assert.True(Vector3.Distance(Player.RigManager.transform.position, new Vector3(exit.x, 0.1f, exit.z)) < 0.01f);
    }

    [Fact]
    public void Boarding_is_refused_while_another_player_drives()
    {
        Lobby.InLobby = true; Lobby.LocalId = 1;
        var mk4 = Crates.Launcher(Vector3.zero, mk4: true);
        var truck = Join(mk4);
        ushort id = Lobby.IdOf(mk4.transform);
        // The truck's network id is written little-endian in bytes 1 and 2. After this message
        // from player 2, Driver reads 2, and the grip must not board.
        Lobby.Deliver(2, [2, (byte)id, (byte)(id >> 8), 0, 0, 0, 2, 255]);
        Grip(mk4);
        Assert.Null(Trucks.Mine);
        Assert.Equal(2, truck.Driver);
    }

    // 14
    [Fact]
    public void Triggers_drive_forward_then_brake_and_reverse_with_brake_and_reverse_lights()
    {
        var mk4 = Crates.Launcher(Vector3.zero, mk4: true);
        var truck = Board(mk4);
        // Two seconds of full gas must move the truck more than 3 m straight along +z.
        Gas(1f); Engine.Run(2f);
        var at = mk4.transform.position;
        Assert.True(at.z > 3f && Mathf.Abs(at.x) < 0.01f && truck.Sim.Speed > 0f, $"at {at}, speed {truck.Sim.Speed}");
        // Half a second of the left trigger still leaves the truck rolling forward, with the brake
        // gate lit and the reverse gate dark.
        Gas(0f, 1f); Engine.Run(0.5f);
        Assert.True(truck.Sim.Speed > 0f && On(mk4, "Gate_Brake") && !On(mk4, "Gate_Reverse"));
        // Four more seconds of the left trigger must bring it through zero into reverse, more than
        // 2 m back.
        Engine.Run(4f);
        Assert.True(truck.Sim.Speed < 0f && On(mk4, "Gate_Reverse") && mk4.transform.position.z < at.z - 2f, $"z {mk4.transform.position.z}");
    }

    [Fact]
    public void Radar_truck_with_its_radar_up_refuses_to_drive_and_says_why()
    {
        var radar = Crates.RadarTruck(Vector3.zero);
        // With the radar Up on the Model animator, full gas leaves the speed at 0 and the truck
        // within 1 mm of the origin.
        Find(radar, "Model").GetComponent<Animator>().Play("Up", 0);
        var truck = Board(radar);
        Gas(1f); Engine.Run(2f);
        Assert.Equal(0f, truck.Sim.Speed);
        Assert.True(radar.transform.position.magnitude < 0.001f);
        Assert.True(Shows(Screen(radar, "ModOverlay_Tablet"), "STOW RADAR FIRST", 10, Red, 2));
    }

    [Fact]
    public void Right_stick_flick_sets_the_turn_signal_and_steering_past_and_back_cancels_it()
    {
        var mk4 = Crates.Launcher(Vector3.zero, mk4: true);
        Board(mk4);
        // A short flick of the right stick latches the right signal after the stick is released.
        Player.RightController.Stick = new Vector2(1, 0); Engine.Run(0.1f);
        Player.RightController.Stick = default; Engine.Run(0.5f);
        Assert.True(On(mk4, "Gate_TurnR"));
        // Steering right keeps the signal on. Centring the steering afterwards cancels it.
        Player.LeftController.Stick = new Vector2(1, 0); Engine.Run(1f);
        Assert.True(On(mk4, "Gate_TurnR"));
        Player.LeftController.Stick = default; Engine.Run(1f);
        Assert.False(On(mk4, "Gate_TurnR"));
    }

    // 15
    [Fact]
    public void Touching_HEAD_on_the_tablet_lights_head_and_tail_lamps_and_the_button()
    {
        var mk4 = Crates.Launcher(Vector3.zero, mk4: true);
        Board(mk4);
        // The HEAD cell's idle colour is checked at one pixel, then its lit colour after the tap.
        Assert.Equal(new Color32(36, 48, 64, 255), Pixel(Screen(mk4, "ModOverlay_Tablet"), 7, 202));
        Tap(mk4, 0, 0);
        Assert.True(On(mk4, "Gate_Head") && On(mk4, "Gate_Tail"));
        Assert.Equal(new Color32(200, 120, 20, 255), Pixel(Screen(mk4, "ModOverlay_Tablet"), 7, 202));
    }

    [Fact]
    public void A_held_fingertip_presses_once_and_one_behind_the_quad_or_on_an_empty_cell_presses_nothing()
    {
        var mk4 = Crates.Launcher(Vector3.zero, mk4: true);
        Board(mk4);
        // A tip 0.05 behind the quad for 0.5 s must press nothing.
        Tip(mk4, 0, 0, 0.05f); Engine.Run(0.5f);
        // Cell 1, 5 is reached from the front like a real press, yet no gate, horn or message may
        // result, so that cell holds no button.
        Tip(mk4, 1, 5, -.3f); Engine.Frame();
        Tip(mk4, 1, 5); Engine.Run(0.5f);
        Assert.DoesNotContain(Find(mk4, "TruckLights").GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("Gate_") && t.gameObject.activeSelf);
        Assert.False(On(mk4, "HornSnd"));
        Assert.Equal("", Trucks.Said);
        // The HEAD press comes from the front and is then held. The lamp stays on through four
        // checks, so a held tip toggles only once.
        Tip(mk4, 0, 0, -.3f); Engine.Frame();
        Tip(mk4, 0, 0);
        for (int i = 0; i < 4; i++) { Engine.Run(0.3f); Assert.True(On(mk4, "Gate_Head")); }
    }

    // 16
    [Fact]
    public void Video_strip_shows_speed_gear_and_feed_and_the_camera_shoots_single_frames_at_15_Hz()
    {
        var mk4 = Crates.Launcher(Vector3.zero, mk4: true);
        Board(mk4);
        // After 8 s of full gas the strip reads 58 km/h in gear D on the front feed. The leading
        // space pads the speed to three characters.
        Gas(1f); Engine.Run(8f);
        var strip = Screen(mk4, "ModOverlay_Video");
        Assert.True(Shows(strip, " 58 KM/H D  FRONT", 8, White, 2));
        var cam = Find(mk4, "VideoCam").GetComponent<Camera>();
        int shots = 0; bool last = false, twice = false;
        // Over 90 frames the camera must be enabled 14 to 16 times and never on two frames in a
        // row.
        for (int i = 0; i < 90; i++) { Engine.Frame(); twice |= last && cam.enabled; last = cam.enabled; shots += last ? 1 : 0; }
        Assert.InRange(shots, 14, 16);
        Assert.False(twice);
        // Six seconds of the left trigger bring the truck to 14 km/h in reverse, with the feed
        // switched to the rear camera.
        Gas(0f, 1f); Engine.Run(6f);
        Assert.True(Shows(strip, " 14 KM/H R  REAR", 8, White, 2));
    }

    // 17
    [Fact]
    public void Radar_truck_in_follow_drives_after_the_player_and_stops_short_of_them()
    {
        var radar = Crates.RadarTruck(Vector3.zero);
        var truck = Join(radar);
        // With the player 60 m ahead, 20 s of Follow must end with a horizontal gap of 8 to 20 m
        // and the truck stopped.
        Player.RigManager.transform.position = new Vector3(0, 0, 60);
        truck.SetMode(TruckMode.Follow);
        Engine.Run(20f);
        var gap = Player.RigManager.transform.position - radar.transform.position;
        Assert.InRange(new Vector3(gap.x, 0, gap.z).magnitude, 8f, 20f);
        Assert.True(Mathf.Abs(truck.Sim.Speed) < 0.05f, $"speed {truck.Sim.Speed}");
    }

    [Fact]
    public void Following_truck_holds_for_a_person_in_its_path()
    {
        Lobby.InLobby = true; Lobby.LocalId = 1;
        var radar = Crates.RadarTruck(Vector3.zero);
        var truck = Join(radar);
        Player.RigManager.transform.position = new Vector3(0, 0, 60);
        var other = new GameObject("OtherHead").transform;
        // The other head stands 0.5 m off the truck's path at z 25. The front bumper, at z + 7.3,
        // must stop short of z 24.
        other.position = new Vector3(0.5f, 1.7f, 25f);
        Lobby.OtherHeads.Add(other);
        truck.SetMode(TruckMode.Follow);
        Engine.Run(10f);
        Assert.True(Mathf.Abs(truck.Sim.Speed) < 0.05f && radar.transform.position.z + 7.3f < 24f, $"z {radar.transform.position.z}");
        // Once the head is removed, the truck must move on past z 35.
        Lobby.OtherHeads.Clear();
        Engine.Run(10f);
        Assert.True(radar.transform.position.z > 35f, $"z {radar.transform.position.z}");
    }

    [Fact]
    public void FOLLOW_on_the_launcher_tablet_reports_a_leader_out_of_reach()
    {
        // The radar truck is 500 m from the launcher.
        var radar = Crates.RadarTruck(new Vector3(0, 0, 500));
        var mk4 = Crates.Launcher(Vector3.zero, mk4: true);
        Board(mk4);
        var truck = Trucks.All.First(t => t.IsRadar);
        // Cell 3, 2 is FOLLOW. The mode still changes, but the truck is marked lost as TOO FAR and
        // does not move.
        Tap(mk4, 3, 2);
        Assert.Equal(TruckMode.Follow, truck.Mode);
        Assert.True(truck.Lost && truck.LostWhy == "TOO FAR");
        Assert.True(Shows(Screen(mk4, "ModOverlay_Tablet"), "LOST CONTACT TOO FAR", 10, Red, 2));
        Assert.True(Vector3.Distance(radar.transform.position, new Vector3(0, 0, 500)) < 0.01f);
    }

    // 18
    [Fact]
    public void Tablet_DEPLOY_runs_the_crane_and_is_refused_when_deployed_or_rolling()
    {
        var mk4 = Crates.Launcher(Vector3.zero, mk4: true);
        Board(mk4);
        var anim = mk4.GetComponent<Animator>();
        // The Crane layer is looked up by name, and Deployed and Stowed are played on layer 2, so
        // that is assumed to be the Crane layer.
        bool Crane(string state) => anim.GetCurrentAnimatorStateInfo(anim.GetLayerIndex("Crane")).IsName(state);
        Tap(mk4, 3, 4);
        Assert.True(Crane("Deploying"));
        anim.Play("Deployed", 2);
        // DEPLOY while already deployed only says ALREADY DEPLOYED and leaves the crane state as
        // it was.
        Tap(mk4, 3, 4);
        Assert.Equal("ALREADY DEPLOYED", Trucks.Said);
        Assert.True(Crane("Deployed"));
        anim.Play("Stowed", 2);
        // Gas is released before the tap, but after 0.4 s of gas the truck is still rolling, so
        // cell 3, 5 is refused with STOP THE TRUCK FIRST.
        Gas(1f); Engine.Run(0.4f); Gas(0f);
        Tap(mk4, 3, 5);
        Assert.Equal("STOP THE TRUCK FIRST", Trucks.Said);
        Assert.True(Crane("Stowed"));
    }

    // 19
    [Fact]
    public void A_truck_nobody_drives_settles_onto_the_ground()
    {
        // A radar truck spawned 3 m up with no driver must sit at y 0, within 1 cm, after 1 s.
        var radar = Crates.RadarTruck(new Vector3(5, 3, 5));
        Start();
        Engine.Run(1f);
        Assert.True(Vector3.Distance(radar.transform.position, new Vector3(5, 0, 5)) < 0.01f, $"at {radar.transform.position}");
    }

    // 20
    [Fact]
    public void In_a_lobby_poses_and_states_go_out_and_a_truck_follows_those_it_receives()
    {
        Lobby.InLobby = true; Lobby.LocalId = 1;
        var radar = Crates.RadarTruck(Vector3.zero);
        var truck = Board(radar);
        Tap(radar, 0, 0);
        // The last message starting with 0x82, sent after HEAD was switched on, is kept to replay
        // later.
        var state = Lobby.Sent.Last(m => m[0] == 0x82);
        Tap(radar, 0, 0);
        Gas(1f); Engine.Run(2f); Gas(0f);
        // The last message starting with 0x81 is kept from the drive.
        var pose = Lobby.Sent.Last(m => m[0] == 0x81);
        // After leaving, the truck is parked with Driver 255 and its head lamp is off after the
        // second HEAD tap.
        GetOut(); Engine.Run(1.5f);
        Assert.False(On(radar, "Gate_Head"));
        Assert.Equal((TruckMode.Park, (byte)255), (truck.Mode, truck.Driver));
        // Floats at offsets 3, 7 and 11 give the sent position. The receiver is expected to place
        // the truck 0.3 × the half at offset 31 ahead along +z.
        var sent = new Vector3(BitConverter.ToSingle(pose, 3), BitConverter.ToSingle(pose, 7), BitConverter.ToSingle(pose, 11));
        var ahead = sent + Vector3.forward * ((float)BitConverter.ToHalf(pose, 31) * 0.3f);
        Assert.True(Vector3.Distance(radar.transform.position, ahead) > 2f);
        // Replaying both messages as from player 2 must move the truck to that point, turn the
        // lamps on, set Manual with Driver 1 and leave the owner as 1.
        Lobby.Deliver(2, pose);
        Lobby.Deliver(2, state);
        Engine.Run(1f);
        Assert.True(Vector3.Distance(radar.transform.position, ahead) < 0.05f, $"at {radar.transform.position}, sent {ahead}");
        Assert.True(On(radar, "Gate_Head") && On(radar, "Gate_Tail"));
        Assert.Equal((TruckMode.Manual, (byte)1), (truck.Mode, truck.Driver));
        Assert.Equal(1, Lobby.OwnerOf(Lobby.IdOf(radar.transform)));
    }

    [Fact]
    public void A_message_for_an_unknown_network_id_changes_nothing()
    {
        Lobby.InLobby = true; Lobby.LocalId = 1;
        var radar = Crates.RadarTruck(Vector3.zero);
        var truck = Join(radar);
        // The message is built from the mode, the id split into low and high bytes, and fixed flag
        // bytes.
        byte[] State(ushort id) => [0x82, (byte)id, (byte)(id >> 8), (byte)TruckMode.Park, 1, 0, 2, 255];
        // An id that matches no truck must leave mode, driver and lamps unchanged.
        Lobby.Deliver(2, State(99));
        Engine.Run(0.2f);
        Assert.Equal((TruckMode.Manual, (byte)255, false), (truck.Mode, truck.Driver, On(radar, "Gate_Head")));
        // The same message with the truck's real id applies Park, Driver 2 and the head lamp.
        Lobby.Deliver(2, State(Lobby.IdOf(radar.transform)));
        Engine.Run(0.2f);
        Assert.Equal((TruckMode.Park, (byte)2, true), (truck.Mode, truck.Driver, On(radar, "Gate_Head")));
    }

    // 21
    [Fact]
    public void Wheels_turn_with_the_distance_rolled_and_engine_pitch_rises_with_speed()
    {
        var mk4 = Crates.Launcher(Vector3.zero, mk4: true);
        Board(mk4);
        var engine = Find(mk4, "EngineSnd").GetComponent<AudioSource>();
        // Idle pitch is sampled after 1 s. Full gas for 1.5 s must raise it by more than 0.2 while
        // the source stays active.
        Engine.Run(1f);
        float idle = engine.pitch;
        Gas(1f); Engine.Run(1.5f);
        Assert.True(engine.gameObject.activeSelf && engine.pitch > idle + 0.2f, $"pitch {idle} -> {engine.pitch}");
        float rolled = mk4.transform.position.z;
        // The wheel turns by the distance rolled divided by a 0.7 m radius. For example, 2.1 m
        // rolled gives 3 rad ≈ 172 degrees about x.
        var expect = Quaternion.AngleAxis(rolled / 0.7f * Mathf.Rad2Deg, Vector3.right) * Vector3.forward;
        Assert.True(rolled > 1f && Vector3.Distance(Find(mk4, "WheelS_0").localRotation * Vector3.forward, expect) < 0.02f);
    }

    // TruckSim rules
    [Fact]
    public void Sim_reverses_only_from_a_standstill_and_only_when_allowed()
    {
        var world = new GameWorld(new GameObject("Sim").transform);
        var sim = Sim(Vector3.zero);
        // Fifty steps of 0.02 s (1 s) of left input from a standstill, without AllowReverse, leave
        // the speed at 0 and reverse off.
        for (int i = 0; i < 50; i++) sim.Step(0f, 1f, 0f, .02f, world);
        Assert.Equal((false, 0f), (sim.ReverseOn, sim.Speed));
        sim.AllowReverse = true;
        sim.Speed = 3f;
        // Moving at 3 m/s with reverse allowed, one step only brakes: the speed stays above 0.
        sim.Step(0f, 1f, 0f, .02f, world);
        Assert.True(!sim.ReverseOn && sim.Speed is > 0f and < 3f);
        // Once the sim is stopped, further left input switches to reverse and the speed goes
        // negative.
        for (int i = 0; i < 50; i++) sim.Step(0f, 1f, 0f, .02f, world);
        Assert.True(sim.ReverseOn && sim.Speed < 0f);
    }

    [Fact]
    public void A_wall_ahead_stops_the_truck_at_its_front_bumper()
    {
        var wall = new GameObject("Wall");
        // The wall spans z 29.5 to 30.5. The root's z + 9.4 must end between 28.8 and 29.5, so the
        // front stops up to 0.7 m short of the face and never inside it.
        wall.transform.position = new Vector3(0, 1, 30);
        wall.AddComponent<BoxCollider>().size = new Vector3(10, 4, 1);
        var mk4 = Crates.Launcher(Vector3.zero, mk4: true);
        var truck = Board(mk4);
        Gas(1f); Engine.Run(8f);
        Assert.InRange(mk4.transform.position.z + 9.4f, 28.8f, 29.5f);
        Assert.Equal(0f, truck.Sim.Speed);
    }

    [Fact]
    public void Sim_with_no_ground_under_it_does_not_move()
    {
        // At x 20000 there is no ground.
        var sim = Sim(new Vector3(20000, 0, 0));
        sim.Speed = 5f;
        // Even with speed 5 and full gas, the step leaves the position unchanged and sets the
        // speed to 0.
        sim.Step(1f, 0f, 0f, .02f, new GameWorld(new GameObject("Sim").transform));
        Assert.Equal((new Vector3(20000, 0, 0), 0f), (sim.Pos, sim.Speed));
    }
}
