using System;
using System.IO;
using MyceliumNetworking;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Spookdivers.Tests;

// Plays the loader and the game once for all tests: the plug-in from its settings file, a room with the local player.
internal static class Host
{
    public static readonly Plugin Plugin;
    public static readonly Player Player;
    public static readonly string StartLog;
    public static readonly (float, bool, string, bool, float) StartSettings;

    static Host()
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/Spookdivers.cfg", "[SETTINGS]\nReadyTime = 5\nForceScene = true\nSceneName = HarbourScene\nFakeBells = true\n");
        var log = Capture();
        var loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        Plugin = loader.AddComponent<Plugin>();
        PlayerLoop.Step();
        StartLog = log.ToString();
        StartSettings = (Plugin.ReadyTime.Value, Plugin.ForceScene.Value, Plugin.SceneName.Value, Plugin.FakeBellsConfig.Value, Plugin.LoweringSpeedConfig.Value);
        MyceliumNetwork.Join("Diver");
        PhotonNetwork.CreateRoom("Tests");
        var playerObject = new GameObject("Diver");
        Object.DontDestroyOnLoad(playerObject);
        Player = Player.localPlayer = playerObject.AddComponent<Player>();
    }

    public static StringWriter Capture()
    {
        var writer = new StringWriter();
        Console.SetOut(writer);
        return writer;
    }

    // A fresh morning on the surface, the player standing at the edge; the log from here on.
    public static StringWriter Surface(int levelToPlay = 0, int day = 1, bool fakeBells = false)
    {
        Plugin.StopAllCoroutines();
        Plugin.ForceScene.Value = false;
        Plugin.FakeBellsConfig.Value = fakeBells;
        Plugin.LoweringSpeedConfig.Value = 50;
        TimeOfDayHandler.TimeOfDay = TimeOfDay.MORNING;
        SurfaceNetworkHandler.RoomStats = new RoomStatsHolder { CurrentQuotaDay = day, LevelToPlay = levelToPlay };
        Player.transform.position = Vector3.zero;
        Player.data = new Player.PlayerData();
        Player.refs.ragdoll.rigList[0].linearVelocity = Vector3.zero;
        var log = Capture();
        SceneManager.LoadScene("SurfaceScene");
        PlayerLoop.Step();
        return log;
    }

    // Steps frames of 100 ms until the condition holds or the time is up; says whether it held.
    public static bool Run(Func<bool> until, float seconds)
    {
        for (var end = Time.time + seconds; Time.time < end; PlayerLoop.Step(0.1f))
        {
            if (until()) return true;
        }

        return until();
    }
}
