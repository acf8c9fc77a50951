// Stand-in for the survival game's own classes that the plug-in uses. As in the game, a player gets SetControls
// once a frame (here with the human's input, which is idle), runs its front queued action unless attacking,
// refills stamina, burns its foods down, gets Rested after a while seated and dies at zero health. What the game
// shows its player is one console line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_health = 100f;

    public void SetHealth(float health)
    {
        m_health = health;
        if (health <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
    }
}

public class Humanoid : Character
{
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public bool m_handItemsHidden;
    protected readonly Inventory m_inventory = new();
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_ammoItem;
    private float m_attackEnd = -1f;

    public bool InAttack() => Time.time < m_attackEnd;

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    public float GetStamina() => m_stamina;

    public float GetMaxStamina() => m_maxStamina;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (InAttack()) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) m_ammoItem = item;
        else m_rightItem = item;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem == item) m_rightItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
    }

    public void ShowHandItems(bool onlyRightHand, bool animation) => m_handItemsHidden = false;

    // An attack lasts 0.8 s and takes 10 stamina; it wears the weapon and, when the weapon takes ammo, uses one.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // This stub always charges 10 stamina and one piece of ammo and makes every attack last
        // 0.8 s. In the game, the stamina, duration and ammo use come from the weapon's attack
        // data.
        var weapon = m_rightItem;
        var takesAmmo = !string.IsNullOrEmpty(weapon?.m_shared.m_ammoType);
        if (InAttack() || weapon == null || m_stamina < 10f || (takesAmmo && m_ammoItem == null)) return false;
        m_attackEnd = Time.time + 0.8f;
        m_stamina -= 10f;
        if (weapon.m_shared.m_useDurability) weapon.m_durability = Math.Max(0f, weapon.m_durability - 1f);
        if (takesAmmo)
        {
            m_inventory.RemoveItem(m_ammoItem, 1);
            if (m_ammoItem.m_stack == 0) m_ammoItem = null;
        }

        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public (Vector3 movedir, bool block, bool blockHold, bool jump, bool crouch, bool run, bool dodge) m_controls;
    public float m_secondsToRest = 20f;
    public CraftingStation m_currentStation;
    private bool m_crouchToggled;
    private readonly List<MinorActionData> m_actionQueue = new();
    private readonly List<Food> m_foods = new();
    private readonly SEMan m_seman = new();
    private Vector3 m_lookDir = Vector3.forward;
    private string m_emote = "";
    private float m_seated;

    public class MinorActionData
    {
        public enum ActionType
        {
            Equip,
            Unequip,
            Reload
        }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
    }

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    private void Update()
    {
        SetControls(Vector3.zero, false, false, false, false, false, false);
        UpdateActionQueue(Time.deltaTime);
        if (!InAttack()) m_stamina = Math.Min(m_maxStamina, m_stamina + 20f * Time.deltaTime);
        foreach (var food in m_foods) food.m_time -= Time.deltaTime;
        m_foods.RemoveAll(f => f.m_time <= 0f);
        m_seated = IsSitting() ? m_seated + Time.deltaTime : 0f;
        // Here, being seated for m_secondsToRest is enough to become Rested. In the game, the
        // player also needs shelter and a fire nearby.
        if (m_seated >= m_secondsToRest && m_seman.m_effects.Add(SEMan.s_statusEffectRested)) Console.WriteLine($"{name} is Rested");
    }

    // Keeps the inputs it got; a crouch input toggles crouching; movement is relative to the look direction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool block, bool blockHold, bool jump, bool crouch, bool run, bool dodge)
    {
        m_controls = (movedir, block, blockHold, jump, crouch, run, dodge);
        if (crouch) m_crouchToggled = !m_crouchToggled;
        var forward = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        forward.Normalize();
        transform.position += (forward * movedir.z + Vector3.Cross(Vector3.up, forward) * movedir.x) * ((run ? 7f : 4f) * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0 || InAttack()) return;
        var action = m_actionQueue[0];
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Equip) EquipItem(action.m_item);
        if (action.m_type == MinorActionData.ActionType.Unequip) UnequipItem(action.m_item);
    }

    public void QueueAction(MinorActionData.ActionType type, ItemDrop.ItemData item) =>
        m_actionQueue.Add(new MinorActionData { m_type = type, m_item = item });

    protected override void OnDeath() => Console.WriteLine($"{name} died");

    public Vector3 GetLookDir() => m_lookDir;

    public void SetLookDir(Vector3 dir, float transitionTime) => m_lookDir = dir;

    public void StartEmote(string emote, bool oneshot)
    {
        m_emote = emote;
        Console.WriteLine($"{name}: {emote}");
    }

    public void StopEmote() => m_emote = "";

    public bool IsSitting() => m_emote == "sit";

    public List<Food> GetFoods() => m_foods;

    /// <summary>
    /// This stub checks only the item type and ignores showMessages. The game also refuses a food
    /// that is still active and not nearly spent, and a food beyond the third.
    /// </summary>
    public bool CanEat(ItemDrop.ItemData item, bool showMessages) => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;

    // Eating a food that is still active starts its time anew.
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        inventory.RemoveItem(item, 1);
        m_foods.RemoveAll(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        m_foods.Add(new Food { m_item = item, m_time = item.m_shared.m_foodBurnTime });
        Console.WriteLine($"{name} eats {item.m_shared.m_name}");
        return true;
    }

    public SEMan GetSEMan() => m_seman;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel) =>
        recipe.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (var requirement in requirements)
        {
            m_inventory.RemoveItem(m_inventory.GetItem(requirement.m_resItem.m_itemData.m_shared.m_name), requirement.m_amount);
        }
    }
}

public class SEMan
{
    public static readonly string s_statusEffectRested = "Rested";
    internal readonly HashSet<string> m_effects = new();

    public bool HaveStatusEffect(string name) => m_effects.Contains(name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType
        {
            Material,
            Consumable,
            Bow,
            OneHandedWeapon,
            Ammo
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
        public float m_durability = 100f;

        public float GetMaxDurability() => m_shared.m_maxDurability;

        internal ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public float m_foodBurnTime;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public string m_ammoType = "";
        }
    }
}

// Items of one name make one stack; the stand-in's inventory has no size limit.
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public ItemDrop.ItemData GetItem(string name) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name);

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>
    /// This stub always returns true. The game checks free grid slots and stack sizes.
    /// </summary>
    public bool CanAddItem(GameObject prefab, int stack) => true;

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var data = prefab.GetComponent<ItemDrop>().m_itemData;
        var item = GetItem(data.m_shared.m_name);
        if (item == null)
        {
            item = data.Clone();
            item.m_stack = 0;
            m_inventory.Add(item);
        }

        item.m_stack += amount;
        return item;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
    }
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new();

    private void Awake() => m_allStations.Add(this);

    public bool InUseDistance(Player user) => (user.transform.position - transform.position).magnitude <= 2f;

    // Opens the inventory at the station, turns the user to it and repairs the weapon in hand.
    public bool Interact(Player user, bool hold, bool alt)
    {
        // This stub repairs the weapon as part of Interact. In the game, repairing is a separate
        // action in the crafting menu that opens here.
        var toStation = transform.position - user.transform.position;
        toStation.y = 0f;
        toStation.Normalize();
        user.transform.rotation = Quaternion.Euler(0f, MathF.Atan2(toStation.x, toStation.z) * 180f / MathF.PI, 0f);
        user.SetLookDir(toStation, 0f);
        user.SetCraftingStation(this);
        user.m_handItemsHidden = true;
        InventoryGui.instance.Show(this);
        var weapon = user.GetCurrentWeapon();
        if (weapon != null && weapon.m_durability < weapon.GetMaxDurability())
        {
            weapon.m_durability = weapon.GetMaxDurability();
            Console.WriteLine($"{weapon.m_shared.m_name} repaired at {name}");
        }

        return true;
    }
}

public class InventoryGui
{
    public static readonly InventoryGui instance = new();
    private bool m_visible;

    public static bool IsVisible() => instance.m_visible;

    public void Show(CraftingStation station)
    {
        m_visible = true;
        Console.WriteLine($"[Inventory opens at {station.name}]");
    }

    public void Hide()
    {
        m_visible = false;
        Console.WriteLine("[Inventory closes]");
    }
}

public class Menu
{
    public static readonly Menu instance = new();
    private bool m_visible;

    public static bool IsVisible() => instance.m_visible;

    public void Show(bool visible)
    {
        m_visible = visible;
        Console.WriteLine(visible ? "[Menu opens]" : "[Menu closes]");
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static readonly MessageHud instance = new();

    public void ShowMessage(MessageType type, string text) => Console.WriteLine($"[HUD {type}] {text}");
}

public class ObjectDB
{
    public static readonly ObjectDB instance = new();
    public readonly List<Recipe> m_recipes = new();
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = [];
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}
