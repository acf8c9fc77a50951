/*
 * Tests what the Spookdivers plug-in does when the player falls off the surface into a level:
 * bells hidden, player moved, call buttons placed and messages shown. It then checks what the
 * buttons, the RPCs and the fake bell do afterwards. Arrive sets up each test and waits for the
 * call button. Host.Run with a condition returns whether it came true in time; with one that is
 * never true, it is a plain wait. Random spots are checked against tables indexed by the plug-in's
 * random IDs.
 */
using System.IO;
using System.Linq;
using MyceliumNetworking;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace Spookdivers.Tests;

public class BellTests
{
    /// <summary>
    /// Passing true includes the inactive bells, which the tests look for.
    /// </summary>
    private static DivingBell[] Bells => Object.FindObjectOfType<DiveBellParent>().gameObject.GetComponentsInChildren<DivingBell>(true);

    // Falls off the surface and waits in the level until the call buttons stand.
    private static StringWriter Arrive(int levelToPlay = 0, int day = 1, bool fakeBells = false)
    {
        var log = Host.Surface(levelToPlay, day, fakeBells);
        Host.Player.data.isGrounded = false;
        Assert.True(Host.Run(() => Object.FindObjectOfType<CustomButton>() != null, 40));
        return log;
    }

    // A player in another game: what the host's RPCs hand it.
    private class OtherPlayer
    {
        public int Seed;

        [CustomRPC]
        private void RPC_MakeStaticSeed(int seed, RPCInfo info) => Seed = seed;
    }

    [Fact]
    public void Arrival_Factory_HidesBellsTeleportsAndPlacesBothButtons()
    {
        var other = new OtherPlayer();
        // Registered under the plug-in's ModID so that the seed RPC reaches RPC_MakeStaticSeed on
        // it.
        MyceliumNetwork.RegisterNetworkObject(other, Plugin.ModID);
        var log = Arrive(fakeBells: true).ToString();

        var bells = Bells;
        Assert.All(bells[..2], b => Assert.Equal(new Vector3(0, 70, 0), b.transform.Find("Spawns").position));
        // The first two bells are hidden, and a third, SpawnFixBell, stays active far up.
        Assert.Equal(new[] { false, false, true }, bells.Select(b => b.gameObject.activeSelf));
        Assert.Equal("SpawnFixBell", bells[2].name);
        Assert.Equal(1000, bells[2].transform.position.y);
        var position = Host.Player.transform.position;
        Assert.True(position is { y: 80, x: >= -120 and < 60, z: >= -120 and < 60 });
        Assert.Equal(new Vector3(0, -1, 0), Host.Player.data.gravityDirection);
        // Both helmet lines arrive in this order, joined by one newline.
        Assert.Contains("[Helmet] What have you done?\n[Helmet] You need to find a way back...", log);

        var button = Object.FindObjectOfType<CustomButton>();
        Assert.Equal("CallDivingBellButton", button.name);
        Assert.Equal(new Vector3(10, 10, 5), button.transform.localScale);
        Assert.Null(button.GetComponent<UseDivingBellButton>());
        var fake = Object.FindObjectOfType<FakeCustomButton>();
        Assert.Equal("CallFakeDivingBellButton", fake.name);
        Assert.Null(fake.GetComponent<UseDivingBellButton>());
        Assert.NotEqual(Plugin.RandomID, Plugin.FakeBellRandomID);
        // The fake button's spot is the entry of this four-entry table at FakeBellRandomID.
        Assert.Equal(new[] { new Vector3(-123.3f, 0.4f, -45.7f), new Vector3(34.8f, 2.6f, -5.16f), new Vector3(34.5f, 5.5f, 19f), new Vector3(3.5f, -19.9f, -9.22f) }[Plugin.FakeBellRandomID],
            fake.transform.position);
        // s0 is not public in Random.State, so it is read by reflection; the seed sent to other
        // players must equal it.
        Assert.Equal(typeof(Random.State).GetField("s0", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(Random.state), other.Seed);
    }

    [Fact]
    public void Arrival_MinesAndHarbour_UseTheirSpawnsSpotsAndDaysText()
    {
        var log = Arrive(levelToPlay: 1, day: 2).ToString();
        Assert.Equal("MinesScene", SceneManager.GetActiveScene().name);
        Assert.All(Bells[..2], b => Assert.Equal(new Vector3(140, 80, 80), b.transform.Find("Spawns").position));
        // The Mines spawn lands on one of four heights.
        Assert.Contains(Host.Player.transform.position.y, new[] { 80f, 60f, 50f, 56f });
        Assert.Contains("[Helmet] Now this is more than just a \"slip\"...", log);
        Assert.Null(Object.FindObjectOfType<FakeCustomButton>());

        log = Arrive(levelToPlay: 2, day: 3).ToString();
        Assert.True(Host.Player.transform.position is { y: 80, x: >= -48 and < 45, z: >= 0 and < 12 });
        Assert.Contains("[Helmet] Well you know the drill...", log);
        // The harbour button's x is looked up by RandomID, as the fake button's spot is in the
        // factory.
        Assert.Equal(new[] { -22.7f, -51.6f, 27.2f, -1f }[Plugin.RandomID], Object.FindObjectOfType<CustomButton>().transform.position.x);
    }

    [Fact]
    public void Arrival_LevelLoadedWithTheBell_IsLeftAlone()
    {
        Host.Surface();
        Photon.Pun.PhotonNetwork.LoadLevel("FactoryScene");
        // A fifteen-second plain wait, so any arrival handling would have had time to run.
        Host.Run(() => false, 15);
        Assert.All(Bells, b => Assert.True(b.gameObject.activeSelf));
        Assert.Equal(Vector3.zero, Host.Player.transform.position);
        Assert.Null(Object.FindObjectOfType<CustomButton>());
    }

    [Fact]
    public void CallBell_ButtonBringsAnInactiveBellDownAndOpensIt()
    {
        var log = Arrive();
        var button = Object.FindObjectOfType<CustomButton>();
        Assert.True(button.IsValid(Host.Player));
        Assert.Equal("Call the Diving Bell", button.hoverText);
        button.Interact(Host.Player);
        // Each button calls once: after Interact it is no longer valid.
        Assert.False(button.IsValid(Host.Player));
        Assert.Contains("[Helmet] The Diving Bell has been called!", log.ToString());

        // The called bell waits inactive at y 150; it appears between 4.9 and 9.9 s later, opened
        // and landed between y -1 and 0.
        var bell = Bells.Single(b => !b.gameObject.activeSelf && b.transform.position.y == 150);
        Host.Run(() => false, 4.9f);
        Assert.False(bell.gameObject.activeSelf);
        Assert.True(Host.Run(() => bell.opened, 5));
        Assert.True(bell.gameObject.activeSelf);
        Assert.InRange(bell.transform.position.y, -1, 0);
    }

    [Fact]
    public void Buttons_DrawOnlyAnInactiveBellNeverTheEmptySlot()
    {
        Arrive(fakeBells: true);
        Interactable[] buttons = [Object.FindObjectOfType<CustomButton>(), Object.FindObjectOfType<FakeCustomButton>()];
        for (var seed = 0; seed < 40; seed++)
        {
            // Both clicked flags are cleared each round so every click is taken; the seeds
            // alternate between the two buttons.
            Host.Plugin.CalledBellButtonClicked = Host.Plugin.CalledFakeBellButtonClicked = false;
            Random.InitState(seed);
            buttons[seed % 2].Interact(Host.Player);
        }

        // After 40 calls only the two bells hidden on arrival stand at y 150, so no call drew
        // anything else.
        Assert.Equal(2, Bells.Count(b => b.transform.position.y == 150));
    }

    [Fact]
    public void CallBell_IndexThatIsNoBell_IsIgnoredWithWarning()
    {
        var log = Arrive();
        foreach (var index in new[] { -1, 3, 4 })
        {
            // Each bad index goes through both RPCs: three indices with two calls each give six
            // warnings.
            MyceliumNetwork.RPC(Plugin.ModID, "DivingBellButtonClicked", ReliableType.Reliable, index);
            MyceliumNetwork.RPC(Plugin.ModID, "FakeDivingBellButtonClicked", ReliableType.Reliable, index, 0);
        }

        Assert.Equal(6, log.ToString().Split($"Ignoring diving bell call with invalid index").Length - 1);
        Assert.DoesNotContain("has been called", log.ToString());
    }

    [Fact]
    public void FakeBell_ClosesOnPlayerKillsWhoStepsOutAndRisesAway()
    {
        var log = Arrive(fakeBells: true);
        Object.FindObjectOfType<FakeCustomButton>().Interact(Host.Player);
        var bell = Bells.Single(b => b.transform.position.y == 150);
        Assert.True(Host.Run(() => bell.opened, 10));

        Host.Player.transform.position = bell.transform.position;
        Assert.True(Host.Run(() => bell.doorsLocked, 2));
        Assert.Contains("The diving bell's door closes", log.ToString());
        Host.Player.transform.position += new Vector3(5, 0, 0);
        Assert.True(Host.Run(() => Host.Player.data.dead, 2));
        Assert.True(Host.Run(() => !bell.gameObject.activeSelf, 160));
        Assert.True(bell.transform.position.y >= 150);
    }

    [Fact]
    public void FakeBell_ShowsTheOddityOfItsMod()
    {
        Arrive(fakeBells: true);
        var bell = Bells[0];
        var screen = bell.transform.GetChild(2).GetChild(2).GetChild(0).GetChild(1);
        foreach (var mod in new[] { 0, 1, 2, 4 })
        {
            // Stopping the plug-in's coroutines and clearing opened before each RPC means each
            // wait sees only the new call open the bell.
            Host.Plugin.StopAllCoroutines();
            bell.opened = false;
            MyceliumNetwork.RPC(Plugin.ModID, "FakeDivingBellButtonClicked", ReliableType.Reliable, 0, mod);
            Assert.True(Host.Run(() => bell.opened, 10));
        }

        // These checks see the same bell after all four calls, not after one alone.
        Assert.Equal("DiveOS   V0.00rc", screen.GetChild(0).GetComponent<TMP_Text>().text);
        Assert.Equal("You are being watched", screen.GetChild(2).GetComponent<TMP_Text>().text);
        Assert.False(bell.transform.GetChild(2).GetChild(1).gameObject.activeSelf);
        var light = bell.transform.GetChild(1).GetChild(8).gameObject;
        Assert.True(light.activeSelf);
        Assert.True(Host.Run(() => !light.activeSelf, 16));
    }
}
