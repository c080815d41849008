/*
 * Maps between connected Valheim peers and SteamID64 strings. A peer is matched to the player-list
 * entry that shares its character id. That entry's platform user id is converted only when its
 * platform is Steam and it parses to a 17-digit number. TryFindPeer scans the ready peers for an
 * exact ordinal match.
 */
using System.Linq;
using Splatform;

namespace WeltaFen;

internal static class SteamIdentity
{
    internal static bool TryGetSteamId64(ZNetPeer peer, out string steamId64)
    {
        steamId64 = "";
        // A peer without a spawned character (ZDOID.None) cannot be matched to a player entry and
        // yields false.
        if (peer == null || ZNet.instance == null || peer.m_characterID == ZDOID.None)
            return false;
        var player = ZNet.instance.GetPlayerList()
            .FirstOrDefault(x => x.m_characterID == peer.m_characterID);
        return TryGetSteamId64(player.m_userInfo.m_id, out steamId64);
    }

    internal static bool TryFindPeer(string steamId64, out ZNetPeer resolvedPeer)
    {
        resolvedPeer = null;
        // Malformed input is rejected before any peer is scanned.
        if (!SteamIdAccess.IsValidSteamId64(steamId64) || ZNet.instance == null) return false;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer.IsReady() && TryGetSteamId64(peer, out string value) &&
                string.Equals(value, steamId64, System.StringComparison.Ordinal))
            {
                resolvedPeer = peer;
                return true;
            }
        }
        return false;
    }

    // Only a native Valheim Steam platform id may be converted.
    internal static bool TryGetSteamId64(PlatformUserID platformUserId, out string steamId64)
    {
        steamId64 = "";
        if (!platformUserId.IsValid ||
            !string.Equals(platformUserId.m_platform.ToString(), "Steam", System.StringComparison.OrdinalIgnoreCase) ||
            !platformUserId.TryParseAsUInt64(out ulong parsed))
        {
            return false;
        }
        string candidate = parsed.ToString();
        if (!SteamIdAccess.IsValidSteamId64(candidate))
            return false;
        steamId64 = candidate;
        return true;
    }
}
