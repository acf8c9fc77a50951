/*
 * Sets up the shared test world on the stub engine. The static constructor runs once. It writes a
 * config file, puts the plug-in on a loader object kept across scene loads and records the
 * settings read. Start loads a new scene, which destroys the previous test's objects but not the
 * loader. It then resets settings and static lists, builds a player with gear, food, materials and
 * a workbench, and turns the plug-in on with its key.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using static ItemDrop.ItemData;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AutoAttack.Tests;

// Plays the loader once for all tests, and the game anew for each.
internal static class Host
{
    public static readonly (AutoMode, KeyCode, int, float) StartSettings;
    public static Player Player;
    public static Inventory Inventory;
    public static ItemDrop.ItemData Bow;
    public static StringWriter Log;

    static Host()
    {
        Directory.CreateDirectory("BepInEx/config");
        // Written before AddComponent, so the file exists when the plug-in's Awake runs during
        // that call on the active loader.
        File.WriteAllText("BepInEx/config/AutoAttack.cfg", "[General]\nMode = Block\nToggleKey = F9\n[Upkeep]\nCraftAmmoUpTo = 50\n");
        var loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        loader.AddComponent<AutoAttack>();
        StartSettings = (AutoAttack.Mode.Value, AutoAttack.ToggleKey.Value, AutoAttack.CraftAmmoUpTo.Value, AutoAttack.RestTimeout.Value);
    }

    // A new player with a bow, 50 arrows, a food eaten and two in the bag, a workbench 1.5 m away with the arrow
    // recipe's materials; the settings at their defaults but resting off; turned on in that mode by its key.
    public static void Start(AutoMode mode)
    {
        AutoAttackState.Reset();
        SceneManager.LoadScene("Test");
        // LoadScene only destroys game objects, so the static station and recipe lists must be
        // emptied by hand.
        CraftingStation.m_allStations.Clear();
        ObjectDB.instance.m_recipes.Clear();
        Menu.instance.Show(false);
        AutoAttack.Mode.Value = mode;
        AutoAttack.RestWhenNotRested.Value = false;
        AutoAttack.ReturnToStart.Value = true;
        AutoAttack.ReturnTolerance.Value = 1;
        AutoAttack.ReEatAtRemaining.Value = 20;
        AutoAttack.RestTimeout.Value = 60;
        AutoAttack.RepairAtDurability.Value = 25;
        AutoAttack.CraftAmmoBelow.Value = 20;
        AutoAttack.CraftAmmoUpTo.Value = 100;
        Player = Player.m_localPlayer = new GameObject("Viking").AddComponent<Player>();
        Inventory = Player.GetInventory();
        Bow = Inventory.AddItem(Prefab("Bow", ItemType.Bow, "arrows").gameObject, 1);
        Bow.m_shared.m_useDurability = true;
        Player.EquipItem(Bow);
        var arrows = Prefab("ArrowWood", ItemType.Ammo, "arrows");
        Player.EquipItem(Inventory.AddItem(arrows.gameObject, 50));
        var berries = Prefab("Raspberries", ItemType.Consumable);
        berries.m_itemData.m_shared.m_foodBurnTime = 100;
        Player.ConsumeItem(Inventory, Inventory.AddItem(berries.gameObject, 3));
        var wood = Prefab("Wood", ItemType.Material);
        Inventory.AddItem(wood.gameObject, 5);
        ObjectDB.instance.m_recipes.Add(new Recipe { m_item = arrows, m_amount = 20, m_resources = [new() { m_resItem = wood }] });
        new GameObject("Workbench").AddComponent<CraftingStation>().transform.position = new Vector3(1.5f, 0, 0);
        // This first frame runs Start before Console is redirected, so Log holds only output from
        // turn-on onwards.
        PlayerLoop.Step(0.1f);
        Log = new StringWriter();
        Console.SetOut(Log);
        Input.Press(KeyCode.F9);
        PlayerLoop.Step(0.1f);
    }

    public static ItemDrop Prefab(string name, ItemType type, string ammoType = "")
    {
        var drop = new GameObject(name).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_ammoType = ammoType;
        return drop;
    }

    public static void Run(float seconds)
    {
        // The end is fixed before the loop, so Run(1) plays about ten frames; float rounding of
        // Time.time can change that by one.
        for (var end = Time.time + seconds; Time.time < end;) PlayerLoop.Step(0.1f);
    }
}
