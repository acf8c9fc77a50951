// Stand-in for the co-op diving game's own classes that the plug-in uses. What the game shows its player
// (helmet text, the black screen, a bell opening or closing, a death) is one console line. A level scene
// holds what the plug-in looks up there: a DiveBellParent with three bells, each with the children it reaches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player localPlayer;
    public PlayerRefs refs = new();
    public PlayerData data = new();

    public class PlayerRefs
    {
        public Transform headPos;
        public PlayerRagdoll ragdoll = new();
        public PhotonView view = new();
    }

    public class PlayerRagdoll
    {
        public List<Rigidbody> rigList = new();
    }

    public class PlayerData
    {
        public Vector3 gravityDirection = new(0, -1, 0);
        public bool dead;
        public bool isGrounded = true;
    }

    private void Awake()
    {
        refs.headPos = new GameObject("HeadPos").transform;
        refs.headPos.SetParent(transform);
        refs.ragdoll.rigList.Add(gameObject.AddComponent<Rigidbody>());
        refs.view.ViewID = PlayerHandler.instance.players.Count + 1;
        PlayerHandler.instance.players.Add(this);
    }

    // Off the ground the player falls along its gravity.
    private void Update()
    {
        if (data.isGrounded) return;
        var rig = refs.ragdoll.rigList[0];
        rig.linearVelocity += data.gravityDirection * (9.81f * Time.deltaTime);
        transform.position += rig.linearVelocity * Time.deltaTime;
    }

    public void Die()
    {
        data.dead = true;
        Console.WriteLine($"{name} died");
    }

    // The stand-in has no level geometry: the player stands where it is put.
    private void Teleport(Vector3 position, Vector3 forward)
    {
        transform.position = position;
        refs.ragdoll.rigList[0].linearVelocity = Vector3.zero;
        data.isGrounded = true;
    }
}

public class PlayerHandler
{
    public static readonly PlayerHandler instance = new();
    public readonly List<Player> players = new();

    private Player TryGetPlayerFromViewID(int viewID) => players.FirstOrDefault(p => p.refs.view.ViewID == viewID);
}

public class Interactable : MonoBehaviour
{
    public string hoverText;

    public virtual void Interact(Player player)
    {
    }

    public virtual bool IsValid(Player player) => true;
}

public class DivingBell : MonoBehaviour
{
    public DivingBellPlayerDetector playerDetector;
    public DivingBellDoor door = new();
    public bool opened;
    public bool doorsLocked;

    private void Awake() => playerDetector = new DivingBellPlayerDetector { bell = this };

    public void RPC_Open()
    {
        opened = true;
        Console.WriteLine($"{name} opens");
    }

    public void LockDoors() => doorsLocked = true;
}

public class DivingBellPlayerDetector
{
    internal DivingBell bell;

    // The players within 3 m of the bell.
    public List<Player> CheckForPlayers() =>
        PlayerHandler.instance.players.Where(p => (p.transform.position - bell.transform.position).magnitude < 3f).ToList();
}

public class DivingBellDoor
{
    public IEnumerator Close()
    {
        Console.WriteLine("The diving bell's door closes");
        yield return new WaitForSeconds(1f);
    }
}

public class UseDivingBellButton : MonoBehaviour
{
}

public class DiveBellParent : MonoBehaviour
{
    internal static void PlaceInLevel(string sceneName)
    {
        if (sceneName is not ("FactoryScene" or "HarbourScene" or "MinesScene")) return;
        var parent = new GameObject("DiveBellParent").AddComponent<DiveBellParent>().transform;
        for (var i = 0; i < 3; i++)
        {
            var bell = Child(parent, "DivingBell" + i, i);
            bell.gameObject.AddComponent<DivingBell>();
            Child(bell, "Spawns", 0);
            Child(Child(bell, "Lights", 1), "Light", 8);
            var inside = Child(bell, "Inside", 2);
            Child(inside, "Part", 1);
            var screen = Child(Child(Child(inside, "Screens", 2), "Monitor", 0), "Screen", 1);
            Child(screen, "Version", 0).gameObject.AddComponent<TMP_Text>();
            Child(screen, "Message", 2).gameObject.AddComponent<TMP_Text>();
            Child(bell, "UseButton", 3).gameObject.AddComponent<UseDivingBellButton>();
            bell.position = new Vector3(40 * i, 0, 20);
        }
    }

    // The named child at that index, with blank placeholders before it.
    private static Transform Child(Transform parent, string name, int index)
    {
        while (parent.childCount <= index) new GameObject(parent.childCount == index ? name : "Blank").transform.SetParent(parent);
        return parent.GetChild(index);
    }
}

public class RoomStatsHolder
{
    public int CurrentQuotaDay;
    public int LevelToPlay;
}

public static class SurfaceNetworkHandler
{
    public static RoomStatsHolder RoomStats;
}

public class HelmetText
{
    public static readonly HelmetText Instance = new();

    public void SetHelmetText(string text, float delay = 0f) => Console.WriteLine($"[Helmet] {text}");
}

public class BlackScreen
{
    public static readonly BlackScreen instance = new();
    public float blackScreenForSeconds;

    public void SetBlackScreen(float seconds)
    {
        blackScreenForSeconds = seconds;
        Console.WriteLine($"[Black screen for {seconds} s]");
    }
}

public enum TimeOfDay
{
    MORNING,
    EVENING
}

public static class TimeOfDayHandler
{
    public static TimeOfDay TimeOfDay;
}

public class RetrievableSingleton<T> where T : new()
{
    public static T Instance { get; } = new T();
}

public class PersistentObjectsHolder
{
    // The stand-in's surface holds nothing that must outlast the level load.
    public void FindPersistantSurfaceObjects()
    {
    }
}
