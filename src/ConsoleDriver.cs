/*
 * Runs one launcher console each frame: Update reads the animator and the physical deck controls
 * (sticks, range knob, button caps), keeps the event log, handles the CLEAR, VIDEO and MK4 truck
 * buttons, and redraws one overlay panel per 50 ms tick. LateUpdate then bends rounds fired at a
 * manual target onto the ground point at the set range, sweeps each flown segment for a hit,
 * records map paths, and poses the ghost and video cameras. Update and LateUpdate share state:
 * _rangeM feeds TargetPoint, Track opens and closes per-rig flights that LateUpdate corrects, and
 * _lines holds the log the log panel prints. MK4 consoles add more gates: truck freeze, crane
 * state, the radar-truck link, and LiveMk4, which decides which MK4 console counts as near.
 * Dispose tears down the video clone and every canvas.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Bonelab;
using UnityEngine;

namespace SkyGuard;

// The live console: reads the deck controls, corrects manual rounds and draws
// the mod's overlay screens relative to the launcher root.
internal sealed class ConsoleDriver
{
    // ---- console-local, independent of crate pose ----
    private const float MapHalf = 3400f;
    /// <summary>
    /// Contacts farther than this from the launcher are dropped from the radar. The radar plots
    /// with a 4080 m half-width, so a contact 4000 m out along x lands at (4000/4080·0.5+0.5)·192 ≈
    /// 190 px, just inside the 192 px edge.
    /// </summary>
    private const float RadarRange = 4000f;
    /// <summary>
    /// When the head is within this distance of the console, the animator's Near bool is set, and
    /// Update draws no panels without it.
    /// </summary>
    private const float Near = 15f;      // browse proximity
    /// <summary>
    /// Elev returns this minus the signed box z angle, so a box z of 0 reads as 33.109 degrees of
    /// elevation.
    /// </summary>
    private const float Tilt = 33.109f;
    private const float YawRate = 20f, ElevRate = 10f;
    private const float YawMax = 135f;

    /// <summary>
    /// Launcher root. Every overlay position is measured in its local frame, and Gone watches it.
    /// </summary>
    public readonly Transform Root;

    /// <summary>
    /// _anim is the launcher animator that carries Power, Near, Range, Zoom, CamSel, LastTube,
    /// Flying and Manual; _con is the console animator, whose layer-0 On state ends booting.
    /// </summary>
    private readonly Animator _anim, _con;
    private readonly Transform _turret, _box, _stickL, _stickR, _knobRange, _manual;
    private readonly Transform _ghostCam, _ghostPip, _aimGate, _aimMode, _mastMode, _mastCam;
    private readonly Transform _clearCap, _videoCap, _radarSweep;
    /// <summary>
    /// Rest rotations are captured in the constructor. Stick and knob deflections are measured
    /// against them, so the controls must be at rest when the driver is built.
    /// </summary>
    private readonly Quaternion _restL, _restR, _knobRest;
    private readonly Canvas _radar, _map, _status, _log, _main;
    /// <summary>
    /// One entry per tube, Rig1 to Rig4, indexed as LastTube − 1.
    /// </summary>
    private readonly RigState[] _rigs = new RigState[4];
    /// <summary>
    /// The newest nine log lines; Log drops the oldest.
    /// </summary>
    private readonly List<string> _lines = new();
    /// <summary>
    /// Detonation points with the time they happened, drawn as growing rings on the map for 20 s.
    /// </summary>
    private readonly List<(Vector3 pos, float t)> _booms = new();
    /// <summary>
    /// Stays at 800 until the first Update sets it from the knob or from RangeBins.
    /// </summary>
    private float _rangeM = 800f;
    /// <summary>
    /// _wasLoaded starts at 4, so a first reading of four loaded rounds logs nothing.
    /// _noSpectatorLogged is static, so the missing-camera warning is written once across all
    /// consoles.
    /// </summary>
    private float _next; private int _step; private bool _clearDown, _videoDown, _video, _wasPower, _wasArmed; private readonly Transform _armedT; private int _wasLoaded = 4; private float _nextLog; private GameObject _lamp, _videoGo; private Camera _videoCamera; private static bool _noSpectatorLogged;
    /// <summary>
    /// TargetPoint cache; setting _tpAt to −1 forces a fresh computation.
    /// </summary>
    private Vector3 _tp; private float _tpAt = -1f;
    private Transform _droneT;
    /// <summary>
    /// Every button shares this through Pressed, so a press on any cap blocks all caps for one
    /// second.
    /// </summary>
    private float _pressOk;                 // no press counts before this
    /// <summary>
    /// Set from the root name prefix; it decides the extra canvases, the cameras, the boot screen
    /// and the truck controls.
    /// </summary>
    private readonly bool _mk4;
    private readonly Transform _capRadar, _capManual, _capFollow, _capPark;
    private readonly Canvas _truck;
    // One transition per press.
    private bool _dRadar, _dManual, _dFollow, _dPark;
    /// <summary>
    /// Refreshed five times a second in TruckButtons; on MK4 the radar panel shows contacts only
    /// while it is true.
    /// </summary>
    private bool _linked;
    private const float RadarLinkRange = 1000f;
    /// <summary>
    /// An MK4 console counts as near only while it is the one held here.
    /// </summary>
    public static ConsoleDriver? LiveMk4;

    private readonly Transform _consoleT;
    /// <summary>
    /// MK4 only: every camera under the root except those under CamFeeds. LateUpdate disables them
    /// while _hideCams is set.
    /// </summary>
    private readonly Camera[] _cams;
    /// <summary>
    /// Animator layer whose current state CraneIdle compares against Deployed.
    /// </summary>
    private readonly int _craneLayer;
    /// <summary>
    /// True on a powered MK4 when the player is not near, looking at the console and without their
    /// own truck.
    /// </summary>
    private bool _hideCams;

    private Transform Deep(string n)
    {
        // Depth-first search over all descendants, inactive ones included, returning the first
        // name match. It returns null when none exists, and the constructor expects every named
        // part to be present.
        foreach (var t in Root.GetComponentsInChildren<Transform>(true))
            if (t.name == n) return t;
        return null!;
    }

    /// <summary>
    /// Unity's null comparison makes this true once the root is destroyed, as well as when it is
    /// inactive.
    /// </summary>
    public bool Gone => Root == null || !Root.gameObject.activeInHierarchy;
    /// <summary>
    /// Origin of the aim ray used by TargetPoint.
    /// </summary>
    private Vector3 Pivot => _turret.position;
    private Truck? _radarTruck;
    private float _nextLink;

    /// <summary>
    /// Order matters: the rest rotations are read here, _mk4 must be known before the canvases are
    /// built, and Booting draws onto the radar and map canvases created just above it.
    /// </summary>
    public ConsoleDriver(Transform root)
    {
        Root = root;
        _anim = root.GetComponent<Animator>();
        _con = root.Find("Console").GetComponent<Animator>();
        _turret = Deep("Turret"); _box = Deep("Patriot_Box");
        _stickL = Deep("Stick_L"); _stickR = Deep("Stick_R");
        _knobRange = Deep("Knob_RANGE");
        _restL = _stickL.localRotation; _restR = _stickR.localRotation;
        _knobRest = _knobRange.localRotation;
        _manual = Deep("ManualMarkers");
        _aimGate = Deep("AimGate"); _aimMode = Deep("AimMode"); _mastMode = Deep("MastMode"); _mastCam = Deep("CamMast");
        _radarSweep = Deep("SweepNode");
        _ghostCam = root.Find("Cams/DroneGhost/Cam");
        _ghostPip = root.Find("Cams/DroneGhost/Pip");
        _clearCap = Deep("Btn_CLEAR").Find("Cap");
        var vidBtn = Deep("Btn_VIDEO");
        // The VIDEO button is forced active so its cap and Sel lamp can be read and driven.
        vidBtn.gameObject.SetActive(true);
        _videoCap = vidBtn.Find("Cap");
        _lamp = vidBtn.Find("Sel").gameObject;
        for (int i = 0; i < 4; i++)
        {
            var t = Deep("Rig" + (i + 1));
            _rigs[i] = new RigState { T = t, Anim = t.GetComponent<Animator>(),
                Missile = t.Find("Missile"), Trail = t.Find("Trail"), Point = t.Find("Point"),
                Mod = t.Find("Point/Mod") };
        }

        // Canvases take this flag, so it is computed before any of them.
        _mk4 = root.name.StartsWith("SkyGuard_SAMLauncherMK4");
        _radar  = new Canvas(Deep("ModOverlay_Radar"),  192, 192, _mk4);
        _map    = new Canvas(Deep("ModOverlay_Map"),    192, 192, _mk4);
        _status = new Canvas(Deep("ModOverlay_Status"), 280, 190, _mk4);
        _log    = new Canvas(Deep("ModOverlay_Log"),    150, 138, _mk4);
        _main   = new Canvas(Deep("ModOverlay_Main"),   340, 22,  _mk4);
        _consoleT = root.Find("Console");
        _armedT = root.Find("Console/Logic/Powered/Armed");
        if (_mk4)
        {
            _capRadar = Deep("Btn4_RADAR").Find("Cap");
            _capManual = Deep("Btn4_MANUAL").Find("Cap");
            _capFollow = Deep("Btn4_FOLLOW").Find("Cap");
            _capPark = Deep("Btn4_PARK").Find("Cap");
            _truck = new Canvas(Deep("ModOverlay_Truck"), 220, 110, true);
            _craneLayer = _anim.GetLayerIndex("Crane");

            // Collect every camera except those under CamFeeds.
            var feeds = root.Find("CamFeeds");
            var list = new List<Camera>();
            // Holds texture instance ids, so a render texture shared by several cameras is blacked
            // only once.
            var blacked = new HashSet<int>();
            foreach (var cam in root.GetComponentsInChildren<Camera>(true))
            {
                if (feeds != null && cam.transform.IsChildOf(feeds)) continue;
                list.Add(cam);
                // Each render texture starts black, once.
                var tex = cam.targetTexture;
                if (tex != null && blacked.Add(tex.GetInstanceID())) Canvas.Black(tex);
            }
            _cams = list.ToArray();
            // Shows the boot screen on radar and map; DrawRadar and DrawMap leave it alone until
            // the console animator reaches On.
            Booting();
        }
        Log("SKYGUARD MOD ONLINE");
    }

    /// <summary>
    /// Video goes off first so the clone is destroyed. _truck is null on non-MK4 consoles, hence
    /// the null-conditional call.
    /// </summary>
    public void Dispose()
    {
        if (_video) SetVideo(false);
        foreach (var c in new[] { _radar, _map, _status, _log, _main, _truck })
            c?.Dispose();
    }

    /// <summary>
    /// Appends and trims to nine entries, oldest first out.
    /// </summary>
    private void Log(string s)
    {
        _lines.Add(s);
        if (_lines.Count > 9) _lines.RemoveAt(0);
    }

    /// <summary>
    /// Folds the box's local z into −180..180 before subtracting. For example, z = 350 becomes −10,
    /// giving an elevation of 43.109.
    /// </summary>
    private float Elev()
    {
        float z = _box.localEulerAngles.z;
        if (z > 180f) z -= 360f;
        return Tilt - z;
    }

    // Signed turret yaw in degrees.
    private float Yaw()
    {
        float y = _turret.localEulerAngles.y;
        // Example: 270 becomes −90, a turn to the left.
        return y > 180f ? y - 360f : y;
    }

    // Yaw-only world aim direction.
    private Vector3 Aim()
    {
        // Yaw 0 points along root +z and yaw 90 along root +x. Elevation is ignored, so the
        // direction stays horizontal in the root frame.
        float r = Yaw() * Mathf.Deg2Rad;
        return Root.TransformDirection(new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r)));
    }

    // Signed deviation from rest about a known local axis.
    private static float StickAngle(Transform stick, Quaternion rest, Vector3 axis)
    {
        (Quaternion.Inverse(rest) * stick.localRotation).ToAngleAxis(out float ang, out Vector3 ax);
        // ToAngleAxis reports 0..360, so 350° becomes −10°. The sign then flips when the rotation
        // axis points against the expected axis, so both directions of deflection come out signed.
        if (ang > 180f) ang -= 360f;
        return ang * Mathf.Sign(Vector3.Dot(ax, axis));
    }

    /// <summary>
    /// Hits on nothing, on the launcher's own colliders or on triggers don't count, both for ground
    /// probing and for hit sweeps.
    /// </summary>
    private bool Ignored(Collider c) =>
        c == null || c.transform.IsChildOf(Root) || c.isTrigger;

    /// <summary>
    /// Casts 3000 m straight down from 1500 m above p and keeps the nearest hit that is not ignored
    /// and not on a rigidbody, so only static geometry counts. With no such hit it returns false
    /// and leaves hit at p.
    /// </summary>
    private bool Ground(Vector3 p, out Vector3 hit)
    {
        hit = p;
        float best = float.MaxValue; bool ok = false;
        foreach (var h in Physics.RaycastAll(p + Vector3.up * 1500f, Vector3.down, 3000f, -1, QueryTriggerInteraction.Ignore))
        {
            if (Ignored(h.collider) || h.collider.attachedRigidbody != null) continue;
            if (h.distance >= best) continue;
            best = h.distance; hit = h.point; ok = true;
        }
        return ok;
    }

    // Ground point along the aim at the set range.
    private Vector3 TargetPoint()
    {
        // Update's marker placement and the panels can ask several times per frame, so one raycast
        // serves all of them for 0.1 s.
        if (Time.time - _tpAt < 0.1f) return _tp;      // cached for 0.1 s
        _tpAt = Time.time;
        var p = Pivot + Aim() * _rangeM;
        // The probe column is centred at launcher height. If Ground finds nothing, the flat point
        // at launcher height is used.
        p.y = Root.position.y;
        _tp = Ground(p, out var hit) ? hit : p;
        return _tp;
    }

    /// <summary>
    /// Per frame: near and camera-hide flags, an early exit while frozen, controls into _rangeM,
    /// the manual marker, flight tracking, the log, buttons, the drone lookup, then at most one
    /// panel draw.
    /// </summary>
    public void Update()
    {
        bool power = _anim.GetBool("Power");
        // MK4 only. While frozen, video is switched off and everything below is skipped for the
        // frame.
        bool frozen = _mk4 && Trucks.IsFrozen(Root);
        var head = BoneLib.Player.Head;
        if (head != null)
        {
            bool near = Vector3.Distance(head.position, _consoleT.position) < Near;
            if (_mk4)
            {
                near = near && LiveMk4 == this && !frozen;
                // Cameras stay hidden on a powered MK4 unless the player is near, Trucks.Mine is
                // null and the console is in view.
                bool local = near && Trucks.Mine == null && InView(head);
                _hideCams = power && !local;
            }
            // Near is only written while a head exists, so it keeps its last value otherwise.
            _anim.SetBool("Near", near);
        }
        if (frozen)
        {
            if (_video) SetVideo(false);
            return;
        }

        // In smooth mode the physical deflections drive the animator speeds and the knob sets
        // range continuously. Otherwise range comes from the animator's Range index.
        if (SkyGuardMod.PrefSmooth.Value)
        {
            const float SlowBand = 21f;     // stick deflection for full speed
            if (_mastMode.gameObject.activeInHierarchy)
            {
                float yawDev = StickAngle(_stickL, _restL, Vector3.up);
                float tiltDev = StickAngle(_stickR, _restR, Vector3.right);
                // Zoom 0 gives full speed and Zoom 4 gives 0.08. For example, Zoom 2 gives 0.54,
                // so a stick at 10.5° (x = 0.5) yields 0.25 × 0.54 = 0.135 pan speed.
                float slow = Mathf.Lerp(1f, 0.08f, _anim.GetInteger("Zoom") / 4f);
                // Quadratic, slowed down with zoom.
                float Curve(float deg) { float x = Mathf.Clamp(deg / SlowBand, -1f, 1f); return x * Mathf.Abs(x) * slow; }
                // Deflections of 3° or less leave the parameter unchanged rather than zeroing it.
                if (Mathf.Abs(yawDev) > 3f) _anim.SetFloat("PanSpeed", Curve(-yawDev));
                if (Mathf.Abs(tiltDev) > 3f) _anim.SetFloat("TiltSpeed", Curve(-tiltDev));
            }
            else if (_aimMode.gameObject.activeInHierarchy)
            {
                // Aim mode drives the turret yaw and elevation speeds.
                float yawDev = StickAngle(_stickL, _restL, Vector3.up);
                float eleDev = StickAngle(_stickR, _restR, Vector3.right);
                // Linear rather than quadratic: 10.5° of deflection gives −0.5, and anything at
                // 21° or beyond saturates at ±1.
                if (Mathf.Abs(yawDev) > 3f) _anim.SetFloat("YawSpeed", Mathf.Clamp(-yawDev / SlowBand, -1f, 1f));
                if (Mathf.Abs(eleDev) > 3f) _anim.SetFloat("ElevSpeed", Mathf.Clamp(-eleDev / SlowBand, -1f, 1f));
            }

            // The signed knob turn maps onto the range.
            var q = Quaternion.Inverse(_knobRest) * _knobRange.localRotation;
            q.ToAngleAxis(out float ang, out Vector3 ax);
            if (ang > 180f) ang -= 360f;
            float dev = ang * Mathf.Sign(ax.z);
            // The knob sign comes from the rotation axis z. A turn of +135° gives 200 m, 0° gives
            // 1600 m and −135° gives 3000 m; InverseLerp clamps anything past the ends.
            _rangeM = Mathf.Lerp(200f, 3000f, Mathf.InverseLerp(135f, -135f, dev));
        }
        else
            _rangeM = RangeBins[Mathf.Clamp(_anim.GetInteger("Range"), 0, 5)];

        // Put the manual marker on the target point.
        if (_manual.gameObject.activeSelf && (!_mk4 || Time.time - _tpAt >= 0.1f))
            foreach (var t in _manual.GetComponentsInChildren<Transform>(false))
                if (t.name.StartsWith("Marker")) { t.position = TargetPoint(); break; }

        // Launches and landings are detected here, before LateUpdate applies any correction that
        // frame.
        foreach (var r in _rigs) Track(r);

        // Event log.
        if (!_mk4 || Time.unscaledTime >= _nextLog)
        {
            // MK4 polls the log state every 0.2 s; other consoles poll every frame.
            _nextLog = Time.unscaledTime + 0.2f;
            int loaded = 0;
            // Layer 1 is checked for Ready0 to Ready4 and the highest match wins; with no match,
            // loaded stays 0.
            for (int i = 0; i <= 4; i++) if (_anim.GetCurrentAnimatorStateInfo(1).IsName("Ready" + i)) loaded = i;
            // While Reloading, _wasLoaded is held, so RELOADED is logged once when Ready4 is
            // reached from a lower count.
            if (!_anim.GetCurrentAnimatorStateInfo(1).IsName("Reloading"))
            { if (loaded == 4 && _wasLoaded < 4) Log("RELOADED"); _wasLoaded = loaded; }
            // On MK4 any power change redraws the boot screen, which stays up until the console
            // reaches On.
            if (power != _wasPower) { Log(power ? "POWER ON" : "POWER OFF"); _wasPower = power; if (_mk4) Booting(); }
            bool armed = _armedT != null && _armedT.gameObject.activeSelf;
            if (armed != _wasArmed) { Log(armed ? "ARMED" : "SAFE"); _wasArmed = armed; }
        }

        // CLEAR deactivates every live warhead in World.Warheads.
        if (Pressed(_clearCap, ref _clearDown))
            foreach (var o in World.Warheads) if (o != null) o.SetActive(false);

        // MK4 takes VIDEO and the truck buttons only with the crane deployed.
        bool craneIdle = _mk4 && CraneIdle;
        // Non-MK4 consoles always take VIDEO.
        if (!_mk4 || craneIdle)
        {
            if (Pressed(_videoCap, ref _videoDown)) SetVideo(!_video);
        }
        if (craneIdle) TruckButtons();

        // Nearest drone within 3500 m of the root. Its transform positions the ghost cameras in
        // LateUpdate.
        var drone = World.NearestDrone(Root.position, 3500f);
        if (drone != null)
        {
            _anim.SetBool("DroneUp", true);
            _droneT = drone.T;
        }
        else
            _droneT = null;

        if (Time.unscaledTime < _next) return;
        // Panels are throttled on unscaled time, so they keep updating when time scale changes.
        _next = Time.unscaledTime + 0.05f;   // 20Hz
        // _step only advances on ticks that draw, so the rotation resumes where it stopped.
        if (!power || !_anim.GetBool("Near") || _hideCams) return;
        // One panel per tick.
        switch (_step++ % 5)
        {
            // Five-step rotation: each panel is redrawn every fifth tick, 4 times a second.
            case 0: DrawRadar(); break;
            case 1: DrawMap(); break;
            case 2: DrawStatus(); break;
            case 3: DrawLog(); break;
            case 4: DrawMain(); if (_mk4) DrawTruck(); break;
        }
    }

    public bool IsMk4 => _mk4;
    /// <summary>
    /// Exposed so other code can compare distances to this console.
    /// </summary>
    public Vector3 ConsolePos => _consoleT.position;

    // The player faces the console and looks towards it; up close the view cone is wider.
    private bool InView(Transform head)
    {
        // The look target sits 1.6 m above the console origin.
        var to = _consoleT.TransformPoint(0f, 1.6f, 0f) - head.position;
        if (Vector3.Dot(_consoleT.forward, to) < -0.3f) return false;      // facing the back
        float d = to.magnitude;
        // Closer than 0.01 m always counts. Within 3 m the head may point up to about 101° away;
        // farther out it needs under about 73°. At 5 m, looking 80° off (cos 0.17) fails.
        return d < 0.01f || Vector3.Dot(head.forward, to / d) > (d < 3f ? -0.2f : 0.3f);
    }

    /// <summary>
    /// The text assumes 84 px width: on a 192 px canvas it starts at x = 54, y = 102.
    /// </summary>
    private void Booting()
    {
        foreach (var c in new[] { _radar, _map })
        {
            c.Clear();
            c.Fill(0, 0, c.W, c.H, new Color32(0, 6, 4, 255));
            c.Text("BOOTING", (c.W - 84) / 2, c.H / 2 + 6, Green, 2);
            c.Show();
        }
    }

    // Radar and map wait for the console's On state.
    private bool StillBooting => _mk4 && !_con.GetCurrentAnimatorStateInfo(0).IsName("On");
    private static readonly int HashDeployed = Animator.StringToHash("Deployed");
    /// <summary>
    /// Reads _craneLayer, which only the MK4 branch sets; Update only evaluates this when _mk4 is
    /// true.
    /// </summary>
    private bool CraneIdle => _anim.GetCurrentAnimatorStateInfo(_craneLayer).shortNameHash == HashDeployed;

    // ---- RF truck link + console deck buttons ----
    private void TruckButtons()
    {
        if (Time.unscaledTime >= _nextLink)
        {
            // The cached truck and link are refreshed on unscaled time, 0.2 s apart.
            _nextLink = Time.unscaledTime + 0.2f;
            _radarTruck = Trucks.NearestRadar(Root.position, 1500f);
            // A truck is found out to 1500 m but links only within 1000 m with its radar up. This is
            // refreshed five times a second.
            _linked = _radarTruck != null && _radarTruck.RadarUp && (_radarTruck.Root.position - Root.position).sqrMagnitude < RadarLinkRange * RadarLinkRange;
        }
        // A cached truck that has since gone is treated as absent.
        var t = _radarTruck is { Gone: false } ? _radarTruck : null;
        // All four caps are polled every call, so each one's down state keeps tracking even when
        // no truck is present.
        bool pRadar = Pressed(_capRadar, ref _dRadar);
        bool pManual = Pressed(_capManual, ref _dManual);
        bool pFollow = Pressed(_capFollow, ref _dFollow);
        bool pPark = Pressed(_capPark, ref _dPark);
        if (t != null)
        {
            if (pRadar) t.ToggleRadar();
            if (pManual) t.SetMode(TruckMode.Manual);
            if (pFollow) t.SetMode(TruckMode.Follow);
            if (pPark) t.SetMode(TruckMode.Park);
        }
        else if (pRadar || pManual || pFollow || pPark)
            Trucks.Notify("No radar truck in range");
    }

    /// <summary>
    /// Looks up the nearest radar truck afresh on every draw, while the LINK text uses the cached
    /// _linked from TruckButtons.
    /// </summary>
    private void DrawTruck()
    {
        var c = _truck;
        c.Clear();
        var t = Trucks.NearestRadar(Root.position, 1500f);
        if (t == null) { c.Text("NO RADAR TRUCK", 8, 100, Amber, 2); c.Show(); return; }
        // Lost takes priority. Otherwise Follow and Manual are named, and any other mode shows
        // PARKED.
        c.Text(t.Lost ? "LOST CONTACT" : t.Mode == TruckMode.Follow ? "FOLLOWING" : t.Mode == TruckMode.Manual ? "MANUAL" : "PARKED", 8, 100, t.Lost ? Red : Green, 2);
        if (t.Lost) c.Text(t.LostWhy, 8, 78, Red, 2);
        c.Text(t.RadarUp ? "RADAR UP" : t.RadarStowed ? "RADAR STOWED" : "RADAR MOVING", 8, 56, White, 2);
        c.Text($"{Vector3.Distance(t.Root.position, Root.position):0} M", 8, 34, Grey, 2);
        c.Text(_linked ? "LINK OK" : "NO LINK", 150, 34, _linked ? Green : Amber, 2);
        c.Show();
    }

    // One transition per press, and the cap must travel back out before the next counts.
    // A press also locks out further presses for a second.
    private bool Pressed(Transform cap, ref bool down)
    {
        // A press counts when z is at or above −0.056, and the cap rearms only once z falls below
        // −0.066; the 0.01 gap stops jitter from double counting. A different cap held through
        // another's lockout counts when the lockout ends.
        float z = cap.localPosition.z;
        if (down && z < -0.066f) { down = false; return false; }
        if (down) return false;
        if (z < -0.056f || Time.unscaledTime < _pressOk) return false;
        down = true;
        _pressOk = Time.unscaledTime + 1f;
        return true;
    }

    // Range and compass bearing from the launcher.
    private string Bearing(Vector3 p)
    {
        // Uses world axes with +z as north. For example, d = (1000, 0, 1000) gives 45° and index
        // 1, so the text reads "1.4 KM NE".
        var d = p - Root.position;
        string[] dirs = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        // Repeat maps the angle into 0..360 and %8 folds the rounded 8 back to N. For example,
        // 350° gives 7.78, which rounds to 8 and becomes 0.
        int i = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 360f) / 45f) % 8;
        return $"{new Vector2(d.x, d.z).magnitude / 1000f:F1} KM {dirs[i]}";
    }

    // A round counts as flying while its Missile object is active.
    private void Track(RigState r)
    {
        // Compares the Missile's active flag with the stored Flying flag, so launch and end are
        // each handled once per flight.
        bool flying = r.Missile.gameObject.activeSelf;
        if (flying && !r.Flying)
        {
            r.Flying = true; r.Corrected = false; r.Hit = false;
            // Prev and Launch start at the launch position; the hit sweep measures from them.
            r.Started = Time.time; r.Path.Clear(); r.Prev = r.Missile.position; r.Launch = r.Prev;
            r.Mod.localPosition = Vector3.zero; r.Offset = Vector3.zero;   // clear last flight's offset
            // Substring(3) drops "Rig", leaving the tube number.
            Log("MISSILE " + r.T.name.Substring(3) + " LAUNCHED");
        }
        else if (!flying && r.Flying)
        {
            r.Flying = false;
            // An Aborted state on layer 0 means no detonation. Otherwise the Mod position is
            // logged and ringed as the burst point.
            if (r.Anim.GetCurrentAnimatorStateInfo(0).IsName("Aborted")) Log("MISSILE " + r.T.name.Substring(3) + " ABORTED");
            else
            {
                var pos = r.Mod.position;
                _booms.Add((pos, Time.time));
                Log("DETONATION " + Bearing(pos));
            }
        }
    }

    /// <summary>
    /// Runs after animation, so the correction is added on top of the animated missile and trail
    /// poses for this frame.
    /// </summary>
    public void LateUpdate()
    {
        foreach (var r in _rigs)
        {
            // Skips rigs whose flight has not been registered by Track or whose missile just went
            // inactive.
            if (!r.Flying || !r.Missile.gameObject.activeSelf) continue;
            bool contact = r.Anim.GetInteger("Target") == 3;     // manual target
            float tnorm = r.Anim.GetCurrentAnimatorStateInfo(0).normalizedTime;

            if (contact)
            {
                // The correction is computed once per flight, on its first manual-target frame.
                if (!r.Corrected)
                {
                    r.Corrected = true;
                    _tpAt = -1f;   // TargetPoint caches; take a fresh point at launch
                    // The offset carries the animated aim point onto the ground target, and Mod is
                    // moved there at once. Len is the current layer-0 clip length in seconds.
                    r.Offset = TargetPoint() - r.Point.position;
                    r.Mod.position = r.Point.position + r.Offset;
                    r.Len = r.Anim.GetCurrentAnimatorStateInfo(0).length;
                }
                // Ease the offset in over the flight, complete 0.3 s before its end.
                // The trail moves with the missile.
                float ease = Mathf.Clamp01(tnorm * r.Len / Mathf.Max(0.1f, r.Len - 0.3f));
                // Smoothstep 3e² − 2e³: zero slope at both ends, and 0.5 at e = 0.5.
                var fix = r.Offset * ease * ease * (3f - 2f * ease);
                r.Missile.position += fix;
                r.Trail.position += fix;
                // Sweep the flown segment for a hit once clear of the launcher.
                var now = r.Missile.position;
                // No sweep in the first 1.5 s or within 60 m of launch, so terrain near the
                // launcher doesn't stop the round.
                if (!r.Hit && Time.time - r.Started > 1.5f && Vector3.Distance(now, r.Launch) > 60f)
                {
                    var step = now - r.Prev;
                    // Casts from last frame's position to this one, plus 0.5 m, so fast rounds
                    // cannot skip through thin geometry between frames.
                    foreach (var h in Physics.RaycastAll(r.Prev, step.normalized, step.magnitude + 0.5f, -1, QueryTriggerInteraction.Ignore))
                        if (!Ignored(h.collider))
                        {
                            r.Hit = true;
                            r.Mod.position = h.point;
                            // Jump the clip to 0.3 s before its end.
                            float into = (r.Len - 0.3f) / r.Len;
                            r.Anim.Play(r.Anim.GetCurrentAnimatorStateInfo(0).fullPathHash, 0, into);
                            break;
                        }
                }
                // Updated every corrected frame, including before the sweep starts, so the first
                // sweep covers only one frame's travel.
                r.Prev = now;
            }

            // A path point is added on the first frame and then whenever the missile is more than
            // 30 m from the last point.
            if (r.Path.Count == 0 || (r.Path[r.Path.Count - 1] - r.Missile.position).sqrMagnitude > 30f * 30f)
                r.Path.Add(r.Missile.position);
        }

        // Disabled every frame while hidden, so anything else that enables them is undone.
        if (_hideCams) foreach (var c in _cams) if (c != null && c.enabled) c.enabled = false;

        // Park the ghost cameras behind and above the nearest drone.
        if (_droneT != null)
            foreach (var t in new[] { _ghostCam, _ghostPip })
            {
                // 14 m behind and 3 m above the drone, looking at it.
                t.position = _droneT.position - _droneT.forward * 14f + Vector3.up * 3f;
                t.rotation = Quaternion.LookRotation(_droneT.position - t.position);
            }

        // Video runs after the cameras are posed, so it copies this frame's poses.
        if (_video) Video();
    }

    // The camera the deck has selected; missile cameras only while the round is active.
    private Transform SelectedCam()
    {
        // LastTube is clamped to 1..4, so it always indexes a valid rig.
        int mine = Mathf.Clamp(_anim.GetInteger("LastTube"), 1, 4) - 1;
        bool flying = _anim.GetBool("Flying");
        int sel = _anim.GetInteger("CamSel");
        // The missile cameras are used only while that tube's missile is active in the hierarchy.
        // CamSel 2 picks the chase camera and anything else the nose camera.
        if ((flying || sel == 1 || sel == 2) && _rigs[mine].Missile.gameObject.activeInHierarchy)
        {
            return _rigs[mine].Missile.Find(sel == 2 ? "CamChase" : "CamNose");
        }
        switch (sel)
        {
            case 3: return _anim.GetBool("Manual") ? Deep("TgtManual") : Root.Find("Cams/TgtFixed");
            case 4: return Root.Find("Cams/Overhead");
            case 5: return _ghostCam;                        // DroneGhost's cam
            case 6: return _mastCam;
            // CamSel 0, and CamSel 1 or 2 with no active missile, fall through to the launcher
            // camera.
            default: return Deep("CamLauncher");            // AUTO
        }
    }

    // VIDEO OUT clones the rig's Spectator Camera and drives it from the selected camera.
    private void SetVideo(bool on)
    {
        // _video is set first and cleared again if no spectator camera exists, so the toggle fails
        // cleanly.
        _video = on;
        if (on)
        {
            var cam = FindSpectator();
            if (cam == null)
            {
                _video = false;
                if (!_noSpectatorLogged) { _noSpectatorLogged = true; Log("VIDEO OUT: NO CAMERA FOUND"); MelonLoader.MelonLogger.Warning("[SkyGuard] VIDEO OUT: no Spectator Camera found under the rig"); }
                return;
            }
            _videoGo = UnityEngine.Object.Instantiate(cam);
            _videoGo.name = "SkyGuard Video Out";
            // Strip the components that would move the clone.
            foreach (var bh in _videoGo.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Matched by Il2Cpp type name; each match is disabled at once as well as
                // destroyed, so it stops acting this frame.
                string tn = bh.GetIl2CppType().Name;
                if (tn == "SmoothFollower" || tn == "CameraController")
                { bh.enabled = false; UnityEngine.Object.Destroy(bh); }
            }
            // The first camera in the clone, inactive ones included, becomes the driven camera.
            _videoCamera = _videoGo.GetComponentInChildren<Camera>(true);
            _videoGo.SetActive(true);
            _videoCamera.gameObject.SetActive(true);
            _videoCamera.enabled = true;
            // A depth of 100 makes it render after lower-depth cameras.
            _videoCamera.depth = 100f;
            Log("VIDEO OUT ON");
        }
        else
        {
            if (_videoGo != null) UnityEngine.Object.Destroy(_videoGo);
            _videoGo = null; _videoCamera = null;
            Log("VIDEO OUT OFF");
        }
        // The Sel lamp mirrors _video, including after a failed switch-on.
        if (_lamp != null) _lamp.SetActive(_video);
    }

    // The player's rig Spectator Camera, searched upward from the rig first and then below it;
    // failing that any loaded one (the video clone is excluded).
    private static GameObject FindSpectator()
    {
        var rm = BoneLib.Player.RigManager;
        if (rm != null)
        {
            // At each ancestor only a direct child named Spectator Camera is checked; after that,
            // all descendants are searched.
            for (var t = rm.transform; t != null; t = t.parent)
            {
                var s = t.Find("Spectator Camera");
                if (s != null) return s.gameObject;
            }
            foreach (var t in rm.GetComponentsInChildren<Transform>(true))
                if (t.name == "Spectator Camera") return t.gameObject;
        }

        GameObject fallback = null;
        // FindObjectsOfTypeAll also returns assets and inactive objects. The scene check drops
        // non-scene objects, and the clone is skipped by name.
        foreach (var so in Resources.FindObjectsOfTypeAll<RigScreenOptions>())
        {
            if (so == null || !so.gameObject.scene.IsValid() || so.name == "SkyGuard Video Out")
                continue;
            if (so.name == "Spectator Camera") return so.gameObject;
            // Keeps the first other RigScreenOptions object as a fallback.
            fallback ??= so.gameObject;
        }
        return fallback;
    }

    private void Video()
    {
        // If the clone's camera was destroyed elsewhere, video is switched off.
        if (_videoCamera == null) { SetVideo(false); return; }
        var sel = SelectedCam();
        // With no selected camera, the video keeps its last pose.
        if (sel == null) return;
        _videoCamera.transform.SetPositionAndRotation(sel.position, sel.rotation);
        var c = sel.GetComponent<Camera>();       // follow the source camera's field of view
        if (c != null) _videoCamera.fieldOfView = c.fieldOfView;
    }

    // Plots a world point relative to the launcher.
    private void Blip(Canvas c, Vector3 world, float half, Color32 col, int r)
    {
        // Maps root-local x and z from −half..+half onto 0..W and 0..H. With half 3400 and W 192,
        // x = 1700 lands at 144 px.
        var p = Root.InverseTransformPoint(world);
        int cx = Mathf.RoundToInt((p.x / half * 0.5f + 0.5f) * c.W);
        int cz = Mathf.RoundToInt((p.z / half * 0.5f + 0.5f) * c.H);
        c.Box(cx, cz, r, col);
    }

    // Contacts as a list of (world point, color).
    private List<(Vector3, Color32)> Contacts()
    {
        // Kind D is amber, B red and any other kind yellow.
        var u = new List<(Vector3, Color32)>();
        foreach (var o in World.Things)
            u.Add((o.T.position, o.Kind == 'D' ? Amber : o.Kind == 'B' ? Red : Yellow));

        // Where each round IS.
        foreach (var r in _rigs) if (r.Flying) u.Add((r.Missile.position, White));

        // Every player in the lobby.
        foreach (var p in FusionPlayers.Heads()) u.Add((p, Green));
        return u;
    }

    private void DrawRadar()
    {
        // Returning early leaves the boot screen on the panel.
        if (StillBooting) return;
        _radar.Clear();
        if (_mk4 && !_linked)
        {
            _radar.Text("NO RADAR LINK", 18, 100, Amber, 2);
            _radar.Show();
            return;
        }
        // With the sweep node inactive the panel is shown blank.
        if (!_radarSweep.gameObject.activeInHierarchy) { _radar.Show(); return; }
        foreach (var (pos, col) in Contacts())
            if ((pos - Root.position).sqrMagnitude < RadarRange * RadarRange) Blip(_radar, pos, 4080f, col, 2);
        _radar.Show();
    }

    private void DrawMap()
    {
        if (StillBooting) return;
        _map.Clear();
        var ctx = _map;
        // Flight paths stay on the map until the next launch from that tube clears them.
        foreach (var r in _rigs)
        {
            for (int i = 1; i < r.Path.Count; i++) Seg(ctx, r.Path[i - 1], r.Path[i], White);
            if (r.Flying) Blip(ctx, r.Missile.position, MapHalf, White, 2);
        }
        // Kind N is left off the map; D is amber and the rest red.
        foreach (var o in World.Things) if (o.Kind != 'N') Blip(ctx, o.T.position, MapHalf, o.Kind == 'D' ? Amber : Red, 1);

        _booms.RemoveAll(b => Time.time - b.t > 20f);
        foreach (var (pos, t) in _booms)
        {
            var p = Root.InverseTransformPoint(pos);
            int cx = Mathf.RoundToInt((p.x / MapHalf * 0.5f + 0.5f) * ctx.W);
            int cz = Mathf.RoundToInt((p.z / MapHalf * 0.5f + 0.5f) * ctx.H);
            // The radius grows 0.6 px per second from 3, reaching 15 px at 20 s, when the entry is
            // pruned.
            ctx.Ring(cx, cz, 3 + (int)((Time.time - t) * 0.6f), Red);
        }

        // A 9-pixel red cross marks the manual target point.
        if (_anim.GetBool("Manual"))
        {
            var p = Root.InverseTransformPoint(TargetPoint());
            int cx = Mathf.RoundToInt((p.x / MapHalf * 0.5f + 0.5f) * ctx.W);
            int cz = Mathf.RoundToInt((p.z / MapHalf * 0.5f + 0.5f) * ctx.H);
            ctx.Line(cx - 4, cz, cx + 4, cz, Red); ctx.Line(cx, cz - 4, cx, cz + 4, Red);
        }
        _map.Show();
    }

    private void Seg(Canvas c, Vector3 a, Vector3 b, Color32 col)
    {
        // The same mapping as Blip, with the map half-width.
        int X(float v, int size) => Mathf.RoundToInt((v / MapHalf * 0.5f + 0.5f) * size);
        var pa = Root.InverseTransformPoint(a); var pb = Root.InverseTransformPoint(b);
        c.Line(X(pa.x, c.W), X(pa.z, c.H), X(pb.x, c.W), X(pb.z, c.H), col);
    }

    private void DrawStatus()
    {
        var c = _status;
        c.Clear();
        // Yaw and elevation; the exact range only while MANUAL is live.
        int ex = 228;
        // Whole degrees, right-aligned in four characters.
        c.Text($"{Yaw(),4:0}",  ex, 44, White, 2);
        c.Text($"{Elev(),4:0}", ex, 27, White, 2);
        if (_anim.GetBool("Manual")) c.Text($"EXACT {_rangeM:0} M", 170, 120, Amber, 1);
        // Target ground height relative to the launcher, signed.
        c.Text("GROUND " + (TargetPoint().y - Root.position.y).ToString("+0;-0;0") + " M", 170, 105, Grey, 1);
        c.Show();
    }

    private void DrawLog()
    {
        var c = _log;
        c.Clear();
        int y = c.H - 22;
        // Lines longer than 24 characters are cut to fit the panel width.
        foreach (var l in _lines) { c.Text(l.Length > 24 ? l.Substring(0, 24) : l, 3, y, Blue, 1); y -= 12; }
        c.Show();
    }

    // Horizontal RANGE and ALT from the launcher to the point of interest.
    private void DrawMain()
    {
        var c = _main;
        c.Clear();
        // The round in flight, else the manual target, else the turret.
        int sel = Mathf.Clamp(_anim.GetInteger("LastTube"), 1, 4) - 1;
        var p0 = _anim.GetBool("Flying") ? _rigs[sel].Missile.position : _anim.GetBool("Manual") ? TargetPoint() : _turret.position;
        // The mast view overrides the point unless a round is flying.
        if (_anim.GetInteger("CamSel") == 6 && !_anim.GetBool("Flying"))
        {
            float max = 5000f;
            // The mast camera reports no range of its own, so cast along the lens and show where it landed.
            p0 = _mastCam.position + _mastCam.forward * max;
            // The nearest non-ignored hit within 5000 m wins; with no hit, the point 5000 m along
            // the lens is used.
            foreach (var h in Physics.RaycastAll(_mastCam.position, _mastCam.forward, 5000f, -1, QueryTriggerInteraction.Ignore))
                if (!Ignored(h.collider) && h.distance < max) { max = h.distance; p0 = h.point; }
            // Zoom 0..4 maps to 1, 2, 5, 10 and 20x.
            c.Text($"ZOOM {new[] { 1, 2, 5, 10, 20 }[Mathf.Clamp(_anim.GetInteger("Zoom"), 0, 4)]}X", 244, 15, Amber, 1);
        }
        // Horizontal distance in world x and z; ALT is the signed height difference.
        float rng = new Vector2(p0.x - Root.position.x, p0.z - Root.position.z).magnitude;
        float alt = p0.y - Root.position.y;
        c.Text($"RANGE {rng,5:0} M   ALT {alt,5:0} M", 20, 15, White, 2);
        c.Show();
    }

    /// <summary>
    /// Indexed by the animator's Range value, clamped to 0..5.
    /// </summary>
    private static readonly float[] RangeBins = { 200f, 400f, 800f, 1200f, 2000f, 3000f };
    private static readonly Color32 Clear0 = new Color32(0, 0, 0, 0);
    private static readonly Color32 White = new Color32(235, 245, 255, 255);
    private static readonly Color32 Blue = new Color32(90, 190, 255, 255);
    private static readonly Color32 Amber = new Color32(255, 170, 30, 255);
    private static readonly Color32 Red = new Color32(255, 40, 25, 255);
    private static readonly Color32 Green = new Color32(60, 255, 100, 255);
    private static readonly Color32 Yellow = new Color32(255, 240, 70, 255);
    private static readonly Color32 Grey = new Color32(120, 160, 190, 255);

    /// <summary>
    /// Per-tube flight state: Track opens and closes flights, LateUpdate corrects them, and DrawMap
    /// and Contacts read the positions and path.
    /// </summary>
    private sealed class RigState
    {
        /// <summary>
        /// Point is the animated aim point; Mod, its child, is moved to the corrected target or the
        /// hit point and marks the burst.
        /// </summary>
        public Transform T, Missile, Trail, Point, Mod;
        public Animator Anim;
        public bool Flying, Corrected, Hit;
        /// <summary>
        /// Offset is the manual correction, Prev the last swept position and Launch the start point
        /// for the 60 m check.
        /// </summary>
        public Vector3 Offset, Prev, Launch;
        /// <summary>
        /// Started is the launch time in Time.time; Len is the clip length taken when the
        /// correction starts.
        /// </summary>
        public float Started, Len;
        /// <summary>
        /// Points at least 30 m apart, cleared at each launch.
        /// </summary>
        public readonly List<Vector3> Path = new();
    }
}
