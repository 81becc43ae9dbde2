using System.Collections.Generic;
using BoneLib.Notifications;
using UnityEngine;

namespace SkyGuard;

/// <summary>
/// The live trucks, the one this player drives, and the messages that the player and the tablets are shown.
/// </summary>
internal static class Trucks
{
	public static readonly List<Truck> All = [];
	public static Truck Mine;

	// What the tablets' status line shows until SaidUntil.
	public static string Said = "";
	public static float SaidUntil;

	public static bool IsFrozen(Transform root)
	{
		foreach (Truck t in All)
			if (t.Root == root)
				return t.Frozen;
		return false;
	}

	public static Truck NearestRadar(Vector3 pos, float range) => Nearest(pos, range, true);
	public static Truck NearestLauncher(Vector3 pos, float range) => Nearest(pos, range, false);

	private static Truck Nearest(Vector3 pos, float range, bool radar)
	{
		Truck best = null;
		foreach (Truck t in All)
		{
			if (t.IsRadar != radar || t.Gone) continue;
			float d = Vector3.Distance(t.Root.position, pos);
			if (d <= range)
			{
				best = t;
				range = d;
			}
		}
		return best;
	}

	public static Truck ById(ushort id)
	{
		foreach (Truck t in All)
			if (Truck.Same(t, id))
				return t;
		return null;
	}

	public static void Notify(string text) => Notifier.Send(new Notification { Title = "SkyGuard", Message = text });

	public static void Say(string text)
	{
		Said = text;
		SaidUntil = Time.unscaledTime + 3f;
	}
}
