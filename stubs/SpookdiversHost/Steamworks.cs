// Stand-in for Steamworks.NET: a member's id and the name it goes by in the lobby.
using System.Collections.Generic;

namespace Steamworks;

public struct CSteamID
{
    public ulong m_SteamID;

    public CSteamID(ulong id) => m_SteamID = id;
}

public static class SteamFriends
{
    internal static readonly Dictionary<CSteamID, string> Names = new();

    public static string GetFriendPersonaName(CSteamID id) => Names.TryGetValue(id, out var name) ? name : "[unknown]";
}
