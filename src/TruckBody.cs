using UnityEngine;

namespace SkyGuard;

internal enum TruckMode
{
	Manual,
	Follow,
	Park,
}

/// <summary>
/// How the driven truck's body is smoothed between physics steps. MatchRig takes what most of the player's rig
/// uses, so the cab and the player seated in it move in step.
/// </summary>
internal enum TruckSmoothing
{
	None,
	Interpolate,
	MatchRig,
}

/// <summary>
/// The truck's rigidbody: kinematic and moved by code to where the sim puts it.
/// </summary>
internal static class TruckBody
{
	public static void Prepare(Rigidbody rb)
	{
		rb.isKinematic = true;
		rb.useGravity = false;
		rb.interpolation = RigidbodyInterpolation.None;
	}

	public static void Apply(Rigidbody rb, TruckSmoothing smoothing, RigidbodyInterpolation rigInterpolation)
	{
		rb.interpolation = smoothing == TruckSmoothing.None ? RigidbodyInterpolation.None
			: smoothing == TruckSmoothing.Interpolate ? RigidbodyInterpolation.Interpolate : rigInterpolation;
	}

	public static void Stop(Rigidbody rb)
	{
		rb.velocity = Vector3.zero;
		rb.angularVelocity = Vector3.zero;
		rb.interpolation = RigidbodyInterpolation.None;
	}

	public static void Move(Rigidbody rb, Vector3 pos, Quaternion rot, float dt)
	{
		// A body left dynamic is given the velocity that reaches the pose, so it does not fight the move.
		if (!rb.isKinematic)
		{
			rb.velocity = (pos - rb.position) / dt;
			rb.angularVelocity = Vector3.zero;
		}
		rb.MovePosition(pos);
		rb.MoveRotation(rot);
	}
}
