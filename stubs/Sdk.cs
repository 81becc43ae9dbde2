// Stand-ins for the game's SDK (Il2CppSLZ.Marrow, Il2CppSLZ.Bonelab, Il2CppUltEvents), the modding library
// BoneLib and Il2CppInterop: the rig, hands, controllers (whose input the host sets), the seat and events.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppTypeExtensions
    {
        public static Type GetIl2CppType(this UnityEngine.Object o) => o.GetType();
    }
}

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public Avatar avatar;
        public void Teleport(Vector3 feet, bool zeroVelocity) => transform.position = feet;
    }

    public class PhysicsRig : MonoBehaviour { }
    public class Avatar : MonoBehaviour { public Animator animator; }
    public class Hand : MonoBehaviour { public GameObject HeldObject; }

    // The player's input, set by the host.
    public class BaseController : MonoBehaviour
    {
        public float Grip, Trigger;
        public Vector2 Stick;
        public bool A, B;
        public float GetGripForce() => Grip;
        public float GetPrimaryInteractionButtonAxis() => Trigger;
        public Vector2 GetThumbStickAxis() => Stick;
        public bool GetAButton() => A;
        public bool GetBButton() => B;
        // No device to buzz.
        public void HapticAction(float delay, float duration, float frequency, float amplitude) { }
    }

    public class Seat : MonoBehaviour
    {
        public enum AxisAssignment { none }
        public Rigidbody seatRb;
        public Transform footLf, footRt;
        public Vector3 minSeatBounds, maxSeatBounds;
        public Vector4 spineRom;
        public AxisAssignment primaryUpDown, primaryLeftRight, secondaryUpDown, secondaryLeftRight;
        public bool blockUnseatAction;
        public RigManager rigManager;
        public Vector3 buttTargetInWorld => transform.position;
        public void TeleportRigToSeat(RigManager rig) => rig.transform.position = transform.position;
        // The rig is not carried along with the seat here.
        public void IngressRig(RigManager rig) => rigManager = rig;
        public void EgressRig(bool keepVelocity) => rigManager = null;
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class RigScreenOptions : MonoBehaviour { }
    public class SmoothFollower : MonoBehaviour { }
    public class CameraController : MonoBehaviour { }
}

namespace Il2CppUltEvents
{
    // Invoke runs what the host wired to it.
    public class UltEventHolder : MonoBehaviour
    {
        public Action Event;
        public void Invoke() => Event?.Invoke();
    }
}

namespace BoneLib
{
    // The local player, set by the host when it spawns the rig.
    public static class Player
    {
        public static RigManager RigManager;
        public static Transform Head;
        public static Hand LeftHand, RightHand;
        public static BaseController LeftController, RightController;
        public static GameObject GetObjectInHand(Hand hand) => hand.HeldObject;
    }
}

namespace BoneLib.Notifications
{
    public sealed class Notification { public string Title, Message; }

    // Shows a message to the player: here, the console, and a list the host can read.
    public static class Notifier
    {
        public static readonly List<string> Shown = new();
        public static void Send(Notification n) { Shown.Add(n.Message); Console.WriteLine($"[notice] {n.Title}: {n.Message}"); }
    }
}
