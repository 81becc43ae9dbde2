/*
 * Simulates, shows and syncs one drivable truck per instance. Update handles boarding, the
 * driver's controls, lights, horn and engine sound. FixedUpdate advances TruckSim and pushes its
 * pose into the rigidbody, and LateUpdate turns the wheel meshes and the steering wheel from the
 * sim's spin and steer. Each frame decides who moves the truck: the local driver (Trucks.Mine),
 * the local follow leader, or a remote owner whose poses arrived within the last two seconds; a
 * remote truck's body is eased toward the received pose. While the truck is moved in code, its
 * other rigidbodies are frozen and the colliders around the seat are switched off or ignored, and
 * each change is recorded so it can be undone. Lights, mode and driver go out in a state message
 * and position in a pose message, which OnState and OnPose apply on the other machines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace SkyGuard;

/// <summary>
/// A drivable truck. Board it by gripping a door handle and drive it from the cab with the triggers and the stick, or by turning
/// the steering wheel. The cab tablet works the lights, the camera feeds, the radar and the crane console, and the truck keeps
/// in step over the network. The radar truck can also drive itself behind the player (<see cref="FollowBrain"/>).
/// </summary>
internal sealed class Truck
{
	/// <summary>
	/// Distance in metres from a handle's vertical bar within which a gripping hand counts as
	/// holding it.
	/// </summary>
	private const float GrabRadius = 0.4f;
	/// <summary>
	/// Seconds that B must be held before the driver gets out.
	/// </summary>
	private const float ExitHold = 1f;
	/// <summary>
	/// Stick values under this read as zero; Dead rescales the rest.
	/// </summary>
	private const float DeadZone = 0.1f;

	public readonly Transform Root;
	public readonly bool IsRadar;
	public readonly TruckSim Sim;

	/// <summary>
	/// SetMode returns early on a non-radar truck, so only the radar truck changes mode through it;
	/// OnState sets it directly from the network.
	/// </summary>
	public TruckMode Mode;

	// Player id of whoever drives the truck and of whoever runs its follow mode; 255 when nobody.
	public byte Driver = 255;
	public byte Leader = 255;

	private readonly GameWorld _world;
	private readonly Animator _anim;
	private readonly Transform _gates;
	private readonly Transform _cab;
	private readonly Transform _seatMark;
	private readonly Transform _exitMark;
	private readonly Transform _handleL;
	private readonly Transform _handleR;
	private readonly Transform _steerWheel;
	private readonly Transform _gHead;
	private readonly Transform _gHigh;
	private readonly Transform _gTail;
	private readonly Transform _gBrake;
	private readonly Transform _gRev;
	private readonly Transform _gCab;
	private readonly Transform _gTurnL;
	private readonly Transform _gTurnR;
	private readonly Transform _gHaz;
	private readonly Transform _gBeacon;
	private readonly GameObject _engineGo;
	private readonly GameObject _hornGo;
	private readonly AudioSource _engine;
	private readonly Canvas _video;
	private readonly FollowBrain _brain = new();
	private string _videoDrawn = "";
	private readonly Camera _cam;
	/// <summary>
	/// Camera mount points indexed 0 to 6, parallel to _feedNames; _feed picks one, and reverse
	/// forces index 1.
	/// </summary>
	private readonly Transform[] _feeds;
	private readonly string[] _feedNames;
	private readonly Transform _feedTarget;
	private readonly Transform _column;
	private readonly List<WheelPart> _wheels = [];
	private readonly Vector3 _hub;
	/// <summary>
	/// Radius of the steering wheel rim, read from the column's local x scale; HandOnWheel measures
	/// grips against it.
	/// </summary>
	private readonly float _rim;
	private int _feed;
	private float _nextShot;
	private float _nextVideo;
	private bool _shot;
	private Transform _tipL;
	private Transform _tipR;
	private readonly TabletTouch _touch = new();
	private readonly Canvas _tablet;
	private readonly GameObject _clickGo;
	private readonly Transform _tabletQuad;
	private readonly int _craneLayer;
	private Rigidbody _rb;
	private Seat _seat;
	private bool _frozen;
	private readonly List<Rigidbody> _thawed = [];
	private readonly List<Collider> _contacts = [];
	private readonly List<Rigidbody> _quiet = [];
	/// <summary>
	/// Rigidbodies whose interpolation Freeze switched off, each with the mode to put back.
	/// </summary>
	private readonly List<(Rigidbody rb, RigidbodyInterpolation mode)> _smooth = [];
	/// <summary>
	/// Collider pairs set to ignore each other, so UnIgnore reverses exactly these pairs.
	/// </summary>
	private readonly List<(Collider a, Collider b)> _ignored = [];
	private readonly List<Collider> _cols = [];
	private readonly List<Vector3> _people = [];
	private Quaternion _wheelRest;
	private float _gas;
	private float _brake;
	private float _steer;
	private float _holdB;
	private bool _hornDown;
	private bool _canDrive;
	private Vector3 _wheelAxis = Vector3.up;
	private float _nextDash;
	private float _sendPose;
	/// <summary>
	/// The right stick has to come back under 0.3 before another flick counts.
	/// </summary>
	private bool _stickArmed = true;
	private float _sendState;
	private string _message = "";
	private float _hornOff;
	private bool _turnL;
	private bool _turnR;
	private Vector3 _netPos;
	private Quaternion _netRot;
	private float _netSpeed;
	/// <summary>
	/// Starts above the two-second Remote window, so a new truck is not treated as remote until a
	/// pose arrives.
	/// </summary>
	private float _netAge = 9f;
	/// <summary>
	/// Time of the one-off ground snap; zero once it has run.
	/// </summary>
	private float _snapAt;
	private float _unfreezeAt;
	/// <summary>
	/// An impossible value, so the first driven FixedUpdate always applies the smoothing setting.
	/// </summary>
	private TruckSmoothing _appliedMode = (TruckSmoothing)(-1);
	private readonly List<Collider> _cabOff = [];
	/// <summary>
	/// Steering wheel lock in degrees each way; _steer is _wheelDeg divided by this.
	/// </summary>
	private const float MaxWheel = 270f;
	private float _wheelDeg;
	private bool _gripL;
	private bool _gripR;
	private Vector3 _gripVecL;
	private Vector3 _gripVecR;
	/// <summary>
	/// One camera frame every fifteenth of a second.
	/// </summary>
	private const float ShotEvery = 1f / 15f;
	private bool _hornFlag;
	private float _nextPeople;
	private bool _turnArmed;
	private float _nextTab;
	/// <summary>
	/// NaN equals no number, so the first LateUpdate always poses the wheels and the steering
	/// wheel.
	/// </summary>
	private float _spinDrawn = float.NaN;
	private float _steerDrawn = float.NaN;
	private float _wheelDrawn = float.NaN;
	/// <summary>
	/// Key of the last tablet drawing; _key is reused to build the next key without allocating a
	/// new builder.
	/// </summary>
	private string _drawn = "";
	private readonly StringBuilder _key = new(96);

	private static readonly Color32 White = new(235, 245, 255, 255);
	private static readonly Color32 Amber = new(255, 170, 30, 255);
	private static readonly Color32 Red = new(255, 50, 30, 255);
	private static readonly Color32 Green = new(70, 255, 110, 255);

	/// <summary>
	/// Walks the whole hierarchy, inactive objects included, and returns the first transform with
	/// exactly this name, or null. It is called only during setup and when a crane event fires.
	/// </summary>
	private Transform Deep(string n)
	{
		foreach (Transform t in Root.GetComponentsInChildren<Transform>(true))
			if (t.name == n)
				return t;
		return null;
	}

	/// <summary>
	/// True once the root is destroyed or switched off anywhere up its hierarchy.
	/// </summary>
	public bool Gone => Root == null || !Root.gameObject.activeInHierarchy;

	// Follow only: the follow logic has lost its way (<see cref="FollowBrain"/>).
	public bool Lost => Mode == TruckMode.Follow && _brain.Lost;
	public string LostWhy => _brain.Why;

	/// <summary>
	/// Builds the sim from fixed dimensions for each truck type, then finds every named child it
	/// needs. Most lookups use Find with fixed paths and use the results without null checks, so
	/// the model must contain them; a wheel joint or a feed point may be absent.
	/// </summary>
	public Truck(Transform root, bool radar)
	{
		Root = root;
		IsRadar = radar;
		_world = new GameWorld(root);
		Sim = new TruckSim(radar ? new TruckSpec { FrontAxle = 3.94f, RearAxle = -3.40f, HalfTrack = 1.19f, FrontBumper = 7.30f, RearBumper = -7.60f, HalfWidth = 1.50f, MaxSteer = 35f }
								 : new TruckSpec { FrontAxle = 7.82f, RearAxle = -6.18f, HalfTrack = 1.30f, FrontBumper = 9.40f, RearBumper = -9.40f, HalfWidth = 1.60f, MaxSteer = 34f });
		// The sim starts from the placed pose, so the first snap or drive begins where the truck
		// stands.
		Sim.Reset(root.position, root.rotation);

		// The radar truck's animator sits on its Model child, the launcher's on the root.
		_anim = radar ? root.Find("Model").GetComponent<Animator>() : root.GetComponent<Animator>();
		_craneLayer = radar ? -1 : _anim.GetLayerIndex("Crane");
		_gates = root.Find("TruckLights");
		_gHead = _gates.Find("Gate_Head");
		_gHigh = _gates.Find("Gate_High");
		_gTail = _gates.Find("Gate_Tail");
		_gBrake = _gates.Find("Gate_Brake");
		_gRev = _gates.Find("Gate_Reverse");
		_gCab = _gates.Find("Gate_Cab");
		_gTurnL = _gates.Find("Blink/Gate_TurnL");
		_gTurnR = _gates.Find("Blink/Gate_TurnR");
		_gHaz = _gates.Find("Blink/Gate_Hazard");
		_gBeacon = _gates.Find("Blink/Gate_Beacon");

		_cab = root.Find("Cab");
		_seatMark = _cab.Find("SeatMark");
		_exitMark = _cab.Find("ExitMark");
		_handleL = root.Find("DoorHandleL");
		_handleR = root.Find("DoorHandleR");
		// Falls back to a deep search for the model's wheel joint when the cab has no SteerWheel
		// child.
		_steerWheel = _cab.Find("SteerWheel") ?? Deep("turningWheel_jnt");
		_engineGo = _cab.Find("EngineSnd").gameObject;
		_hornGo = _cab.Find("HornSnd").gameObject;
		_engine = _engineGo.GetComponent<AudioSource>();

		_video = new Canvas(_cab.Find("VideoScreen/ModOverlay_Video"), 340, 20, true);

		Transform feeds = root.Find("CamFeeds");
		_cam = feeds.Find("VideoCam").GetComponent<Camera>();
		_cam.useOcclusionCulling = false;
		Canvas.Black(_cam.targetTexture);
		_feedTarget = feeds.Find("Feed_Target");
		// Seven mounts, matched by index to the C.FRONT to C.B buttons. Slots 5 and 6 depend on
		// the truck type, and on the radar truck slot 6 is the target mount, which VideoUpdate
		// aims at the nearest launcher.
		_feeds =	[feeds.Find("Feed_Front"), feeds.Find("Feed_Rear"), feeds.Find("Feed_Left"), feeds.Find("Feed_Right"), feeds.Find("Feed_Top"), Deep(radar ? "Feed_Radar" : "Feed_Launcher"), radar ? _feedTarget : Deep("Feed_Crane")];
		_feedNames =	["FRONT", "REAR", "LEFT", "RIGHT", "TOP", radar ? "RADAR" : "LAUNCHER", radar ? "TARGET" : "CRANE"];

		_column = _cab.Find("SteerColumn");
		_rim = _column.localScale.x;
		_wheelRest = _steerWheel.localRotation;
		// The column's forward axis expressed in the wheel's own space, so LateUpdate can spin the
		// wheel around it with a local rotation.
		_wheelAxis = _steerWheel.InverseTransformDirection(_column.forward);

		_tabletQuad = _cab.Find("Tablet/ModOverlay_Tablet");
		_tablet = new Canvas(_tabletQuad, 540, 300, true);
		_clickGo = _cab.Find("Tablet/TabletClick").gameObject;

		// The ground snap waits half a second after creation.
		_snapAt = Time.time + 0.5f;

		if (radar)
		{
			// eight wheels on four axles; the front two axles steer
			AddWheel(Deep("lf_wheel_1_jnt"), true, .74f);
			AddWheel(Deep("rt_wheel_1_jnt"), true, .74f);
			AddWheel(Deep("lf_wheel_2_jnt"), true, .74f);
			AddWheel(Deep("rt_wheel_2_jnt"), true, .74f);
			AddWheel(Deep("lf_wheel_3_jnt"), false, .74f);
			AddWheel(Deep("rt_wheel_3_jnt"), false, .74f);
			AddWheel(Deep("lf_wheel_4_jnt"), false, .74f);
			AddWheel(Deep("rt_wheel_4_jnt"), false, .74f);
			return;
		}
		// Launcher wheels are taken from the Vehicle/Wheels children. A name starting with WheelS_
		// steers, and a local height above 0.7 gives radius 0.7, otherwise 0.63.
		Transform wheels = root.Find("Vehicle/Wheels");
		// the wheels mounted higher up are the bigger ones
		for (int i = 0; i < wheels.childCount; i++)
		{
			Transform t = wheels.GetChild(i);
			AddWheel(t, t.name.StartsWith("WheelS_"), t.localPosition.y > 0.7f ? .7f : .63f);
		}
	}

	/// <summary>
	/// Rest pose plus the truck's right and up axes in the wheel's local space, captured once so
	/// spin and steer can be applied as local rotations on top of Rest.
	/// </summary>
	private sealed class WheelPart
	{
		public Transform T;
		public Quaternion Rest;
		public Vector3 Axle;
		public Vector3 Up;
		public bool Steers;
		public float Radius;
	}

	/// <summary>
	/// A missing joint is skipped, so a model lacking one just has fewer animated wheels.
	/// </summary>
	private void AddWheel(Transform t, bool steers, float radius)
	{
		if (t == null) return;
		_wheels.Add(new WheelPart { T = t, Rest = t.localRotation, Steers = steers, Radius = radius, Axle = t.InverseTransformDirection(Root.right), Up = t.InverseTransformDirection(Root.up) });
	}

	/// <summary>
	/// Takes the local player out first if this is their truck, and ignores errors there so the
	/// rest of the cleanup still runs. It then restores ignored collisions and the cab colliders,
	/// stops the camera and releases both screens.
	/// </summary>
	public void Dispose()
	{
		if (Trucks.Mine == this)
		{
			try
			{ LeaveSeat(false); }
			catch
			{ }
			Trucks.Mine = null;
		}
		UnIgnore();
		CabColliders(true);
		_video?.Dispose();
		if (_cam != null)
			_cam.enabled = false;
		_tablet?.Dispose();
	}

	/// <summary>
	/// Radar state is read from layer 0 state names. WantsRadarUp is the requested state and can
	/// differ from the current one while the animation plays.
	/// </summary>
	public bool RadarUp => IsRadar && _anim.GetCurrentAnimatorStateInfo(0).IsName("Up");
	public bool RadarStowed => IsRadar && _anim.GetCurrentAnimatorStateInfo(0).IsName("Stowed");
	public bool WantsRadarUp => IsRadar && _anim.GetBool("Deploy");

	/// <summary>
	/// The radar truck needs its radar stowed and not asked to rise. The launcher needs a crane
	/// layer in Stowed, then layer 0 in Stowed. The first failed check fills message; on success it
	/// stays empty, and Status then shows READY.
	/// </summary>
	public bool CanDrive(out string message)
	{
		message = "";
		if (IsRadar)
		{
			if (!RadarStowed || WantsRadarUp) { message = "STOW RADAR FIRST"; return false; }
		}
		else if (_craneLayer < 0 || !_anim.GetCurrentAnimatorStateInfo(_craneLayer).IsName("Stowed"))
		{
			message = "STOW CONSOLE FIRST";
			return false;
		}
		else if (!_anim.GetCurrentAnimatorStateInfo(0).IsName("Stowed"))
		{
			message = "STOW LAUNCHER FIRST";
			return false;
		}
		return true;
	}

	private bool IAmDriver => Trucks.Mine == this;
	private bool IRunFollow => Mode == TruckMode.Follow && Leader == TruckNet.MyId;
	/// <summary>
	/// True while this machine moves the truck: driving it, leading its follow mode, or letting it
	/// coast after the driver left, as long as no remote poses arrive.
	/// </summary>
	private bool Active => IAmDriver || IRunFollow || (!Remote && Mathf.Abs(Sim.Speed) > 0.05f);
	/// <summary>
	/// A pose arrived within the last two seconds; FixedUpdate ages _netAge only in this state.
	/// </summary>
	private bool Remote => _netAge < 2f;

	private void EnsureBody()
	{
		// Created on first use, reusing a Rigidbody already on the root before adding one.
		if (_rb != null) return;
		_rb = Root.GetComponent<Rigidbody>();
		if (_rb == null)
			_rb = Root.gameObject.AddComponent<Rigidbody>();
		TruckBody.Prepare(_rb);
	}

	private void ApplySmoothing()
	{
		// The applied mode is remembered, so FixedUpdate reapplies it only when the setting
		// changes.
		_appliedMode = SkyGuardMod.Smoothing;
		TruckBody.Apply(_rb, _appliedMode, RigDrawn());
	}

	// The interpolation most of the player's physics rig uses.
	private static RigidbodyInterpolation RigDrawn()
	{
		var rm = BoneLib.Player.RigManager;
		if (rm == null || rm.physicsRig == null) return RigidbodyInterpolation.Interpolate;
		int off = 0, on = 0, other = 0;
		foreach (Rigidbody r in rm.physicsRig.GetComponentsInChildren<Rigidbody>())
		{
			if (r == null) continue;
			if (r.interpolation == RigidbodyInterpolation.None) off++;
			else if (r.interpolation == RigidbodyInterpolation.Interpolate) on++;
			else other++;
		}
		// A tie goes to Interpolate; otherwise None or the other modes win. For example 10 None, 5
		// Interpolate and 2 other gives None; 1 None, 3 Interpolate and 4 other gives Extrapolate.
		return on < off || on < other ? other > off ? RigidbodyInterpolation.Extrapolate : RigidbodyInterpolation.None : RigidbodyInterpolation.Interpolate;
	}

	private void StopBody()
	{
		if (_rb == null) return;
		TruckBody.Stop(_rb);
		// Clearing the applied mode makes the smoothing apply again when the truck is next driven.
		_appliedMode = (TruckSmoothing)(-1);
	}

	public bool Frozen => _frozen;

	// While the truck is moved in code, every other rigidbody under it is made kinematic and stops colliding,
	// and its "Contact" triggers are switched off; all of it is put back afterwards.
	private void Freeze(bool on)
	{
		// Repeated calls with the same value do nothing, so callers may freeze on every physics
		// step.
		if (on == _frozen) return;
		_frozen = on;
		if (on)
		{
			_thawed.Clear();
			_contacts.Clear();
			_smooth.Clear();
			foreach (Rigidbody r in Root.GetComponentsInChildren<Rigidbody>(true))
			{
				// The truck's own body is left alone, because TruckBody moves it.
				if (r == _rb) continue;
				if (r.detectCollisions)
				{
					// Only bodies this call changed are recorded, so unfreezing leaves bodies that
					// were already kinematic or non-colliding as they were.
					r.detectCollisions = false;
					_quiet.Add(r);
				}
				if (!r.isKinematic)
				{
					r.velocity = Vector3.zero;
					r.angularVelocity = Vector3.zero;
					r.isKinematic = true;
					_thawed.Add(r);
				}
				// interpolation is off while they ride along and is put back afterwards
				if (r.interpolation != RigidbodyInterpolation.None)
				{
					_smooth.Add((r, r.interpolation));
					r.interpolation = RigidbodyInterpolation.None;
				}
			}
			// Enabled triggers on objects named Contact are switched off, whether or not they
			// carry a rigidbody.
			foreach (Collider c in Root.GetComponentsInChildren<Collider>(true))
				if (c.isTrigger && c.enabled && c.gameObject.name == "Contact")
				{
					c.enabled = false;
					_contacts.Add(c);
				}
		}
		else
		{
			// Restores interpolation, then collisions, then dynamics, then triggers; destroyed
			// entries are skipped.
			foreach ((Rigidbody r, RigidbodyInterpolation m) in _smooth)
				if (r != null)
					r.interpolation = m;
			foreach (Rigidbody r in _quiet)
				if (r != null)
					r.detectCollisions = true;
			_quiet.Clear();
			foreach (Rigidbody r in _thawed)
				if (r != null)
					r.isKinematic = false;
			foreach (Collider c in _contacts)
				if (c != null)
					c.enabled = true;
			_thawed.Clear();
			_contacts.Clear();
			_smooth.Clear();
		}
	}

	/// <summary>
	/// The seat is built once per truck and kept for later boardings. It is tied to _rb, so
	/// EnsureBody must run first.
	/// </summary>
	private Seat MakeSeat()
	{
		var go = new GameObject("MK4Seat");
		go.SetActive(false); // set up while inactive, Awake runs once it is switched on
		go.transform.SetParent(_seatMark, false);
		var footLf = new GameObject("FootLf").transform;
		footLf.SetParent(go.transform, false);
		footLf.localPosition = new Vector3(-0.14f, -0.55f, 0.55f); // the pedals: down and a bit forward of the seat
		var footRt = new GameObject("FootRt").transform;
		footRt.SetParent(go.transform, false);
		footRt.localPosition = new Vector3(0.14f, -0.55f, 0.55f);
		var box = go.AddComponent<BoxCollider>();
		box.isTrigger = true;
		box.size = new Vector3(0.5f, .2f, 0.5f);
		var seat = go.AddComponent<Seat>();
		seat.seatRb = _rb;
		seat.footLf = footLf;
		seat.footRt = footRt;
		seat.minSeatBounds = new Vector3(.1f, .05f, .1f);
		seat.maxSeatBounds = new Vector3(.25f, .1f, .2f);
		seat.spineRom = new Vector4(60, 180, 60, 40);
		// no stick axes are handed to the seat
		seat.primaryUpDown = Seat.AxisAssignment.none;
		seat.primaryLeftRight = Seat.AxisAssignment.none;
		seat.secondaryUpDown = Seat.AxisAssignment.none;
		seat.secondaryLeftRight = Seat.AxisAssignment.none;
		// The seat's own unseat action is blocked; getting out goes through holding B and
		// LeaveSeat.
		seat.blockUnseatAction = true;
		go.SetActive(true);
		// move the seat so its butt target sits on the seat mark
		Vector3 mark;
		// If the butt target can't be read, the seat is left where it is.
		try
		{ mark = seat.buttTargetInWorld; }
		catch
		{ mark = go.transform.position; }
		go.transform.position += _seatMark.position - mark;
		return seat;
	}

	/// <summary>Is this hand gripping the handle - close to the bar along the truck's up axis and not past its ends.</summary>
	private bool Grabs(Transform handle, Il2CppSLZ.Marrow.Hand hand, Il2CppSLZ.Marrow.BaseController c)
	{
		// Needs a grip force of at least 0.6. The hand is projected onto a 1.4 m segment centred
		// on the handle along Root.up and clamped to its ends. For example, a hand 1 m straight
		// above the handle is 0.3 m from the top end and counts.
		if (handle == null || hand == null || c == null || c.GetGripForce() < .6f) return false;
		Vector3 up = Root.up;
		Vector3 a = handle.position - up * 0.7f;
		Vector3 b = handle.position + up * 0.7f;
		Vector3 p = hand.transform.position;
		Vector3 ab = b - a;
		float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
		return Vector3.Distance(p, a + ab * t) < GrabRadius;
	}

	/// <summary>
	/// The order matters: freeze the truck, ignore rig collisions, teleport into the seat, then
	/// ingress. Success is judged only by the seat reporting this rig; on failure every change is
	/// undone.
	/// </summary>
	private void Board(Il2CppSLZ.Marrow.RigManager rig)
	{
		// Another player's id in Driver blocks boarding.
		if (Driver != 255 && Driver != TruckNet.MyId)
		{
			Trucks.Notify("Someone else is driving this truck");
			return;
		}
		EnsureBody();
		Freeze(true);
		if (_seat == null)
			_seat = MakeSeat();
		// the rig stops colliding with the cab before it is moved in
		IgnoreRig(rig);
		try
		{ _seat.TeleportRigToSeat(rig); }
		catch (Exception ex)
		{ MelonLogger.Warning("[SkyGuard] TeleportRigToSeat: " + ex.Message); }
		_seat.IngressRig(rig);
		bool inside = _seat.rigManager == rig;
		if (inside)
		{
			CabColliders(false);
			// The ignores are rebuilt with the rig in the seat, taking in whatever the hands hold
			// at that moment.
			IgnoreRig(rig);
			CacheFingers(rig);
		}
		if (!inside)
		{
			UnIgnore();
			CabColliders(true);
			Freeze(false);
			Trucks.Notify("Couldn't get into the truck (see log)");
			return;
		}
		Trucks.Mine = this;
		Driver = TruckNet.MyId;
		_holdB = 0;
		_gas = _brake = _steer = 0;
		// The sim restarts from the current pose with zero inputs and keeps the truck's present
		// roll.
		Sim.Reset(Root.position, Root.rotation);
		Sim.Roll = RollOf(Root.rotation);
		// the radar truck goes back to manual when someone gets in
		if (IsRadar) SetMode(TruckMode.Manual);
		TruckNet.TakeOwnership(Root);
		SendState();
		Trucks.Notify("Right trigger: gas. Left trigger: brake / reverse. Left stick: steer. A: horn. Hold B: get out.");
	}

	private void LeaveSeat(bool teleport)
	{
		// Egress runs only when the seat still holds the rig. Collisions, cab colliders, camera,
		// driver id and turn signals are reset and the new state is sent either way.
		var rig = BoneLib.Player.RigManager;
		if (rig != null && _seat != null && _seat.rigManager == rig)
		{
			try
			{ _seat.EgressRig(true); }
			catch (Exception ex)
			{ MelonLogger.Warning("[SkyGuard] EgressRig: " + ex.Message); }
		}
		UnIgnore();
		CabColliders(true);
		VideoOff();
		Trucks.Mine = null;
		Driver = 255;
		_gas = _steer = 0;
		_brake = 1;
		_turnL = _turnR = false;
		SetTurn();
		// a radar truck left in manual is parked
		if (IsRadar && Mode == TruckMode.Manual) SetMode(TruckMode.Park);
		SendState();
		// The exit spot is moved to the ground that Ground finds when searching from 3 m above the
		// exit mark, then raised 0.1 m; if none is reported, the mark itself is used.
		if (teleport && rig != null && _exitMark != null)
		{
			Vector3 dest = _exitMark.position;
			if (_world.Ground(dest + Vector3.up * 3f, 30f, dest.y + 3f, out Vector3 ground, out _))
				dest = ground + Vector3.up * 0.1f;
			try
			{
				rig.Teleport(dest, true);
			}
			catch (Exception ex)
			{ MelonLogger.Warning("[SkyGuard] Teleport: " + ex.Message); }
		}
	}

	// The truck's solid colliders close to the seat are switched off while someone sits in it.
	private void CabColliders(bool on)
	{
		// Switching off disables each enabled solid collider whose closest point is under 2.2 m
		// from the seat mark and remembers it; switching on re-enables only the remembered ones.
		if (on)
		{
			foreach (Collider c in _cabOff)
				if (c != null)
					c.enabled = true;
			_cabOff.Clear();
		}
		else
		{
			Vector3 at = _seatMark.position;
			foreach (Collider c in Root.GetComponentsInChildren<Collider>(true))
			{
				if (c == null || !c.enabled || c.isTrigger) continue;
				if (Vector3.Distance(c.ClosestPoint(at), at) >= 2.2f) continue;
				c.enabled = false;
				_cabOff.Add(c);
			}
		}
	}

	// The rig, and whatever either hand holds, stops colliding with the truck's colliders around the seat.
	private void IgnoreRig(Il2CppSLZ.Marrow.RigManager rig)
	{
		// Earlier ignores are cleared first, so pairs never pile up across calls.
		UnIgnore();
		if (rig.physicsRig == null) return;
		_cols.Clear();
		Vector3 at = _seatMark.position;
		// Solid truck colliders within 5 m of the seat, enabled or not, are paired with every
		// collider of the rig and of held objects, so the number of pairs is the product of the
		// two counts.
		foreach (Collider c in Root.GetComponentsInChildren<Collider>(true))
			if (c != null && !c.isTrigger && Vector3.Distance(c.ClosestPoint(at), at) < 5f)
				_cols.Add(c);
		var rigCols = new List<Collider>();
		foreach (Collider c in rig.physicsRig.GetComponentsInChildren<Collider>(true))
			rigCols.Add(c);
		foreach (Il2CppSLZ.Marrow.Hand hand in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
		{
			// An error reading one hand's held object is ignored, so the other hand is still
			// handled.
			try
			{
				GameObject held = hand != null ? BoneLib.Player.GetObjectInHand(hand) : null;
				Rigidbody body = held != null ? held.GetComponentInParent<Rigidbody>() : null;
				if (body != null)
					foreach (Collider c in body.GetComponentsInChildren<Collider>(true))
						rigCols.Add(c);
			}
			catch
			{ }
		}
		foreach (Collider a in rigCols)
			foreach (Collider b in _cols)
				if (a != null && b != null)
				{
					Physics.IgnoreCollision(a, b, true);
					_ignored.Add((a, b));
				}
	}

	private void UnIgnore()
	{
		foreach ((Collider a, Collider b) in _ignored)
			if (a != null && b != null)
				Physics.IgnoreCollision(a, b, false);
		_ignored.Clear();
	}

	/// <summary>
	/// Runs the timed ground snap and unfreeze. Then it runs either the driver's controls or a
	/// check for a hand on a door handle, followed by lights, sound and a state resend every 3 s
	/// while this machine drives or leads.
	/// </summary>
	public void Update()
	{
		float dt = Time.deltaTime;
		if (_snapAt > 0f && Time.time > _snapAt)
		{
			_snapAt = 0f;
			SnapToGround();
		}
		if (_unfreezeAt > 0f && Time.time > _unfreezeAt)
		{
			_unfreezeAt = 0f;
			if (!Active && !Remote)
				Freeze(false);
		}
		if (IAmDriver)
			DriverUpdate(dt);
		else if (Trucks.Mine == null && !Remote && Driver == 255 && Mathf.Abs(Sim.Speed) < 1.5f && BoneLib.Player.RigManager != null)
		{
			if (Grabs(_handleL, BoneLib.Player.LeftHand, BoneLib.Player.LeftController) || Grabs(_handleR, BoneLib.Player.LeftHand, BoneLib.Player.LeftController)
				|| Grabs(_handleL, BoneLib.Player.RightHand, BoneLib.Player.RightController) || Grabs(_handleR, BoneLib.Player.RightHand, BoneLib.Player.RightController))
			{
				Board(BoneLib.Player.RigManager);
				// The rest of this frame is skipped once boarding has been tried.
				return;
			}
		}
		bool moving = Mathf.Abs(Sim.Speed) > 0.05f;
		// A truck that has come to rest with nobody driving or leading is handed back to physics.
		if (!IAmDriver && !IRunFollow && !moving && _frozen && !Remote)
		{
			StopBody();
			Freeze(false);
		}
		Autos();
		Sound(dt);
		if (Time.unscaledTime > _sendState)
		{
			_sendState = Time.unscaledTime + 3f;
			if (IAmDriver || IRunFollow)
				SendState();
		}
	}

	/// <summary>
	/// Maps the Euler z angle from 0 to 360 into -180 to 180, so 350 becomes -10.
	/// </summary>
	private static float RollOf(Quaternion q)
	{
		float z = q.eulerAngles.z;
		return z > 180f ? z - 360f : z;
	}

	// The index fingertips of the avatar, which press the tablet's buttons.
	private void CacheFingers(Il2CppSLZ.Marrow.RigManager rig)
	{
		// Both tips are cleared first, so without an avatar TouchHand falls back on hand
		// positions.
		_tipL = _tipR = null;
		try
		{
			Animator animator = rig.avatar != null ? rig.avatar.animator : null;
			if (animator == null) return;
			_tipL = animator.GetBoneTransform(HumanBodyBones.LeftIndexDistal);
			_tipR = animator.GetBoneTransform(HumanBodyBones.RightIndexDistal);
		}
		catch
		{ }
	}

	// Settles a truck nobody drives onto the ground under it, unless that is more than a few metres away.
	private void SnapToGround()
	{
		// Runs only for an idle, locally owned truck that nobody drives.
		if (Active || Remote || Driver != 255) return;
		Vector3 pos = Root.position;
		Quaternion rot = Root.rotation;
		Sim.Reset(pos, rot);
		// If Settle finds no footing, the truck stays where it is.
		if (!Sim.Settle(_world)) return;
		// Already within 3 cm of the ground and nearly level, so nothing moves.
		if (Mathf.Abs(Sim.Pos.y - pos.y) < 0.03f && Mathf.Abs(Sim.Pitch) + Mathf.Abs(Sim.Roll) < 0.5f) return;
		// A drop or rise over 6 m is refused, and the sim is put back to the current pose.
		if (Mathf.Abs(Sim.Pos.y - pos.y) > 6f)
		{
			Sim.Reset(pos, rot);
			return;
		}
		// Freezing stops the loose parts from being flung by the jump; Update unfreezes 0.3 s
		// later if the truck is still idle.
		Freeze(true);
		Root.SetPositionAndRotation(Sim.Pos, Sim.Rot);
		_unfreezeAt = Time.time + 0.3f;
	}

	/// <summary>
	/// A hand on the rim overrides the stick, and the result is clamped to ±270°. Without hands the
	/// wheel moves toward stick × 270 at 500°/s, or at 420°/s when the stick is centred. For
	/// example, stick 0.5 targets 135°.
	/// </summary>
	private void UpdateWheel(float stick, float dt)
	{
		bool held = false;
		HandOnWheel(BoneLib.Player.LeftHand, BoneLib.Player.LeftController, ref _gripL, ref _gripVecL, ref held);
		HandOnWheel(BoneLib.Player.RightHand, BoneLib.Player.RightController, ref _gripR, ref _gripVecR, ref held);
		if (held)
		{
			_wheelDeg = Mathf.Clamp(_wheelDeg, -MaxWheel, MaxWheel);
			return;
		}
		_wheelDeg = Mathf.MoveTowards(_wheelDeg, stick * MaxWheel, (Mathf.Abs(stick) > 0.01f ? 500f : 420f) * dt);
	}

	// A hand gripping near the rim turns the wheel by the angle it moves through around the column.
	private void HandOnWheel(Il2CppSLZ.Marrow.Hand hand, Il2CppSLZ.Marrow.BaseController c, ref bool on, ref Vector3 last, ref bool held)
	{
		// A grip starts only with grip force over 0.5, the hand within 0.13 m of the rim radius
		// and within 0.14 m of the wheel plane; that first frame only records the radial vector.
		// It ends when grip drops, the hand reaches the column axis, or the hand goes 0.3 m beyond
		// the rim.
		if (hand == null || c == null)
		{
			on = false;
			return;
		}
		Vector3 axis = _column.forward;
		Vector3 off = hand.transform.position - _column.position;
		float along = Vector3.Dot(off, axis);
		Vector3 radial = off - axis * along;
		float r = radial.magnitude;
		if (!(c.GetGripForce() > 0.5f) || r < 0.03f)
		{
			on = false;
			return;
		}
		if (!on)
		{
			if (Mathf.Abs(r - _rim) > 0.13f || Mathf.Abs(along) > 0.14f) return;
			on = true;
			last = radial;
			return;
		}
		if (r > _rim + 0.3f)
		{
			on = false;
			return;
		}
		// The signed angle about the column between the last and the current radial vectors, so
		// one full circle of the hand adds 360°.
		_wheelDeg += Vector3.SignedAngle(last, radial, axis);
		last = radial;
		held = true;
	}

	private void VideoOff()
	{
		if (_cam != null)
			_cam.enabled = false;
		_shot = false;
	}

	// The camera renders a single frame now and then; the strip over the screen shows speed, gear and feed.
	private void VideoUpdate()
	{
		// A camera turned on in the previous call is turned off again, so each shot renders a
		// single frame.
		if (_shot)
		{
			_cam.enabled = false;
			_shot = false;
		}
		// Reverse always shows the rear feed.
		int feed = Sim.ReverseOn ? 1 : _feed;
		if (Time.unscaledTime >= _nextShot)
		{
			// Keeps a steady 15-per-second cadence but never falls more than one shot behind, so a
			// long stall does not cause a burst.
			_nextShot = Mathf.Max(_nextShot + ShotEvery, Time.unscaledTime - ShotEvery);
			Transform at = _feeds[feed];
			if (at != null)
			{
				Quaternion look = at.rotation;
				// The radar's target feed looks at a point 3 m above the nearest launcher within
				// 1500, or 20 m ahead of the truck if there is none.
				if (feed == 6 && IsRadar)
				{
					Truck launcher = Trucks.NearestLauncher(Root.position, 1500f);
					look = Quaternion.LookRotation((launcher != null ? launcher.Root.position + Vector3.up * 3f : at.position + Root.forward * 20f) - at.position, Vector3.up);
				}
				_cam.transform.SetPositionAndRotation(at.position, look);
				_cam.enabled = true;
				_shot = true;
			}
		}
		// The strip is rebuilt four times a second and redrawn only when its text changes. For
		// example, 12.5 m/s forward on the front feed gives ' 45 KM/H D  FRONT'.
		if (Time.unscaledTime < _nextVideo) return;
		_nextVideo = Time.unscaledTime + 0.25f;
		int kmh = Mathf.RoundToInt(Mathf.Abs(Sim.Speed) * 3.6f);
		// Shows R while reversing and D above 0.1 m/s, otherwise N, so rolling backward without
		// reverse reads N.
		char gear = Sim.ReverseOn ? 'R' : Sim.Speed > 0.1f ? 'D' : 'N';
		string line = $"{kmh,3} KM/H {gear}  {_feedNames[feed]}";
		if (line == _videoDrawn) return;
		_videoDrawn = line;
		_video.Clear();
		_video.Fill(0, 0, _video.W, _video.H, new Color32(0, 0, 0, 170));
		_video.Text(line, 8, 17, White, 2);
		_video.Show();
	}

	/// <summary>
	/// Removes the dead zone and stretches the rest back to full range: 0.05 gives 0, 0.55 gives
	/// 0.5 and 1 gives 1.
	/// </summary>
	private static float Dead(float v) => Mathf.Abs(v) < DeadZone ? 0f : (v - Mathf.Sign(v) * DeadZone) / 0.9f;

	private void DriverUpdate(float dt)
	{
		var rig = BoneLib.Player.RigManager;
		var left = BoneLib.Player.LeftController;
		var right = BoneLib.Player.RightController;
		if (rig == null || left == null || right == null) return;
		// If the seat no longer holds the rig, the player is taken out.
		if (_seat == null || _seat.rigManager != rig)
		{
			LeaveSeat(false);
			return;
		}
		bool can = CanDrive(out _message);
		_canDrive = can;
		// Pedals are eased toward the triggers with k = 1 − e^(−10·dt), about 0.15 at 60 fps, so a
		// full press reaches 95% in about 0.3 s.
		float k = 1f - Mathf.Exp(-10f * dt);
		// Gas stays at zero while CanDrive fails, and with the truck nearly stopped the brake
		// input is dropped as well.
		float gas = can ? Mathf.Clamp01(right.GetPrimaryInteractionButtonAxis()) : 0f;
		float brake = Mathf.Clamp01(left.GetPrimaryInteractionButtonAxis());
		if (!can && Mathf.Abs(Sim.Speed) < 0.1f)
			brake = 0f;
		_gas = Mathf.Lerp(_gas, gas, k);
		_brake = Mathf.Lerp(_brake, brake, k);
		UpdateWheel(Dead(left.GetThumbStickAxis().x), dt);
		_steer = _wheelDeg / MaxWheel;
		// the right stick flicked left or right works the turn signals
		float flick = right.GetThumbStickAxis().x;
		if (Mathf.Abs(flick) < 0.3f)
			_stickArmed = true;
		// A flick toggles one side and clears the other.
		if (_stickArmed && Mathf.Abs(flick) > 0.75f)
		{
			_stickArmed = false;
			if (flick < 0f)
			{
				_turnL = !_turnL;
				_turnR = false;
			}
			else
			{
				_turnR = !_turnR;
				_turnL = false;
			}
			SetTurn();
			SendState();
		}
		// The horn sounds once per press, not on every frame it is held.
		if (right.GetAButton())
		{
			if (!_hornDown)
				Horn();
			_hornDown = true;
		}
		else
			_hornDown = false;
		TabletUpdate();
		VideoUpdate();
		// B must be held without a break; letting go restarts the count.
		_holdB = right.GetBButton() ? _holdB + dt : 0f;
		if (_holdB >= ExitHold)
		{
			_holdB = 0f;
			LeaveSeat(true);
		}
	}

	private static void Haptics(Il2CppSLZ.Marrow.BaseController c, float s)
	{
		// Controller errors are swallowed, so a failed buzz never interrupts a button press.
		try
		{
			if (c is not null)
				c.HapticAction(0f, s, 80f, 0.8f);
		}
		catch
		{ }
	}

	private void Toggle(Transform gate, params Transform[] also)
	{
		// The new state comes from the first gate and is copied to the others, so HEAD sets the
		// tail lights to match even if they differed.
		bool on = !gate.gameObject.activeSelf;
		gate.gameObject.SetActive(on);
		foreach (Transform t in also)
			t.gameObject.SetActive(on);
	}

	private void Press(string name)
	{
		// Radar and crane buttons reach the nearest truck of that type within 1500 when this truck
		// is not one; lights and cameras act only on this truck.
		Truck radar = IsRadar ? this : Trucks.NearestRadar(Root.position, 1500f);
		Truck launcher = !IsRadar ? this : Trucks.NearestLauncher(Root.position, 1500f);
		switch (name)
		{
			case "HEAD": Toggle(_gHead, _gTail); break;
			case "HIGH": Toggle(_gHigh); break;
			case "BEACON": Toggle(_gBeacon); break;
			case "HAZARD": Toggle(_gHaz); break;
			case "CAB": Toggle(_gCab); break;
			case "HORN": Horn(); break;
			case "C.FRONT": _feed = 0; break;
			case "C.REAR": _feed = 1; break;
			case "C.LEFT": _feed = 2; break;
			case "C.RIGHT": _feed = 3; break;
			case "C.TOP": _feed = 4; break;
			case "C.A": _feed = 5; break;
			case "C.B": _feed = 6; break;
			case "LEFT":
				_turnL = !_turnL;
				_turnR = false;
				SetTurn();
				break;
			case "RIGHT":
				_turnR = !_turnR;
				_turnL = false;
				SetTurn();
				break;
			case "RADAR":
				if (radar != null) radar.ToggleRadar();
				else Say("NO RADAR TRUCK");
				break;
			case "MANUAL":
				if (radar != null) radar.SetMode(TruckMode.Manual);
				else Say("NO RADAR TRUCK");
				break;
			case "FOLLOW":
				if (radar != null) radar.SetMode(TruckMode.Follow);
				else Say("NO RADAR TRUCK");
				break;
			case "PARK":
				if (radar != null) radar.SetMode(TruckMode.Park);
				else Say("NO RADAR TRUCK");
				break;
			case "DEPLOY":
				if (launcher != null) launcher.Crane(false);
				else Say("NO LAUNCHER TRUCK");
				break;
			case "STOW":
				if (launcher != null) launcher.Crane(true);
				else Say("NO LAUNCHER TRUCK");
				break;
		}
		// State is sent after every press, camera buttons included.
		SendState();
	}

	public void Crane(bool stow)
	{
		// Refused above 0.2 m/s or when the crane layer is not in the state being left. The move
		// itself starts by invoking the UltEvent holder on Send_CrStow or Send_CrDeploy.
		if (Mathf.Abs(Sim.Speed) > 0.2f)
		{
			Say("STOP THE TRUCK FIRST");
			return;
		}
		AnimatorStateInfo state = _anim.GetCurrentAnimatorStateInfo(_craneLayer);
		if (!state.IsName(stow ? "Deployed" : "Stowed"))
		{
			Say(stow ? "ALREADY STOWED" : "ALREADY DEPLOYED");
			return;
		}
		Transform send = Deep(stow ? "Send_CrStow" : "Send_CrDeploy");
		var holder = send != null ? send.GetComponent<Il2CppUltEvents.UltEventHolder>() : null;
		if (holder == null)
		{
			MelonLogger.Warning("[SkyGuard] crane event not found");
			return;
		}
		holder.Invoke();
		Say(stow ? "STOWING CONSOLE" : "DEPLOYING CONSOLE");
	}

	private void Say(string msg) => Trucks.Say(msg);

	public void ToggleRadar()
	{
		if (!IsRadar) return;
		if (Mathf.Abs(Sim.Speed) > 0.2f)
		{
			Say("STOP THE RADAR TRUCK");
			return;
		}
		// Raising the radar while it follows puts the truck in Park first.
		if (!WantsRadarUp && Mode == TruckMode.Follow)
			SetMode(TruckMode.Park);
		// Flips the requested state; the animator then moves between the states that RadarUp and
		// RadarStowed read.
		_anim.SetBool("Deploy", !WantsRadarUp);
		SendState();
	}

	public void SetMode(TruckMode m)
	{
		if (!IsRadar) return;
		// Follow needs the local player out of the cab, the truck drivable and no other driver. It
		// then sets up the body, restarts the sim and the follow logic from the current pose, and
		// makes this machine the leader and the network owner.
		if (m == TruckMode.Follow)
		{
			if (IAmDriver)
			{
				Say("GET OUT FIRST: IT DRIVES ITSELF");
				return;
			}
			if (!CanDrive(out string why))
			{
				Say(why);
				return;
			}
			if (Driver != 255 && Driver != TruckNet.MyId)
			{
				Say("SOMEONE ELSE IS DRIVING");
				return;
			}
			EnsureBody();
			Freeze(true);
			Sim.Reset(Root.position, Root.rotation);
			Sim.Roll = RollOf(Root.rotation);
			_brain.Restart();
			// Follow mode always uses interpolation, whatever the smoothing setting.
			TruckBody.Apply(_rb, TruckSmoothing.Interpolate, RigidbodyInterpolation.Interpolate);
			Leader = TruckNet.MyId;
			TruckNet.TakeOwnership(Root);
		}
		else if (Leader == TruckNet.MyId)
			Leader = 255;
		Mode = m;
		SendState();
	}

	private void Horn()
	{
		// Cycling the object off and on lets a new press interrupt a running horn. Autos switches
		// it off 1.2 s later, and the flag goes out with the next pose.
		_hornGo.SetActive(false);
		_hornGo.SetActive(true);
		_hornOff = Time.unscaledTime + 1.2f;
		_hornFlag = true;
	}

	private void SetTurn()
	{
		_gTurnL.gameObject.SetActive(_turnL);
		_gTurnR.gameObject.SetActive(_turnR);
	}

	// Brake and reverse lights, the horn running out, and the turn signal cancelling once the wheel comes back.
	private void Autos()
	{
		// An idle local truck shows neither brake nor reverse, while a remote one keeps the flags
		// from its last pose.
		if (!Active && !Remote)
		{
			Sim.BrakeOn = false;
			Sim.ReverseOn = false;
		}
		// The driver also gets brake lights while standing still with the pedal over 0.1.
		bool brakeLit = Sim.BrakeOn || (IAmDriver && Mathf.Abs(Sim.Speed) < 0.05f && _brake > 0.1f);
		if (_gBrake.gameObject.activeSelf != brakeLit)
			_gBrake.gameObject.SetActive(brakeLit);
		if (_gRev.gameObject.activeSelf != Sim.ReverseOn)
			_gRev.gameObject.SetActive(Sim.ReverseOn);
		if (Time.unscaledTime > _hornOff && _hornGo.activeSelf)
			_hornGo.SetActive(false);
		// A signal cancels only after the wheel went past 0.4 of lock, which arms it, and then
		// came back under 0.1.
		if ((_turnL || _turnR) && IAmDriver)
		{
			if (Mathf.Abs(_steer) > 0.4f)
			{
				_turnArmed = true;
				return;
			}
			if (_turnArmed && Mathf.Abs(_steer) < 0.1f)
			{
				_turnArmed = false;
				_turnL = _turnR = false;
				SetTurn();
				SendState();
			}
		}
	}

	private void Sound(float dt)
	{
		// The engine runs while the truck is driven, led, remote or moving over 0.3 m/s.
		bool on = IAmDriver || IRunFollow || Remote || Mathf.Abs(Sim.Speed) > 0.3f;
		if (_engineGo.activeSelf != on)
			_engineGo.SetActive(on);
		if (!on) return;
		float load = Mathf.Abs(Sim.Speed) / Sim.S.MaxSpeed;
		// Pitch adds a sawtooth that wraps every 6.5 m/s to the load. For example, at 9.75 m/s
		// with MaxSpeed 20, gear 0.5 and load 0.49 give a target of about 1.1, approached at a
		// rate of 6 per second.
		float gear = Mathf.Repeat(Mathf.Abs(Sim.Speed) / 6.5f, 1f);
		_engine.pitch = Mathf.Lerp(_engine.pitch, 0.7f + 0.45f * gear + 0.35f * load, 1f - Mathf.Exp(-6f * dt));
		// Volume runs from 0.3 to 0.6 with the larger of load and gas.
		_engine.volume = 0.3f + 0.3f * Mathf.Max(load, _gas);
	}

	public void FixedUpdate()
	{
		// Three cases: remote trucks ease toward the last pose; driven or led trucks step the sim
		// and move the body; anything else is left to physics.
		float dt = Time.fixedDeltaTime;
		if (Remote)
		{
			_netAge += dt;
			EnsureBody();
			Freeze(true);
			_rb.isKinematic = true;
			float k = 1f - Mathf.Exp(-12f * dt);
			// The pose is extrapolated along its heading by speed times its age, capped at 0.3 s,
			// then approached with k = 1 − e^(−12·dt).
			Vector3 target = _netPos + _netRot * Vector3.forward * (_netSpeed * Mathf.Min(_netAge, 0.3f));
			_rb.MovePosition(Vector3.Lerp(_rb.position, target, k));
			_rb.MoveRotation(Quaternion.Slerp(_rb.rotation, _netRot, k));
			Sim.Speed = _netSpeed;
			Sim.Pos = _rb.position;
			// After 2 s without poses the truck stops being remote, and the sim restarts from
			// where it stands.
			if (_netAge >= 2f)
			{
				Sim.Speed = 0f;
				Sim.Reset(Root.position, Root.rotation);
			}
			return;
		}
		if (!Active) return;
		EnsureBody();
		if (IAmDriver && _appliedMode != SkyGuardMod.Smoothing)
			ApplySmoothing();
		// The defaults when nobody gives input are full brake, no gas and no steering, so a
		// coasting truck slows down.
		float gas = 0f, brake = 1f, steer = 0f;
		Sim.AllowReverse = IAmDriver && _canDrive;
		if (IAmDriver)
		{
			gas = _gas;
			brake = _brake;
			steer = _steer;
		}
		else if (IRunFollow)
		{
			Transform head = BoneLib.Player.Head;
			if (head == null) return;
			// The head list, local head first and then other players, is rebuilt five times a
			// second; between rebuilds only the local head is refreshed.
			if (Time.time > _nextPeople || _people.Count == 0)
			{
				_nextPeople = Time.time + 0.2f;
				_people.Clear();
				_people.Add(head.position);
				foreach (Vector3 p in FusionPlayers.Heads())
					_people.Add(p);
			}
			else
				_people[0] = head.position;
			_brain.Think(head.position, _people, Sim, dt, _world, out gas, out brake, out steer);
			_brake = brake;
		}
		// A driver blocked by CanDrive while standing still is held in place instead of stepping
		// the sim.
		if (IAmDriver && !_canDrive && Mathf.Abs(Sim.Speed) < 0.05f)
		{
			Sim.Speed = 0f;
			if (!_rb.isKinematic)
				TruckBody.Move(_rb, Root.position, Root.rotation, dt);
			return;
		}
		Sim.Step(gas, brake, steer, dt, _world);
		// A NaN, a vertical jump over 50 m or any jump over 20 m from the root resets the sim to
		// the root and skips the move.
		if (float.IsNaN(Sim.Pos.x + Sim.Pos.y + Sim.Pos.z + Sim.Speed + Sim.Yaw) || Mathf.Abs(Sim.Pos.y - Root.position.y) > 50f || (Sim.Pos - Root.position).sqrMagnitude > 400f)
		{
			MelonLogger.Warning($"[SkyGuard] {Root.name}: position went wrong ({Sim.Pos}, speed {Sim.Speed}): stopped");
			Sim.Reset(Root.position, Root.rotation);
			return;
		}
		TruckBody.Move(_rb, Sim.Pos, Sim.Rot, dt);
		_sendPose -= dt;
		// Poses go out every 0.05 s in a lobby. The flag bits are 1 brake, 2 reverse and 4 horn,
		// and the horn flag is cleared once sent.
		if (_sendPose <= 0f && TruckNet.InLobby)
		{
			_sendPose = 0.05f;
			byte flags = (byte)((Sim.BrakeOn ? 1 : 0) | (Sim.ReverseOn ? 2 : 0) | (_hornFlag ? 4 : 0));
			_hornFlag = false;
			TruckNet.SendPose(Root, IsRadar, Sim.Pos, Sim.Rot, Sim.Speed, Sim.Steer, flags);
		}
	}

	public void LateUpdate()
	{
		float SpinDeg(float r) => Sim.Spin / r * Mathf.Rad2Deg;

		// Remote trucks advance the spin from the received speed, since their sim is not stepped.
		if (Remote)
			Sim.Spin += Sim.Speed * Time.deltaTime;
		// Wheels are reposed only when spin or steer has changed.
		if (Sim.Spin != _spinDrawn || Sim.Steer != _steerDrawn)
		{
			_spinDrawn = Sim.Spin;
			_steerDrawn = Sim.Steer;
			foreach (WheelPart w in _wheels)
			{
				if (w.T == null) continue;
				// Rest × steer about Up (steering wheels only) × spin about Axle, where the spin
				// in radians is Spin / radius. For example, Spin 0.74 on a 0.74 wheel gives 1 rad,
				// about 57°.
				w.T.localRotation = w.Rest * (w.Steers ? Quaternion.AngleAxis(Sim.Steer, w.Up) : Quaternion.identity) * Quaternion.AngleAxis(SpinDeg(w.Radius), w.Axle);
			}
		}
		// Other machines derive the steering wheel from the sim's angle, so 17.5° of a 35° maximum
		// gives 135°.
		float wheel = IAmDriver ? _wheelDeg : Sim.Steer / Sim.S.MaxSteer * MaxWheel;
		if (_steerWheel != null && wheel != _wheelDrawn)
		{
			_wheelDrawn = wheel;
			_steerWheel.localRotation = _wheelRest * Quaternion.AngleAxis(wheel, _wheelAxis);
		}
	}

	private void TouchHand(int i, Il2CppSLZ.Marrow.Hand hand)
	{
		// Uses the fingertip when known, otherwise the hand with a wider 0.09 radius.
		Transform tip = i == 0 ? _tipL : _tipR;
		bool hasTip = tip != null;
		Vector3 at = hasTip ? tip.position : hand.transform.position;
		Vector3 local = _tabletQuad.InverseTransformPoint(at);
		// Tablet-quad coordinates shifted by 0.5 so the face spans 0 to 1; −z is the distance in
		// front of it. A non-empty result is a button name, which clicks, buzzes and goes to
		// Press.
		string pressed = _touch.Step(i, local.x + 0.5f, local.y + 0.5f, -local.z, hasTip ? 0.03f : 0.09f, Time.unscaledTime);
		if (pressed == "") return;
		_clickGo.SetActive(false);
		_clickGo.SetActive(true);
		Haptics(i == 0 ? BoneLib.Player.LeftController : BoneLib.Player.RightController, 0.06f);
		Press(pressed);
	}

	private bool Lit(string n)
	{
		// Names match Press. Radar and crane buttons report the nearest truck of that type when
		// this truck is not one.
		Truck radar = IsRadar ? this : Trucks.NearestRadar(Root.position, 1500f);
		switch (n)
		{
			case "HEAD": return _gHead.gameObject.activeSelf;
			case "HIGH": return _gHigh.gameObject.activeSelf;
			case "BEACON": return _gBeacon.gameObject.activeSelf;
			case "HAZARD": return _gHaz.gameObject.activeSelf;
			case "CAB": return _gCab.gameObject.activeSelf;
			case "LEFT": return _turnL;
			case "RIGHT": return _turnR;
			case "C.FRONT": return _feed == 0;
			case "C.REAR": return _feed == 1;
			case "C.LEFT": return _feed == 2;
			case "C.RIGHT": return _feed == 3;
			case "C.TOP": return _feed == 4;
			case "C.A": return _feed == 5;
			case "C.B": return _feed == 6;
			case "RADAR": return radar != null && radar.WantsRadarUp;
			case "MANUAL": return radar != null && radar.Mode == TruckMode.Manual;
			case "FOLLOW": return radar != null && radar.Mode == TruckMode.Follow;
			case "PARK": return radar != null && radar.Mode == TruckMode.Park;
			case "STOW":
			{
				Truck launcher = IsRadar ? Trucks.NearestLauncher(Root.position, 1500f) : this;
				return launcher != null && launcher.ConsoleStowed;
			}
			case "DEPLOY":
			{
				Truck launcher = IsRadar ? Trucks.NearestLauncher(Root.position, 1500f) : this;
				return launcher != null && launcher.ConsoleDeployed;
			}
			default: return false;
		}
	}

	public bool ConsoleStowed => !IsRadar && _anim.GetCurrentAnimatorStateInfo(_craneLayer).IsName("Stowed");
	public bool ConsoleDeployed => !IsRadar && _anim.GetCurrentAnimatorStateInfo(_craneLayer).IsName("Deployed");

	private string Status(out Color32 col)
	{
		// In order: a recent shared message in amber, then this truck's CanDrive message, then a
		// lost follow radar, both in red; otherwise READY in green.
		Truck radar = IsRadar ? this : Trucks.NearestRadar(Root.position, 1500f);
		col = Red;
		if (Time.unscaledTime < Trucks.SaidUntil)
		{
			col = Amber;
			return Trucks.Said;
		}
		if (!string.IsNullOrEmpty(_message))
			return _message;
		if (radar != null && radar.Lost)
			return "LOST CONTACT " + radar.LostWhy;
		col = Green;
		return "READY TO DRIVE";
	}

	// The tablet is redrawn only when its status line, a lit button or a hovered button has changed.
	private void TabletUpdate()
	{
		if (BoneLib.Player.LeftHand != null)
			TouchHand(0, BoneLib.Player.LeftHand);
		if (BoneLib.Player.RightHand != null)
			TouchHand(1, BoneLib.Player.RightHand);
		// Touch runs every frame, the redraw check ten times a second.
		if (Time.unscaledTime < _nextTab) return;
		_nextTab = Time.unscaledTime + 0.1f;
		string status = Status(out Color32 col);
		// The key joins the status, one digit per button's lit state and both hovered names, so
		// any visible change alters it.
		_key.Clear().Append(status);
		foreach (string[] row in TabletTouch.Grid)
			foreach (string b in row)
				if (b != "")
					_key.Append(Lit(b) ? '1' : '0');
		_key.Append(_touch.Hover[0]).Append('/').Append(_touch.Hover[1]);
		string key = _key.ToString();
		if (key == _drawn) return;
		_drawn = key;
		Canvas c = _tablet;
		c.Clear();
		c.Fill(0, 0, c.W, c.H, new Color32(14, 18, 24, 255));
		c.Text(status.Length > 22 ? status.Substring(0, 22) : status, 10, 284, col, 2);
		int cw = 90;
		int ch = 65;
		// A 4 by 6 grid of 90 × 65 cells: x = column × 90 + 5 and y = 260 − (row + 1) × 65 + 5, so
		// row 0 sits at y 200 and row 3 at y 5.
		for (int r = 0; r < 4; r++)
			for (int k = 0; k < 6; k++)
			{
				string b = TabletTouch.Grid[r][k];
				if (b == "") continue;
				int x = k * cw + 5;
				int y = 260 - (r + 1) * ch + 5;
				bool lit = Lit(b);
				bool hover = b == _touch.Hover[0] || b == _touch.Hover[1];
				c.Fill(x, y, cw - 10, ch - 10, hover ? new Color32(120, 170, 230, 255) : lit ? new Color32(200, 120, 20, 255) : new Color32(36, 48, 64, 255));
				// C.A and C.B show this truck's slot names, and other C. names drop the prefix;
				// labels are cut to 6 characters and centred at 12 px per character.
				string label = b == "C.A" ? _feedNames[5] : b == "C.B" ? _feedNames[6] : b.StartsWith("C.") ? b.Substring(2) : b;
				if (label.Length > 6)
					label = label.Substring(0, 6);
				int width = label.Length * 12;
				c.Text(label, x + (cw - 10 - width) / 2, y + ch / 2 + 7, White, 2);
			}
		c.Show();
	}

	private void SendState()
	{
		if (!TruckNet.InLobby) return;
		// Light bits are 0 head, 1 high, 2 beacon, 3 hazard, 4 cab, 5 left and 6 right; tail,
		// brake and reverse are not part of this message.
		byte lights = 0;
		void Bit(Transform t, int i)
		{
			if (t.gameObject.activeSelf)
				lights |= (byte)(1 << i);
		}
		Bit(_gHead, 0);
		Bit(_gHigh, 1);
		Bit(_gBeacon, 2);
		Bit(_gHaz, 3);
		Bit(_gCab, 4);
		Bit(_gTurnL, 5);
		Bit(_gTurnR, 6);
		TruckNet.SendState(Root, IsRadar, (byte)Mode, lights, WantsRadarUp, Driver, Leader);
	}

	public void OnPose(Vector3 pos, Quaternion rot, float speed, float steer, byte flags)
	{
		// Ignored while this machine drives or leads. Resetting _netAge makes the truck Remote,
		// and FixedUpdate then follows the pose.
		if (IAmDriver || IRunFollow) return;
		_netPos = pos;
		_netRot = rot;
		_netSpeed = speed;
		_netAge = 0f;
		Sim.Steer = steer;
		Sim.BrakeOn = (flags & 1) != 0;
		Sim.ReverseOn = (flags & 2) != 0;
		// The horn plays here without setting _hornFlag, so it is not sent on again.
		if ((flags & 4) != 0)
		{
			_hornGo.SetActive(false);
			_hornGo.SetActive(true);
			_hornOff = Time.unscaledTime + 1.2f;
		}
	}

	public void OnState(byte mode, byte lights, bool radarUp, byte driver, byte leader)
	{
		void Set(Transform t, int i)
		{
			bool on = (lights & (1 << i)) != 0;
			if (t.gameObject.activeSelf != on)
				t.gameObject.SetActive(on);
		}
		// While driving here, a state that names another driver is dropped.
		if (IAmDriver && driver != TruckNet.MyId) return;
		Mode = (TruckMode)mode;
		Driver = driver;
		Leader = leader;
		Set(_gHead, 0);
		// The tail lights follow the head bit.
		Set(_gTail, 0);
		Set(_gHigh, 1);
		Set(_gBeacon, 2);
		Set(_gHaz, 3);
		Set(_gCab, 4);
		Set(_gTurnL, 5);
		Set(_gTurnR, 6);
		if (IsRadar && _anim.GetBool("Deploy") != radarUp)
			_anim.SetBool("Deploy", radarUp);
	}

	/// <summary>
	/// An id of 0 never matches.
	/// </summary>
	public static bool Same(Truck t, ushort id) => id != 0 && TruckNet.IdOf(t.Root) == id;
}
