// Stand-in for the lobby host that carries players and messages between game instances: whether this player
// has joined, its small id, the other players and their heads, a network id and owner per spawned root, and
// the message channel. What goes out is kept as bytes; the host hands in bytes as if another player sent them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LobbyHost;

public static class Lobby
{
    public static bool InLobby;
    public static byte LocalId;
    public static readonly List<Transform> OtherHeads = new();
    public static readonly List<byte[]> Sent = new();
    public static event Action<byte, byte[]> Received;
    private static readonly Dictionary<Transform, ushort> Ids = new();
    private static readonly Dictionary<ushort, byte> Owners = new();

    // The host gives each networked root an id when it spawns it.
    public static ushort Register(Transform root) => Ids[root] = (ushort)(Ids.Count + 1);
    public static ushort IdOf(Transform root) => Ids.GetValueOrDefault(root);
    public static void TakeOwnership(ushort id) => Owners[id] = LocalId;
    public static byte OwnerOf(ushort id) => Owners.GetValueOrDefault(id, (byte)255);
    public static void Send(byte[] message) => Sent.Add(message);
    public static void Deliver(byte from, byte[] message) => Received?.Invoke(from, message);

    public static void Reset()
    {
        InLobby = false; LocalId = 0; Received = null;
        OtherHeads.Clear(); Sent.Clear(); Ids.Clear(); Owners.Clear();
    }
}
