using UnityEngine;

namespace SkyGuard;

/// <summary>
/// A truck's measures along its own axes: z forward from the root, x to the right.
/// </summary>
internal sealed class TruckSpec
{
	public float FrontAxle;
	public float RearAxle;
	public float HalfTrack;
	public float FrontBumper;
	public float RearBumper;
	public float HalfWidth;
	public float MaxSteer;
	public float MaxSpeed = 16f;
}

/// <summary>
/// Moves a truck over the ground: a bicycle model on the wheelbase, its wheels set on the ground each step.
/// </summary>
internal sealed class TruckSim
{
	private const float Accel = 2.5f;
	private const float BrakeDecel = 7f;
	// Rolling drag with no pedal pressed, so a truck left alone comes to rest.
	private const float Coast = 0.4f;
	private const float ReverseMax = 4f;
	private const float SteerRate = 60f;
	// How far the ground may rise under a wheel in one step: a kerb, not a wall.
	private const float Climb = 1.5f;

	public readonly TruckSpec S;
	public Vector3 Pos;
	public float Yaw;
	public float Pitch;
	public float Roll;
	public float Speed;
	public float Steer;
	public float Spin;
	public bool BrakeOn;
	public bool ReverseOn;
	public bool AllowReverse;

	public TruckSim(TruckSpec spec)
	{
		S = spec;
	}

	public Quaternion Rot => Quaternion.Euler(Pitch, Yaw, Roll);

	private float Wheelbase => S.FrontAxle - S.RearAxle;

	public void Reset(Vector3 pos, Quaternion rot)
	{
		Vector3 e = rot.eulerAngles;
		Pos = pos;
		Yaw = e.y;
		Pitch = e.x > 180f ? e.x - 360f : e.x;
		Roll = 0f;
		Speed = 0f;
		Steer = 0f;
		BrakeOn = ReverseOn = false;
	}

	// Sets the pose on the ground straight below it; a truck in the air may be up to 12 m above it.
	public bool Settle(GameWorld world)
	{
		if (!Contacts(world, Pos, Yaw, 3f, 12f, out float y, out float pitch, out float roll)) return false;
		Pos.y = y;
		Pitch = pitch;
		Roll = roll;
		return true;
	}

	public void Step(float gas, float brake, float steer, float dt, GameWorld world)
	{
		Steer = Mathf.MoveTowards(Steer, Mathf.Clamp(steer, -1f, 1f) * S.MaxSteer, SteerRate * dt);
		// The gear changes only at a standstill: brake held engages reverse, gas takes it out.
		if (!AllowReverse)
			ReverseOn = false;
		else if (Mathf.Abs(Speed) < 0.1f)
		{
			if (brake > 0.1f && gas < 0.1f) ReverseOn = true;
			else if (gas > 0.1f) ReverseOn = false;
		}
		// In reverse the brake pedal drives the truck backward and gas stops it.
		float drive = ReverseOn ? brake : gas;
		float stop = ReverseOn ? gas : brake;
		BrakeOn = stop > 0.1f;
		float v = ReverseOn ? -Speed : Speed;
		v += (drive * Accel - stop * BrakeDecel - (drive < 0.05f ? Coast : 0f)) * dt;
		v = Mathf.Clamp(v, 0f, ReverseOn ? ReverseMax : S.MaxSpeed);
		float speed = ReverseOn ? -v : v;

		Quaternion heading = Quaternion.Euler(0f, Yaw, 0f);
		Vector3 fwd = heading * Vector3.forward;
		if (Mathf.Abs(speed) > 0.01f)
		{
			// Looks from the bumper in the direction of travel, at both corners and the middle.
			Vector3 bumper = Pos + Vector3.up + fwd * (speed > 0f ? S.FrontBumper : S.RearBumper);
			for (int i = -1; i <= 1; i++)
				if (world.Blocked(bumper + heading * Vector3.right * (i * S.HalfWidth), speed > 0f ? fwd : -fwd, Mathf.Abs(speed) * dt + 0.3f))
				{
					Speed = 0f;
					return;
				}
		}

		// The rear axle rolls along the heading and the steered front axle turns it.
		float yaw = Yaw + speed * Mathf.Tan(Steer * Mathf.Deg2Rad) / Wheelbase * Mathf.Rad2Deg * dt;
		Vector3 rear = Pos + fwd * S.RearAxle + Quaternion.Euler(0f, (Yaw + yaw) * 0.5f, 0f) * Vector3.forward * (speed * dt);
		Vector3 pos = rear - Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * S.RearAxle;
		if (!Contacts(world, pos, yaw, Climb, 4f, out float y, out float pitch, out float roll))
		{
			Speed = 0f;
			return;
		}
		Pos = new Vector3(pos.x, y, pos.z);
		Yaw = yaw;
		Pitch = pitch;
		Roll = roll;
		Speed = speed;
		Spin += speed * dt;
	}

	// Casts for the ground under the four wheel contacts of a pose: the height at the root, pitch and roll.
	private bool Contacts(GameWorld world, Vector3 pos, float yaw, float above, float depth, out float y, out float pitch, out float roll)
	{
		y = pitch = roll = 0f;
		float front = 0f, rear = 0f, left = 0f, right = 0f;
		Quaternion heading = Quaternion.Euler(0f, yaw, 0f);
		for (int i = 0; i < 4; i++)
		{
			bool isFront = i < 2;
			bool isLeft = i % 2 == 0;
			Vector3 at = pos + heading * new Vector3(isLeft ? -S.HalfTrack : S.HalfTrack, 0f, isFront ? S.FrontAxle : S.RearAxle);
			// Anything higher than `above` over the truck's height is overhead, not ground.
			if (!world.Ground(at + Vector3.up * above, above + depth, pos.y + above, out Vector3 p, out _)) return false;
			if (isFront) front += p.y / 2f; else rear += p.y / 2f;
			if (isLeft) left += p.y / 2f; else right += p.y / 2f;
		}
		pitch = Mathf.Atan2(rear - front, Wheelbase) * Mathf.Rad2Deg;
		roll = Mathf.Atan2(right - left, 2f * S.HalfTrack) * Mathf.Rad2Deg;
		y = rear + (front - rear) * (-S.RearAxle / Wheelbase);
		return true;
	}
}
