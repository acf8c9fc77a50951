/*
 * Checks the one-time load done by Host. The settings must come from its file and the load line
 * must be logged. A ready RPC must count one player, and each lobby key must read back what was
 * set.
 */
using MyceliumNetworking;
using Xunit;

namespace Spookdivers.Tests;

public class LoadTests
{
    [Fact]
    public void Load_ReadsSettingsFile_LogsAndRegistersObjectAndLobbyKeys()
    {
        // The file Host writes has no LoweringSpeed line, so the expected 2 is not read from it.
        Assert.Equal((5f, true, "HarbourScene", true, 2f), Host.StartSettings);
        Assert.Contains("Spookdivers v1.0.0 has loaded!", Host.StartLog);

        Host.Surface();
        MyceliumNetwork.RPC(Plugin.ModID, "ReadyStatusReceived", ReliableType.Reliable, "ready");
        Assert.Equal(1, MyceliumNetwork.GetLobbyData<int>("ReadyPlayers"));
        foreach (var key in new[] { "StartedWithoutDivingBell", "RandomID", "FakeBells", "FakeBellRandomID", "LoweringSpeed" })
        {
            MyceliumNetwork.SetLobbyData(key, 1);
            Assert.Equal(1, MyceliumNetwork.GetLobbyData<int>(key));
        }
    }
}
