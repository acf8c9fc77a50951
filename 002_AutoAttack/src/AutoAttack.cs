/*
 * Harmony patches that act only for the local player while AutoAttackState is active. The
 * SetControls prefix first steers the character back toward the anchor and then overwrites the
 * control flags for the selected mode. EquipDuringAutoAttack supplies transpilers that swap
 * InAttack calls for checks that let equipping through. The OnDeath postfix clears the shared
 * state so nothing stays driven after death. AutoMaintain.Resting and StationBusy suspend the
 * steering and driving, and ResourceWait.Waiting suspends every mode except Block.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AutoAttack;

/// <summary>
/// Attack is never driven by the prefix, because the drive condition excludes it, so the game's own
/// attack handling applies unchanged.
/// </summary>
public enum AutoMode
{
    Attack,
    Run,
    Jump,
    Sneak,
    Block,
    Dodge
}

// Drives the selected mode's input while auto-attacking. Block is pressed on the first driven frame and then held.
[HarmonyPatch(typeof(Player), "SetControls")]
internal static class Player_SetControls_DriveMode
{
    /// <summary>
    /// Reads Player's private crouch toggle directly on each call.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, bool> CrouchToggledRef =
        AccessTools.FieldRefAccess<Player, bool>("m_crouchToggled");

    /// <summary>
    /// Static flag shared across frames: it is true once a driven Block frame has sent the press,
    /// and the prefix clears it whenever Block is not driven.
    /// </summary>
    private static bool _blockWasFaked;

    // Pulls the character back to the auto-attack anchor once it has drifted away, by replacing the
    // movement direction: forward becomes toward the anchor, sideways its projection onto the view-relative
    // strafe axis. Run and Sneak set their own direction, so they are skipped.
    private static void ReturnToAnchor(Player player, AutoMode mode, ref Vector3 movedir)
    {
        if (player != Player.m_localPlayer || !AutoAttackState.Active || AutoAttackState.Paused ||
            !AutoAttack.ReturnToStart.Value || mode == AutoMode.Run || mode == AutoMode.Sneak ||
            AutoMaintain.Resting || AutoMaintain.StationBusy)
        {
            return;
        }

        // The anchor offset is flattened, so a height difference alone never triggers a return.
        var toAnchor = AutoAttackState.Anchor - player.transform.position;
        toAnchor.y = 0f;
        if (toAnchor.magnitude <= AutoAttack.ReturnTolerance.Value)
        {
            return;
        }

        var lookDir = player.GetLookDir();
        lookDir.y = 0f;
        lookDir.Normalize();
        // Cross(up, look) gives the rightward axis, so looking north (0,0,1) yields (1,0,0), which
        // is east.
        var strafeDir = Vector3.Cross(Vector3.up, lookDir);
        toAnchor.Normalize();
        // Movement input is view-relative. With an anchor due east while looking north, toAnchor
        // is (1,0,0), which gives movedir (1,0,0), a pure strafe right.
        movedir = new Vector3(Vector3.Dot(toAnchor, strafeDir), 0f, Vector3.Dot(toAnchor, lookDir));
    }

    private static void Prefix(Player __instance, ref Vector3 movedir, ref bool block, ref bool blockHold,
        ref bool jump, ref bool crouch, ref bool run, ref bool dodge)
    {
        var mode = AutoAttack.Mode.Value;
        ReturnToAnchor(__instance, mode, ref movedir);
        // While resources are awaited, only Block keeps being driven, and not while resting or
        // busy at a station. Every other mode pauses until the wait ends.
        var drive = __instance == Player.m_localPlayer && AutoAttackState.Active && !AutoAttackState.Paused &&
                    mode != AutoMode.Attack && (!ResourceWait.Waiting() || (mode == AutoMode.Block &&
                        !AutoMaintain.Resting && !AutoMaintain.StationBusy));

        // Reset whenever Block is not being driven, so the next driven Block starts with a fresh press.
        if (!drive || mode != AutoMode.Block)
        {
            _blockWasFaked = false;
        }

        if (!drive)
        {
            return;
        }

        switch (mode)
        {
            case AutoMode.Run:
                // Running needs a movement direction, so force one and request running.
                movedir = Vector3.forward;
                run = true;
                break;
            case AutoMode.Sneak:
                // Crouch is requested only while the toggle is off, so a crouched character is not
                // sent the input again.
                if (!CrouchToggledRef(__instance))
                {
                    crouch = true;
                }

                movedir = Vector3.forward;
                break;
            case AutoMode.Jump:
                // Skip the jump while blocking is held or the player has toggled crouch.
                if (!blockHold && !CrouchToggledRef(__instance))
                {
                    jump = true;
                }

                break;
            case AutoMode.Dodge:
                dodge = true;
                break;
            case AutoMode.Block:
                // Press Block on the first driven frame only, then keep it held.
                block = !_blockWasFaked;
                blockHold = true;
                _blockWasFaked = true;
                break;
        }
    }
}

// Lets the local player equip items and run queued equip actions while auto-attacking.
internal static class EquipDuringAutoAttack
{
    private static readonly MethodInfo BlocksEquipMethod =
        AccessTools.Method(typeof(EquipDuringAutoAttack), nameof(BlocksEquip));

    private static readonly MethodInfo BlocksQueuedActionMethod =
        AccessTools.Method(typeof(EquipDuringAutoAttack), nameof(BlocksQueuedAction));

    private static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> ActionQueueRef =
        AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");

    /// <summary>
    /// The bypass applies only to the local player during auto-attack; every other humanoid keeps
    /// the normal InAttack result.
    /// </summary>
    private static bool BypassEnabled(Humanoid self) => AutoAttackState.Active && self == Player.m_localPlayer;

    public static bool BlocksEquip(Humanoid self)
    {
        return !BypassEnabled(self) && self.InAttack();
    }

    // While auto-attacking, a queued Equip or Unequip action may proceed even during an attack.
    public static bool BlocksQueuedAction(Humanoid self)
    {
        if (BypassEnabled(self))
        {
            // The cast holds because BypassEnabled has already confirmed self is the local player.
            var queue = ActionQueueRef((Player)self);
            if (queue.Count > 0)
            {
                // Only the front of the queue is checked; any other action type still waits for
                // the attack to end.
                Player.MinorActionData.ActionType next = queue[0].m_type;
                if (next == Player.MinorActionData.ActionType.Equip ||
                    next == Player.MinorActionData.ActionType.Unequip)
                {
                    return false;
                }
            }
        }

        return self.InAttack();
    }

    public static IEnumerable<CodeInstruction> TranspileBlocksEquip(IEnumerable<CodeInstruction> instructions)
    {
        return ReplaceInAttackCall(instructions, BlocksEquipMethod);
    }

    public static IEnumerable<CodeInstruction> TranspileBlocksQueuedAction(IEnumerable<CodeInstruction> instructions)
    {
        return ReplaceInAttackCall(instructions, BlocksQueuedActionMethod);
    }

    /// <summary>
    /// Yields the instructions unchanged except for the InAttack calls, which are rewritten in
    /// place.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceInAttackCall(IEnumerable<CodeInstruction> instructions,
        MethodInfo replacement)
    {
        // Every InAttack call is redirected to the replacement, which takes the same instance as its argument.
        foreach (CodeInstruction instruction in instructions)
        {
            // Matching uses only the method name, so any method named InAttack is caught. The
            // opcode becomes Call because the replacement is static; the instance already on the
            // stack becomes its Humanoid argument.
            if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call) &&
                instruction.operand is MethodInfo { Name: "InAttack" })
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
            }

            yield return instruction;
        }
    }
}

[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class Player_OnDeath_ResetAutoAttack
{
    /// <summary>
    /// Only the local player's death resets the state; other players dying leave it untouched.
    /// </summary>
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
        {
            AutoAttackState.Reset();
        }
    }
}

// The plug-in: binds the settings and applies the patches. The toggle key turns it on at the player's position and
// off again; while on it keeps up the player every frame and, in Attack mode, starts attacks itself.
[BepInPlugin("AutoAttack", "AutoAttack", "1.0.0")]
public class AutoAttack : BaseUnityPlugin
{
    public static AutoAttack Instance { get; private set; }
    public static ConfigEntry<AutoMode> Mode;
    public static ConfigEntry<bool> ReturnToStart;
    public static ConfigEntry<float> ReturnTolerance;
    public static ConfigEntry<int> ReEatAtRemaining;
    public static ConfigEntry<bool> RestWhenNotRested;
    public static ConfigEntry<float> RestTimeout;
    public static ConfigEntry<int> RepairAtDurability;
    public static ConfigEntry<int> CraftAmmoBelow;
    public static ConfigEntry<int> CraftAmmoUpTo;
    public static ConfigEntry<KeyCode> ToggleKey;

    private void Awake()
    {
        Instance = this;
        Mode = Config.Bind("General", "Mode", AutoMode.Attack, "Attack, Run, Jump, Sneak, Block or Dodge.");
        ToggleKey = Config.Bind("General", "ToggleKey", KeyCode.F8, "Turns it on and off.");
        ReturnToStart = Config.Bind("General", "ReturnToStart", true, "Walk back to where it was turned on.");
        ReturnTolerance = Config.Bind("General", "ReturnTolerance", 1f, "Metres of drift before walking back.");
        ReEatAtRemaining = Config.Bind("Upkeep", "ReEatAtRemaining", 20, "Percent of a food's time left at which it is eaten again; 0 is off.");
        RestWhenNotRested = Config.Bind("Upkeep", "RestWhenNotRested", true, "Sit until Rested.");
        RestTimeout = Config.Bind("Upkeep", "RestTimeout", 60f, "Seconds to sit before giving up on Rested.");
        RepairAtDurability = Config.Bind("Upkeep", "RepairAtDurability", 25, "Percent of durability at which the weapon is repaired; 0 is off.");
        CraftAmmoBelow = Config.Bind("Upkeep", "CraftAmmoBelow", 20, "Craft ammo when fewer are carried; 0 is off.");
        CraftAmmoUpTo = Config.Bind("Upkeep", "CraftAmmoUpTo", 100, "Craft ammo up to this many.");

        var harmony = new Harmony("AutoAttack");
        harmony.PatchAll();
        // The game's InAttack checks that hold equipping back.
        harmony.Patch(AccessTools.Method(typeof(Humanoid), "EquipItem"),
            transpiler: new HarmonyMethod(typeof(EquipDuringAutoAttack), nameof(EquipDuringAutoAttack.TranspileBlocksEquip)));
        harmony.Patch(AccessTools.Method(typeof(Player), "UpdateActionQueue"),
            transpiler: new HarmonyMethod(typeof(EquipDuringAutoAttack), nameof(EquipDuringAutoAttack.TranspileBlocksQueuedAction)));
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        if (Input.GetKeyDown(ToggleKey.Value))
        {
            if (AutoAttackState.Active)
            {
                AutoAttackState.Reset();
                ShowMessage("Auto " + Mode.Value + " off");
            }
            else
            {
                AutoAttackState.Active = true;
                AutoAttackState.Anchor = player.transform.position;
                AutoMaintain.Reset();
                ShowMessage("Auto " + Mode.Value + " on");
            }
        }

        if (!AutoAttackState.Active)
        {
            return;
        }

        AutoAttackState.Paused = Menu.IsVisible() || InventoryGui.IsVisible();
        AutoMaintain.Tick(player);
        // Attack goes through the game's own call, which is why the SetControls prefix leaves it alone.
        if (Mode.Value == AutoMode.Attack && !AutoAttackState.Paused && !AutoMaintain.Resting &&
            !AutoMaintain.StationBusy && !ResourceWait.Waiting())
        {
            player.StartAttack(null, false);
        }
    }

    public void ShowMessage(string text)
    {
        Logger.LogInfo(text);
        MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
    }
}

internal static class AutoAttackState
{
    public static bool Active;
    public static bool Paused;
    public static Vector3 Anchor;

    // Turning off or dying also cancels a sit or a station visit.
    public static void Reset()
    {
        Active = false;
        Paused = false;
        AutoMaintain.Reset();
    }
}

// Waiting starts when the local player's stamina falls to a tenth of its maximum and lasts until it is full.
internal static class ResourceWait
{
    private static bool _waiting;

    public static bool Waiting()
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            return false;
        }

        if (player.GetStamina() <= player.GetMaxStamina() * 0.1f)
        {
            _waiting = true;
        }
        else if (player.GetStamina() >= player.GetMaxStamina())
        {
            _waiting = false;
        }

        return _waiting;
    }
}
