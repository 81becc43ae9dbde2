using System.Collections.Generic;
using UnityEngine;

namespace SkyGuard;

/// <summary>
/// Drives the radar truck after the player in follow mode: towards the leader, holding back at a gap, stopping for
/// anyone in its path, and saying why when it has lost its way.
/// </summary>
internal sealed class FollowBrain
{
	private const float Gap = 12f;
	private const float Reach = 400f;
	private const float StuckAfter = 4f;
	private float _stuck;

	public bool Lost { get; private set; }

	// Short enough for the tablet's "LOST CONTACT " line of 22 characters.
	public string Why { get; private set; } = "";

	public void Restart()
	{
		_stuck = 0f;
		Lost = false;
		Why = "";
	}

	public void Think(Vector3 leaderHead, List<Vector3> people, TruckSim sim, float dt, GameWorld world, out float gas, out float brake, out float steer)
	{
		gas = 0f;
		brake = 1f;
		steer = 0f;
		Quaternion heading = Quaternion.Euler(0f, sim.Yaw, 0f);
		Vector3 fwd = heading * Vector3.forward;
		Vector3 to = leaderHead - sim.Pos;
		to.y = 0f;
		float dist = to.magnitude;
		string why = "";
		if (dist > Reach)
			why = "TOO FAR";
		else if (!world.Ground(sim.Pos + fwd * (sim.S.FrontBumper + 3f) + Vector3.up * 3f, 10f, sim.Pos.y + 3f, out _, out _))
			why = "NO GROUND";
		else if (dist > Gap)
		{
			steer = Mathf.Clamp(Vector3.SignedAngle(fwd, to, Vector3.up) / sim.S.MaxSteer, -1f, 1f);
			// The wanted speed falls to nothing at the gap, so the truck stops there.
			float want = Mathf.Min(sim.S.MaxSpeed * 0.6f, (dist - Gap) * 0.6f);
			if (sim.Speed < want)
			{
				gas = Mathf.Clamp01(want - sim.Speed);
				brake = 0f;
			}
			else
				brake = Mathf.Clamp01((sim.Speed - want) * 0.5f);
			// Anyone standing in the lane ahead, out to the braking distance, holds it; the leader is one of them, but
			// the easing to the gap keeps the truck from reaching that far.
			float ahead = sim.S.FrontBumper + 2f + sim.Speed * sim.Speed / 10f;
			foreach (Vector3 p in people)
			{
				Vector3 local = Quaternion.Inverse(heading) * (p - sim.Pos);
				if (local.z > 0f && local.z < ahead && Mathf.Abs(local.x) < sim.S.HalfWidth + 1f)
				{
					gas = 0f;
					brake = 1f;
					break;
				}
			}
		}
		// Pressing on without moving for a few seconds is being stuck.
		_stuck = gas > 0.2f && Mathf.Abs(sim.Speed) < 0.2f ? _stuck + dt : 0f;
		if (why == "" && _stuck > StuckAfter)
			why = "STUCK";
		Why = why;
		Lost = why != "";
	}
}
