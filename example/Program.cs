// The host's part: spawns the placeholder crates, loads the mod as the loader does, runs frames, plays the
// controller states the crates would, feeds the player's input, and writes every overlay screen to a PNG.
using System;
using System.IO;
using System.Reflection;
using BoneLib;
using MelonLoader;
using Placeholders;
using UnityEngine;

var outDir = args.Length > 0 ? args[0] : "screens";
Directory.CreateDirectory(outDir);

Crates.Ground();
var old = Crates.Launcher(new Vector3(-40, 0, 0), false);
var mk4 = Crates.Launcher(new Vector3(0, 0, 0), true);
var radar = Crates.RadarTruck(new Vector3(30, 0, 0));
Crates.Drone(new Vector3(600, 150, 1200));
var rig = Crates.Rig(new Vector3(-40, 0, -7));

Loader.Start(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SkyGuard.dll")));
Engine.Run(0.5f);

void Say(string s) => Console.WriteLine($"--- {s}");
// Searches the whole hierarchy, inactive objects included, and returns the first transform with
// that name, or null; Find(old, "Rig1") reaches Turret/Patriot_Box/Rig1.
Transform Find(GameObject root, string name) => Array.Find(root.GetComponentsInChildren<Transform>(true), t => t.name == name);
void Power(GameObject root)
{
    root.GetComponent<Animator>().SetBool("Power", true);
    root.transform.Find("Console").GetComponent<Animator>().Play("On", 0);
    Find(root, "Armed").gameObject.SetActive(true);
}
void Push(GameObject root, string button)
{
    var cap = Find(root, button).Find("Cap");
    cap.localPosition = new Vector3(0, 0, Crates.CapPushed); Engine.Run(0.1f);
    cap.localPosition = new Vector3(0, 0, Crates.CapRest); Engine.Run(1.1f);
}

Say("older launcher: power on, aim stick right, knob to 1000 m, fire tube 1");
Power(old);
Engine.Run(0.5f);
var a = old.GetComponent<Animator>();
Find(old, "Stick_L").localRotation = Quaternion.Euler(0, -15, 0);
Find(old, "Knob_RANGE").localRotation = Quaternion.Euler(0, 0, 58);
Engine.Run(0.5f);
Console.WriteLine($"YawSpeed {a.GetFloat("YawSpeed"):0.00}");
var rig1 = Find(old, "Rig1");
var missile = rig1.Find("Missile");
rig1.GetComponent<Animator>().Play("Launch", 0);
missile.gameObject.SetActive(true);
a.SetBool("Flying", true);
// Moves the missile for 180 frames of 1/90 s, two seconds in all, along a straight line; on the
// last frame it sits at 716, 199, 1074 from the launcher.
for (int i = 0; i < 180; i++) { missile.position = old.transform.position + new Vector3(i * 4, 20 + i, i * 6); Engine.Frame(); }
rig1.Find("Point").position = missile.position;
missile.gameObject.SetActive(false);
a.SetBool("Flying", false);
Engine.Run(0.5f);
Push(old, "Btn_VIDEO");

Say("MK4 truck: grip the left door handle, drive, light the head lamps, deploy the crane, get out");
rig.transform.position = Find(mk4, "DoorHandleL").position + new Vector3(-0.5f, -1.2f, 0);
Player.LeftHand.transform.position = Find(mk4, "DoorHandleL").position;
Player.LeftController.Grip = 1f;
Engine.Run(0.2f);
Player.LeftController.Grip = 0f;
var truck = mk4.transform;
// Holds a pedal lightly until the truck stands still.
void StopWith(Il2CppSLZ.Marrow.BaseController pedal)
{
    pedal.Trigger = 0.4f;
    // The loop starts one metre off the truck so that the first test passes. It then runs in 0.05
    // s steps until the truck moves no more than 2 mm in one step, so a truck that never slows
    // keeps it looping.
    for (var was = truck.position + Vector3.up; Vector3.Distance(was, truck.position) > 0.002f; Engine.Run(0.05f)) was = truck.position;
    pedal.Trigger = 0f;
}
Player.RightController.Trigger = 1f;
Engine.Run(3f);
Player.RightController.Trigger = 0f;
StopWith(Player.LeftController);
Console.WriteLine($"drove to {truck.position}");
Player.LeftController.Trigger = 1f;
Engine.Run(1.5f);
Player.LeftController.Trigger = 0f;
StopWith(Player.RightController);
Console.WriteLine($"reversed to {truck.position}");
var tablet = Find(mk4, "ModOverlay_Tablet");
var tip = Player.RightHand.transform.Find("Tip");
void Touch(float u, float v)
{
    // Takes the fingertip from 0.1 off the tablet to its surface and back, 0.2 s each; u and v run
    // from 0 to 1 across the quad, so HEAD's 45/540 gives local x -0.42, which the 0.3 scale makes
    // 12.5 cm from centre.
    foreach (var depth in new[] { -0.1f, 0f, -0.1f }) { tip.position = tablet.TransformPoint(u - 0.5f, v - 0.5f, depth); Engine.Run(0.2f); }
}
Touch(45 / 540f, 227 / 300f);    // HEAD
Touch(405 / 540f, 32 / 300f);    // DEPLOY
mk4.GetComponent<Animator>().Play("Deployed", 2);
Engine.Run(0.5f);
Player.RightController.B = true;
Engine.Run(1.2f);
Player.RightController.B = false;

Say("MK4 console: FOLLOW reaches the radar truck, which drives after the player");
rig.transform.position = Find(mk4, "Console").position + new Vector3(0, -1.2f, -2);
Power(mk4);
Push(mk4, "Btn4_FOLLOW");
Engine.Run(8f);
Console.WriteLine($"radar truck {Vector3.Distance(radar.transform.position, Player.Head.position):0} m from the player");

foreach (var r in Resources.FindObjectsOfTypeAll<MeshRenderer>())
    if (r.sharedMaterial?.mainTexture is Texture2D tex)
    {
        var file = Path.Combine(outDir, $"{r.transform.root.name}.{r.name}.png");
        File.WriteAllBytes(file, tex.EncodeToPNG());
        Console.WriteLine($"wrote {file}");
    }

