// The host's part for AutoAttack: the loader creates the plug-in; the game spawns the player with a worn bow, a
// few arrows, a food eaten and more in the bag, a workbench in reach and the arrow recipe with its materials. The
// player presses the toggle key, frames run for two minutes, and the key is pressed again.
using System;
using UnityEngine;
using static ItemDrop.ItemData;

new GameObject("BepInEx_Manager").AddComponent<AutoAttack.AutoAttack>();
var player = Player.m_localPlayer = new GameObject("Viking").AddComponent<Player>();
var inventory = player.GetInventory();
var bow = inventory.AddItem(Prefab("Bow", ItemType.Bow, "arrows").gameObject, 1);
bow.m_shared.m_useDurability = true;
bow.m_durability = 20;
player.EquipItem(bow);
var arrows = Prefab("ArrowWood", ItemType.Ammo, "arrows");
player.EquipItem(inventory.AddItem(arrows.gameObject, 10));
var wood = Prefab("Wood", ItemType.Material);
var feathers = Prefab("Feathers", ItemType.Material);
inventory.AddItem(wood.gameObject, 5);
inventory.AddItem(feathers.gameObject, 5);
var berries = Prefab("Raspberries", ItemType.Consumable);
berries.m_itemData.m_shared.m_foodBurnTime = 60;
player.ConsumeItem(inventory, inventory.AddItem(berries.gameObject, 3));
ObjectDB.instance.m_recipes.Add(new Recipe
{
    m_item = arrows, m_amount = 20, m_resources = [new() { m_resItem = wood }, new() { m_resItem = feathers }]
});
new GameObject("Workbench").AddComponent<CraftingStation>().transform.position = new Vector3(1.5f, 0, 0);

Input.Press(AutoAttack.AutoAttack.ToggleKey.Value);
for (var frame = 1; frame <= 2400; frame++)
{
    PlayerLoop.Step(0.05f);
    if (frame % 400 == 0)
    {
        Console.WriteLine($"t={Time.time:F0}s SetControls got {player.m_controls}; {inventory.CountItems("ArrowWood")} arrows, " +
                          $"bow {bow.m_durability}, stamina {player.GetStamina():F0}, at {player.transform.position}");
    }
}

Input.Press(AutoAttack.AutoAttack.ToggleKey.Value);
PlayerLoop.Step(0.05f);

static ItemDrop Prefab(string name, ItemType type, string ammoType = "")
{
    var drop = new GameObject(name).AddComponent<ItemDrop>();
    drop.m_itemData.m_shared.m_name = name;
    drop.m_itemData.m_shared.m_itemType = type;
    drop.m_itemData.m_shared.m_ammoType = ammoType;
    return drop;
}
