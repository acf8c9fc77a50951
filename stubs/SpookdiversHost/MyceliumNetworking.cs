// Stand-in for the MyceliumNetworking library, in process: a lobby whose data is kept per key as strings,
// members that the host adds and removes, and RPCs delivered to the objects registered under a mod id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Steamworks;

namespace MyceliumNetworking;

public enum ReliableType
{
    Unreliable,
    Reliable
}

[AttributeUsage(AttributeTargets.Method)]
public class CustomRPC : Attribute
{
}

public struct RPCInfo
{
    public CSteamID SenderSteamID;
}

public static class MyceliumNetwork
{
    private static readonly Dictionary<uint, List<object>> NetworkObjects = new();
    private static readonly Dictionary<string, string> LobbyData = new();
    internal static readonly List<CSteamID> Members = new();
    private static ulong _lastId = 76561198000000000;

    public static event Action<CSteamID> PlayerEntered;
    public static event Action<CSteamID> PlayerLeft;

    public static void RegisterNetworkObject(object obj, uint modId)
    {
        if (!NetworkObjects.TryGetValue(modId, out var objects)) NetworkObjects[modId] = objects = new();
        objects.Add(obj);
    }

    public static void RegisterLobbyDataKey(string key) => LobbyData.TryAdd(key, null);

    public static void SetLobbyData(string key, object value) => LobbyData[Registered(key)] = Convert.ToString(value, CultureInfo.InvariantCulture);

    // A key that was never set reads as the type's default.
    public static T GetLobbyData<T>(string key) =>
        LobbyData[Registered(key)] is { } text ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : default;

    private static string Registered(string key) =>
        LobbyData.ContainsKey(key) ? key : throw new KeyNotFoundException($"Lobby data key {key} is not registered");

    // Calls the [CustomRPC] method of that name on each object of the mod, as sent by the local player.
    public static void RPC(uint modId, string methodName, ReliableType reliable, params object[] parameters)
    {
        var info = new RPCInfo { SenderSteamID = Members[0] };
        foreach (var obj in NetworkObjects[modId])
        {
            var method = obj.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method?.GetCustomAttribute<CustomRPC>() != null) method.Invoke(obj, parameters.Append(info).ToArray());
        }
    }

    // The host's side: the first to join is the local player; later members raise PlayerEntered.
    public static CSteamID Join(string personaName)
    {
        var id = new CSteamID(++_lastId);
        SteamFriends.Names[id] = personaName;
        Members.Add(id);
        if (Members.Count > 1) PlayerEntered?.Invoke(id);
        return id;
    }

    public static void Leave(CSteamID id)
    {
        Members.Remove(id);
        PlayerLeft?.Invoke(id);
    }
}
