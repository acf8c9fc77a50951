/*
 * Periodic upkeep for the local player, driven by Tick. On every call, Tick first advances a
 * pending station exit, which hides the GUI one second after the interaction and restores facing
 * and clears StationBusy one second after that. At most every half second it then re-eats food,
 * manages resting and possibly visits a crafting station. Resting and StationBusy are read by the
 * SetControls prefix to stop steering and mode driving. Reset cancels any sit or station visit,
 * zeroes the retry timers and reseeds the remembered foods from what is eaten now.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace AutoAttack;

internal static class AutoMaintain
{
    /// <summary>
    /// All times here are in seconds and are compared against Time.time.
    /// </summary>
    private const float TickInterval = 0.5f;
    private const float StationRetryDelay = 30f;
    private const float RestRetryDelay = 300f;
    private const float NoMaterialsRetryDelay = 300f;
    /// <summary>
    /// Names of foods ever seen active; a name is removed only by Reset, so a food that has run out
    /// is eaten again.
    /// </summary>
    private static readonly HashSet<string> KnownFoods = [];
    private static float _nextTick;
    /// <summary>
    /// A value of -1 means no pending step for this timer.
    /// </summary>
    private static float _hideGuiAt = -1f;
    private static float _resumeAt = -1f;
    private static float _nextStationTry;
    private static float _nextRestTry;
    private static float _restStarted;
    private static Quaternion _savedRotation;
    private static Vector3 _savedLookDir;
    /// <summary>
    /// Kept after the stack is used up, so ammo can still be crafted once GetAmmoItem returns null.
    /// </summary>
    private static string _lastAmmoName;

    public static bool Resting { get; private set; }
    public static bool StationBusy { get; private set; }

    public static void Reset()
    {
        if (Resting && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.StopEmote();
        }

        Resting = false;
        if (StationBusy && Player.m_localPlayer != null)
        {
            LeaveStation(Player.m_localPlayer);
        }

        StationBusy = false;
        // Zero lets a rest or station attempt happen on the next tick.
        _nextStationTry = _nextRestTry = 0f;
        _hideGuiAt = _resumeAt = -1f;
        // Remember the foods currently eaten so they are eaten again once they run out.
        KnownFoods.Clear();
        if (Player.m_localPlayer != null)
        {
            foreach (Player.Food food in Player.m_localPlayer.GetFoods())
            {
                KnownFoods.Add(food.m_item.m_shared.m_name);
            }
        }
    }

    public static void Tick(Player player)
    {
        float now = Time.time;
        if (_hideGuiAt >= 0f && now >= _hideGuiAt)
        {
            _hideGuiAt = -1f;
            LeaveStation(player);
            _resumeAt = now + 1f;
        }

        if (_resumeAt >= 0f && now >= _resumeAt)
        {
            _resumeAt = -1f;
            RestoreFacing(player);
            StationBusy = false;
        }

        if (now < _nextTick)
        {
            return;
        }

        _nextTick = now + TickInterval;
        Eat(player);
        Rest(player, now);
        // Station visits wait until resting ends and any current attack finishes.
        if (!Resting && !StationBusy && now >= _nextStationTry && !player.InAttack())
        {
            UseStation(player, now);
        }
    }

    private static void Eat(Player player)
    {
        int threshold = AutoAttack.ReEatAtRemaining.Value;
        if (threshold <= 0)
        {
            return;
        }

        List<Player.Food> foods = player.GetFoods();
        string candidate = null;
        foreach (Player.Food food in foods)
        {
            KnownFoods.Add(food.m_item.m_shared.m_name);
            // Threshold is a percentage: with a burn time of 1800 and a threshold of 20, a food
            // qualifies at 360 or less remaining. Only the first qualifying food is chosen.
            if (candidate == null && food.m_time <= food.m_item.m_shared.m_foodBurnTime * threshold / 100f)
            {
                candidate = food.m_item.m_shared.m_name;
            }
        }

        // Otherwise pick a remembered food that is no longer active, i.e. one that has fully
        // expired.
        if (candidate == null)
        {
            foreach (string name in KnownFoods)
            {
                if (!foods.Any(f => f.m_item.m_shared.m_name == name))
                {
                    candidate = name;
                    break;
                }
            }
        }

        if (candidate == null)
        {
            return;
        }

        Inventory inventory = player.GetInventory();
        // The food is looked up by name in the inventory; if none is carried, nothing is eaten.
        ItemDrop.ItemData item = inventory.GetItem(candidate);
        if (item != null && player.CanEat(item, false))
        {
            player.ConsumeItem(inventory, item);
        }
    }

    private static void Rest(Player player, float now)
    {
        bool rested = player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested);
        if (Resting)
        {
            // On timeout without Rested, retries are held off for RestRetryDelay.
            if (rested || now - _restStarted > AutoAttack.RestTimeout.Value)
            {
                if (!rested)
                {
                    _nextRestTry = now + RestRetryDelay;
                    AutoAttack.Instance.ShowMessage("Could not get Rested (fire nearby? enemy sensing you?)");
                }

                Resting = false;
                player.StopEmote();
            }
            else if (!player.IsSitting())
            {
                // Keep asking to sit until the player is seated.
                player.StartEmote("sit", false);
            }

            return;
        }

        if (!AutoAttack.RestWhenNotRested.Value || rested || now < _nextRestTry)
        {
            return;
        }

        // Sitting starts on the next tick, through the branch that keeps requesting the sit emote.
        Resting = true;
        _restStarted = now;
        AutoAttack.Instance.ShowMessage("Resting until Rested");
    }

    private static void UseStation(Player player, float now)
    {
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        // A setting of 25 with a maximum of 200 triggers at durability 50 or less; a setting of
        // zero disables it.
        bool needsRepair = AutoAttack.RepairAtDurability.Value > 0 && weapon != null &&
                           weapon.m_shared.m_useDurability &&
                           weapon.m_durability <= weapon.GetMaxDurability() *
                           AutoAttack.RepairAtDurability.Value / 100f;

        ItemDrop.ItemData ammo = player.GetAmmoItem();
        if (ammo != null)
        {
            _lastAmmoName = ammo.m_shared.m_name;
        }

        Inventory inventory = player.GetInventory();
        // Ammo is needed only while the current weapon uses an ammo type and fewer than
        // CraftAmmoBelow of the remembered ammo are carried.
        bool needsAmmo = AutoAttack.CraftAmmoBelow.Value > 0 && _lastAmmoName != null && weapon != null &&
                         !string.IsNullOrEmpty(weapon.m_shared.m_ammoType) &&
                         inventory.CountItems(_lastAmmoName) < AutoAttack.CraftAmmoBelow.Value;
        if (!needsRepair && !needsAmmo)
        {
            return;
        }

        // Set before the station search, so a missing station is also retried only after
        // StationRetryDelay.
        _nextStationTry = now + StationRetryDelay;
        CraftingStation station = CraftingStation.m_allStations.FirstOrDefault(s =>
            s != null && s.InUseDistance(player));
        if (station == null)
        {
            AutoAttack.Instance.ShowMessage("No crafting station within reach (2 m)");
            return;
        }

        // Interacting turns the player toward the station; snapshot the facing so it can be put back afterwards.
        _savedRotation = player.transform.rotation;
        _savedLookDir = player.GetLookDir();
        StationBusy = true;
        station.Interact(player, false, false);
        // The station is left again a second later.
        if (needsAmmo)
        {
            CraftAmmo(player, inventory);
        }

        _hideGuiAt = now + 1f;
    }

    private static void LeaveStation(Player player)
    {
        if (InventoryGui.IsVisible())
        {
            InventoryGui.instance.Hide();
        }

        player.SetCraftingStation(null);
        player.ShowHandItems(false, true);
        RestoreFacing(player);
    }

    private static void RestoreFacing(Player player)
    {
        player.transform.rotation = _savedRotation;
        player.SetLookDir(_savedLookDir, 0f);
    }

    // Craft until the configured ammo count is reached or materials run out.
    private static void CraftAmmo(Player player, Inventory inventory)
    {
        // The recipe is matched by the ammo's shared name and must be enabled.
        Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_enabled &&
            r.m_item != null && r.m_item.m_itemData.m_shared.m_name == _lastAmmoName);
        if (recipe == null)
        {
            return;
        }

        int crafted = 0;
        // At most 100 crafts per visit. For example, with a target of 100, 40 carried and 20 per
        // craft, it crafts three times, reaching 100 with 60 crafted.
        for (int i = 0;
             i < 100 && inventory.CountItems(_lastAmmoName) < AutoAttack.CraftAmmoUpTo.Value;
             i++)
        {
            if (!player.HaveRequirements(recipe, false, 1) ||
                !inventory.CanAddItem(recipe.m_item.gameObject, recipe.m_amount))
            {
                break;
            }

            // Resources are consumed and items added directly, without going through the crafting
            // GUI.
            player.ConsumeResources(recipe.m_resources, 1);
            inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
            crafted += recipe.m_amount;
        }

        // If no ammo is equipped after crafting, the first stack of the remembered ammo is
        // equipped.
        if (player.GetAmmoItem() == null)
        {
            ItemDrop.ItemData made = inventory.GetItem(_lastAmmoName);
            if (made != null)
            {
                player.EquipItem(made);
            }
        }

        if (crafted == 0)
        {
            // Replaces the 30-second retry with the longer no-materials delay.
            _nextStationTry = Time.time + NoMaterialsRetryDelay;
        }

        AutoAttack.Instance.ShowMessage(crafted > 0 ? "Crafted " + crafted + " ammo" : "Could not craft ammo (materials?)");
    }
}
