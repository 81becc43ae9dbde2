using System;
using System.IO;
using LobbyHost;
using UnityEngine;

namespace SkyGuard;

/// <summary>
/// Keeps the trucks in step between the players of a lobby: poses and states go out as short binary messages, and
/// those of other players are handed to the truck they name.
/// </summary>
internal static class TruckNet
{
	private const byte PoseMsg = 1;
	private const byte StateMsg = 2;
	private const byte RadarBit = 0x80;

	// 255 means nobody, and the host's small ids stay below it.
	public static byte MyId => Lobby.InLobby ? Lobby.LocalId : (byte)0;
	public static bool InLobby => Lobby.InLobby;

	public static ushort IdOf(Transform root) => Lobby.IdOf(root);

	public static void TakeOwnership(Transform root)
	{
		ushort id = IdOf(root);
		if (id != 0)
			Lobby.TakeOwnership(id);
	}

	public static void Hook() => Lobby.Received += Receive;

	public static void SendPose(Transform root, bool radar, Vector3 pos, Quaternion rot, float speed, float steer, byte flags) =>
		Send(PoseMsg, root, radar, w =>
		{
			w.Write(pos.x);
			w.Write(pos.y);
			w.Write(pos.z);
			w.Write(rot.x);
			w.Write(rot.y);
			w.Write(rot.z);
			w.Write(rot.w);
			w.Write((Half)speed);
			w.Write((Half)steer);
			w.Write(flags);
		});

	public static void SendState(Transform root, bool radar, byte mode, byte lights, bool radarUp, byte driver, byte leader) =>
		Send(StateMsg, root, radar, w =>
		{
			w.Write(mode);
			w.Write(lights);
			w.Write(radarUp);
			w.Write(driver);
			w.Write(leader);
		});

	// A message is its kind (with the radar bit), the truck's network id, then the fields.
	private static void Send(byte kind, Transform root, bool radar, Action<BinaryWriter> fields)
	{
		ushort id = IdOf(root);
		if (id == 0) return;
		var ms = new MemoryStream(40);
		using (var w = new BinaryWriter(ms))
		{
			w.Write((byte)(kind | (radar ? RadarBit : 0)));
			w.Write(id);
			fields(w);
		}
		Lobby.Send(ms.ToArray());
	}

	private static void Receive(byte from, byte[] data)
	{
		if (from == MyId || data.Length < 3) return;
		var r = new BinaryReader(new MemoryStream(data));
		byte kind = r.ReadByte();
		Truck t = Trucks.ById(r.ReadUInt16());
		if (t == null || t.IsRadar != ((kind & RadarBit) != 0)) return;
		try
		{
			if ((kind & ~RadarBit) == PoseMsg)
				t.OnPose(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), (float)r.ReadHalf(), (float)r.ReadHalf(), r.ReadByte());
			else if ((kind & ~RadarBit) == StateMsg)
				t.OnState(r.ReadByte(), r.ReadByte(), r.ReadBoolean(), r.ReadByte(), r.ReadByte());
		}
		catch (EndOfStreamException)
		{
			// A cut-short message is dropped.
		}
	}
}
