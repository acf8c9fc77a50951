/*
 * Checks the plug-in's upkeep while it drives the player: eating again, resting, repairing at a
 * station and crafting ammo. Each test starts through Host.Start and counts HUD messages in the
 * captured log with Count.
 */
using UnityEngine;
using Xunit;

namespace AutoAttack.Tests;

public class UpkeepTests
{
    private static Player P => Host.Player;

    /// <summary>
    /// Split yields one piece more than the number of matches: two messages give three pieces, so
    /// the result is 2.
    /// </summary>
    private static int Count(string text) => Host.Log.ToString().Split("[HUD TopLeft] " + text).Length - 1;

    [Fact]
    public void ReEat_FoodAtItsMarkOrARememberedOneThatRanOut_IsEatenFromTheBag()
    {
        Host.Start(AutoMode.Block);
        // 21 is above ReEatAtRemaining (20), so nothing is eaten; at 20 one raspberry is.
        P.GetFoods()[0].m_time = 21;
        Host.Run(1);
        Assert.Equal(2, Host.Inventory.CountItems("Raspberries"));
        P.GetFoods()[0].m_time = 20;
        Host.Run(1);
        Assert.Equal(1, Host.Inventory.CountItems("Raspberries"));
        Assert.InRange(P.GetFoods()[0].m_time, 98, 100);

        // The food runs out within a frame and the plug-in eats the last raspberry in its place,
        // so a single food stands again.
        P.GetFoods()[0].m_time = 0.01f;
        Host.Run(1);
        Assert.Equal(0, Host.Inventory.CountItems("Raspberries"));
        Assert.Single(P.GetFoods());
    }

    [Fact]
    public void Rest_SitsUntilRested_OrGivesUpAtTimeoutAndRetriesAfter300s()
    {
        Host.Start(AutoMode.Attack);
        AutoAttack.RestWhenNotRested.Value = true;
        Host.Run(1);
        Assert.True(AutoMaintain.Resting && P.IsSitting());
        Host.Run(21);
        Assert.True(P.GetSEMan().HaveStatusEffect("Rested"));
        Assert.False(AutoMaintain.Resting || P.IsSitting());

        Host.Start(AutoMode.Block);
        AutoAttack.RestWhenNotRested.Value = true;
        AutoAttack.RestTimeout.Value = 5;
        // This makes resting take far longer than the 5 s timeout, so it gives up around 5 s in,
        // with one message.
        P.m_secondsToRest = 1000;
        Host.Run(7);
        Assert.False(AutoMaintain.Resting);
        Assert.Equal(1, Count("Could not get Rested (fire nearby? enemy sensing you?)"));
        Host.Run(290);
        Assert.False(AutoMaintain.Resting);
        // Having given up near 5 s, a retry 300 s later falls between 297 s and 308 s after
        // turn-on, as checked.
        Host.Run(11);
        Assert.True(AutoMaintain.Resting);
    }

    [Fact]
    public void Repair_WornWeaponAtAStationInReach_LeavesAfter1sAndRestoresFacing()
    {
        Host.Start(AutoMode.Block);
        CraftingStation.m_allStations[0].transform.position = new Vector3(2.1f, 0, 0);
        Host.Bow.m_durability = 25;
        Host.Run(1);
        Assert.Equal(1, Count("No crafting station within reach (2 m)"));

        Host.Start(AutoMode.Block);
        Host.Bow.m_durability = 25;
        Host.Run(0.5f);
        Assert.Equal(100, Host.Bow.m_durability);
        Assert.True(InventoryGui.IsVisible() && AutoMaintain.StationBusy);
        Assert.Equal(new Vector3(1, 0, 0), P.GetLookDir());
        Host.Run(1);
        Assert.False(InventoryGui.IsVisible());
        Assert.Null(P.m_currentStation);
        Assert.Equal(Vector3.forward, P.GetLookDir());
        // StationBusy stays on for about a further second after the GUI closes.
        Assert.True(AutoMaintain.StationBusy);
        Host.Run(1);
        Assert.False(AutoMaintain.StationBusy);
        Assert.Equal(Quaternion.identity, P.transform.rotation);
    }

    [Fact]
    public void CraftAmmo_BelowTheMark_UpToTheTargetAndEquipped_OrRetryAfter300sWithoutMaterials()
    {
        Host.Start(AutoMode.Block);
        var arrows = P.GetAmmoItem();
        P.UnequipItem(arrows);
        Host.Inventory.RemoveItem(arrows, 50);
        Host.Run(1);
        Assert.Equal(1, Count("Crafted 100 ammo"));
        Assert.Equal(100, P.GetAmmoItem().m_stack);
        // Five crafts of 20 arrows from the five wood give exactly 100.
        Assert.Equal(0, Host.Inventory.CountItems("Wood"));

        Host.Start(AutoMode.Block);
        Host.Inventory.RemoveItem(Host.Inventory.GetItem("Wood"), 5);
        // This leaves 19 arrows, below CraftAmmoBelow (20), with no wood to craft more.
        Host.Inventory.RemoveItem(P.GetAmmoItem(), 31);
        Host.Run(1);
        Assert.Equal(1, Count("Could not craft ammo (materials?)"));
        Host.Run(298);
        Assert.Equal(1, Count("Could not craft ammo (materials?)"));
        Host.Run(3);
        // The second failure message comes 300 s after the first: none more by 299 s, one more by
        // 302 s.
        Assert.Equal(2, Count("Could not craft ammo (materials?)"));
    }
}
