/*
 * Drives the AutoAttack plug-in through the stub frame loop and checks its effect on the player.
 * Each test calls Host.Start, which builds a fresh player and turns the plug-in on in one mode. It
 * then advances 0.1-second frames with Step or Host.Run and checks m_controls, position, inventory
 * and AutoAttackState. Settings, Host fields and plug-in state are static and shared, so every
 * test depends on Host.Start resetting them.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AutoAttack.Tests;

public class DriveTests
{
    private static Player P => Host.Player;

    private static void Step() => PlayerLoop.Step(0.1f);

    [Fact]
    public void Load_BindsSettingsFromFileAndAppliesAllFourPatches()
    {
        // Mode, ToggleKey and CraftAmmoUpTo come from the written file; RestTimeout has no line
        // there, so 60 is what that entry held without one.
        Assert.Equal((AutoMode.Block, KeyCode.F9, 50, 60f), Host.StartSettings);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "SetControls")).Prefixes);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "OnDeath")).Postfixes);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Humanoid), "EquipItem")).Transpilers);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "UpdateActionQueue")).Transpilers);
    }

    [Fact]
    public void Toggle_OnAnchorsAndSaysSo_OffStopsDriving()
    {
        P.transform.position = new Vector3(3, 0, 4);
        Host.Start(AutoMode.Run);
        Assert.True(AutoAttackState.Active);
        Assert.Equal(Vector3.zero, AutoAttackState.Anchor);
        Assert.True(P.m_controls.run);
        Assert.Contains("[HUD TopLeft] Auto Run on", Host.Log.ToString());

        // A pressed key counts as down during the next Step only; Input.EndFrame clears it at the
        // end of that frame.
        Input.Press(KeyCode.F9);
        Step();
        Assert.False(AutoAttackState.Active);
        Assert.False(P.m_controls.run);
        Assert.Contains("[HUD TopLeft] Auto Run off", Host.Log.ToString());
    }

    [Fact]
    public void Attack_StartsAttacksThroughTheGameWhileAllowed()
    {
        Host.Start(AutoMode.Attack);
        Host.Run(4);
        Assert.InRange(Host.Bow.m_durability, 94, 96);
        Assert.Equal(Host.Bow.m_durability - 50, Host.Inventory.CountItems("ArrowWood"));
        // Attacks go through the game, not through the controls, so m_controls stays at its
        // default.
        Assert.Equal(default, P.m_controls);
    }

    [Fact]
    public void Modes_DriveSetControlsByTheirRules()
    {
        Host.Start(AutoMode.Block);
        Assert.True(P.m_controls is { block: true, blockHold: true });
        // Block presses block on the turn-on frame only and keeps blockHold on in later frames.
        Step();
        Assert.True(P.m_controls is { block: false, blockHold: true });

        Host.Start(AutoMode.Jump);
        Assert.True(P.m_controls.jump);
        P.SetControls(Vector3.zero, false, true, false, false, false, false);
        Assert.False(P.m_controls.jump);
        P.SetControls(Vector3.zero, false, false, false, true, false, false);
        Step();
        Assert.False(P.m_controls.jump);

        Host.Start(AutoMode.Sneak);
        // Crouch is pressed only on the turn-on frame, while the forward walk stays on.
        Assert.True(P.m_controls is { crouch: true, movedir.z: 1 });
        Step();
        Assert.True(P.m_controls is { crouch: false, movedir.z: 1 });

        Host.Start(AutoMode.Dodge);
        Assert.True(P.m_controls.dodge);
    }

    [Fact]
    public void Return_SteersBackToAnchor_NotForRunNorWhileResting()
    {
        Host.Start(AutoMode.Jump);
        // The anchor is the origin, so the way back is (-5, 0, -0.5) normalised, whose x is -5 /
        // 5.025, about -0.995, inside the asserted range.
        P.transform.position = new Vector3(5, 0, 0.5f);
        Step();
        Assert.InRange(P.m_controls.movedir.x, -1, -0.99f);
        Host.Run(2);
        Assert.InRange(P.transform.position.x, 0, 1);

        Host.Start(AutoMode.Run);
        P.transform.position = new Vector3(5, 0, 0);
        Step();
        Assert.Equal(Vector3.forward, P.m_controls.movedir);

        Host.Start(AutoMode.Dodge);
        AutoAttack.RestWhenNotRested.Value = true;
        // RestWhenNotRested is on, so after one second the player is resting, and no steering back
        // happens then.
        Host.Run(1);
        P.transform.position = new Vector3(5, 0, 0);
        Step();
        Assert.Equal(Vector3.zero, P.m_controls.movedir);
    }

    [Fact]
    public void Pause_MenuStopsAll_StaminaWaitStopsAllButBlock()
    {
        Host.Start(AutoMode.Attack);
        Menu.instance.Show(true);
        var durability = Host.Bow.m_durability;
        Host.Run(2);
        Assert.True(AutoAttackState.Paused);
        Assert.Equal(durability, Host.Bow.m_durability);

        Host.Start(AutoMode.Dodge);
        // With stamina at 10, Dodge waits: it stays off past 4 s and is pressed again by about 5 s
        // after the drop.
        P.m_stamina = 10;
        Step();
        Assert.False(P.m_controls.dodge);
        Host.Run(4);
        Assert.False(P.m_controls.dodge);
        Host.Run(1);
        Assert.True(P.m_controls.dodge);

        Host.Start(AutoMode.Block);
        P.m_stamina = 10;
        Step();
        Assert.True(P.m_controls.blockHold);
    }

    [Fact]
    public void Equip_DuringAttack_ForTheLocalPlayerAndItsQueuedEquipOnly()
    {
        Host.Start(AutoMode.Block);
        var club = Host.Inventory.AddItem(Host.Prefab("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon).gameObject, 1);
        var other = new GameObject("Other").AddComponent<Player>();
        other.EquipItem(club);
        Assert.True(other.StartAttack(null, false) && P.StartAttack(null, false));
        // While the plug-in is on, the local player may equip during an attack; the other player
        // may not.
        Assert.True(P.EquipItem(club));
        Assert.False(other.EquipItem(Host.Bow));

        P.QueueAction(Player.MinorActionData.ActionType.Unequip, club);
        other.QueueAction(Player.MinorActionData.ActionType.Unequip, club);
        P.QueueAction(Player.MinorActionData.ActionType.Reload, null);
        // One frame later only the local player's queued Unequip has run; its Reload and the other
        // player's Unequip stay queued.
        Step();
        Assert.Null(P.GetCurrentWeapon());
        var queue = AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");
        Assert.Single(queue(P));
        Assert.Single(queue(other));
        Assert.Equal(club, other.GetCurrentWeapon());

        Input.Press(KeyCode.F9);
        Step();
        Assert.True(P.InAttack());
        Assert.False(P.EquipItem(club));
    }

    [Fact]
    public void Death_OfTheLocalPlayerResetsStateAndCancelsTheSit()
    {
        Host.Start(AutoMode.Block);
        AutoAttack.RestWhenNotRested.Value = true;
        Host.Run(1.5f);
        new GameObject("Other").AddComponent<Player>().SetHealth(0);
        Assert.True(AutoAttackState.Active);
        Assert.True(P.IsSitting());

        // Only the local player's death resets Active and Resting and stands the player up.
        P.SetHealth(0);
        Assert.False(AutoAttackState.Active);
        Assert.False(AutoMaintain.Resting);
        Assert.False(P.IsSitting());
    }
}
