using UnityEngine;

namespace SkyGuard;

/// <summary>
/// The scene as one truck sees it: the ground under a point and solid things in its way, leaving out the truck itself.
/// </summary>
internal sealed class GameWorld
{
	private readonly Transform _root;

	public GameWorld(Transform root)
	{
		_root = root;
	}

	// The truck's own colliders and triggers never count. Ground is never on a body; loose bodies such as props and
	// players never block the truck, but a kinematic one such as another truck does.
	private bool Skip(Collider c, bool anyBody) =>
		c == null || c.isTrigger || c.transform.IsChildOf(_root) || (c.attachedRigidbody is { } rb && (anyBody || !rb.isKinematic));

	public bool Ground(Vector3 from, float length, float maxHeight, out Vector3 point, out Vector3 normal)
	{
		point = from;
		normal = Vector3.up;
		float best = float.MaxValue;
		// RaycastAll returns hits unordered, so the nearest is looked for.
		foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, length, -1, QueryTriggerInteraction.Ignore))
		{
			if (Skip(h.collider, true) || h.point.y > maxHeight || h.distance >= best) continue;
			best = h.distance;
			point = h.point;
			normal = h.normal;
		}
		return best < float.MaxValue;
	}

	public bool Blocked(Vector3 from, Vector3 dir, float length)
	{
		foreach (RaycastHit h in Physics.RaycastAll(from, dir, length, -1, QueryTriggerInteraction.Ignore))
			if (!Skip(h.collider, false))
				return true;
		return false;
	}
}
