/*
 * Drives surface behaviour through Host. Each test starts a fresh morning with Host.Surface, drops
 * the player by clearing isGrounded, then steps frames with Host.Run. It then checks the log, the
 * lobby ready count, the player's gravity and velocity, and which scene is active.
 */
using MyceliumNetworking;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Spookdivers.Tests;

public class SurfaceTests
{
    private static int ReadyPlayers => MyceliumNetwork.GetLobbyData<int>("ReadyPlayers");
    private static string Scene => SceneManager.GetActiveScene().name;

    [Fact]
    public void Fall_BelowMinus90_BlacksOutFreezesAndCountsReady()
    {
        var log = Host.Surface();
        Host.Player.data.isGrounded = false;

        Assert.True(Host.Run(() => Host.Player.transform.position.y < -50, 10));
        PlayerLoop.Step(0.1f);
        Assert.Contains("Waiting for other players to join!", log.ToString());
        Assert.Equal(60, BlackScreen.instance.blackScreenForSeconds);
        Assert.Equal(0, ReadyPlayers);

        // Ready is counted only after later frames, and by then the player is frozen with zero
        // gravity and zero velocity.
        Assert.True(Host.Run(() => ReadyPlayers == 1, 10));
        Assert.Equal(Vector3.zero, Host.Player.data.gravityDirection);
        Assert.Equal(Vector3.zero, Host.Player.refs.ragdoll.rigList[0].linearVelocity);
        Assert.Contains("Diver is Ready!", log.ToString());
    }

    [Fact]
    public void Countdown_AllReady_LoadsDaysLevelAfter3sOrTheForcedScene()
    {
        Host.Surface(levelToPlay: 2);
        Host.Player.data.isGrounded = false;
        Assert.True(Host.Run(() => ReadyPlayers == 1, 10));
        // 2.8 s after ready is just short of the 3 s countdown, so the scene must still be the
        // surface; the next 1 s window crosses the deadline.
        Host.Run(() => false, 2.8f);
        Assert.Equal("SurfaceScene", Scene);
        Assert.True(Host.Run(() => Scene == "HarbourScene", 1));
        Assert.True(MyceliumNetwork.GetLobbyData<bool>("StartedWithoutDivingBell"));

        Host.Surface(levelToPlay: 0);
        // ForceScene is set after Surface, which clears it, so the forced MinesScene replaces the
        // day's level.
        Host.Plugin.ForceScene.Value = true;
        Host.Plugin.SceneName.Value = "MinesScene";
        Host.Player.data.isGrounded = false;
        Assert.True(Host.Run(() => Scene != "SurfaceScene", 12));
        Assert.Equal("MinesScene", Scene);
    }

    [Fact]
    public void Countdown_NotAllReadyInTime_UnfreezesAndCountsBackUntilTheOtherLeaves()
    {
        var log = Host.Surface();
        // A second member who never readies makes the 3 s wait run out, unfreezing the player to
        // normal downward gravity.
        Host.Plugin.ReadyTime.Value = 3;
        var other = MyceliumNetwork.Join("Buddy");
        Host.Player.data.isGrounded = false;

        Assert.True(Host.Run(() => log.ToString().Contains("Diver is not Ready!"), 15));
        Assert.Equal(0, ReadyPlayers);
        Assert.Equal(new Vector3(0, -1, 0), Host.Player.data.gravityDirection);
        Assert.Equal("SurfaceScene", Scene);

        // Once the other member leaves, only the ready local player remains, and level 0 should
        // load FactoryScene.
        MyceliumNetwork.Leave(other);
        Assert.True(Host.Run(() => Scene == "FactoryScene", 10));
    }

    [Fact]
    public void Evening_FallingDoesNothing()
    {
        var log = Host.Surface();
        TimeOfDayHandler.TimeOfDay = TimeOfDay.EVENING;
        Host.Player.data.isGrounded = false;

        // Passing -150 shows the evening fall goes on with nothing stopping it.
        Assert.True(Host.Run(() => Host.Player.transform.position.y < -150, 10));
        Assert.Equal(0, ReadyPlayers);
        Assert.Equal(new Vector3(0, -1, 0), Host.Player.data.gravityDirection);
        Assert.DoesNotContain("Waiting", log.ToString());
    }
}
