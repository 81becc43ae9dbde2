using System.Collections.Generic;
using LobbyHost;
using UnityEngine;

namespace SkyGuard;

internal static class FusionPlayers
{
    // The other players' heads; outside a lobby there are none.
    public static IEnumerable<Vector3> Heads()
    {
        if (!Lobby.InLobby) yield break;
        foreach (var h in Lobby.OtherHeads) if (h != null) yield return h.position;
    }
}
