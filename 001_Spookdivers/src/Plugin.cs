/*
 * Turns a deep fall on the surface map into a trip to a level scene without the diving bell, and
 * handles the way back by calling a bell from a button. On the surface, Update sees the local
 * player far below the map, freezes them and sends a ready message. ReadyState then lets the host
 * load a level once the shared ready count equals the player count. State every client must agree
 * on is kept in lobby data through MyceliumNetworking keys, and freezing, readiness and bell calls
 * travel as RPCs. In the level, OnSceneLoaded hides the bells, teleports the player high up and
 * spawns a call button, plus a fake one when enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MyceliumNetworking;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;
using static MyceliumNetworking.MyceliumNetwork;

namespace Spookdivers;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Depends only on the GUID string: Hash128 of the GUID, then its int hash code, then the
    /// ushort cast keeps the low 16 bits. RegisterNetworkObject and every RPC call use this ID to
    /// reach this instance.
    /// </summary>
    internal static readonly ushort ModID = (ushort)(Hash128.Compute(MyPluginInfo.PLUGIN_GUID)).GetHashCode();
    
    public static Plugin Instance { get; private set; } = null!;
    private static ManualLogSource Logger { get; set; } = null!;
    private static Harmony? Harmony { get; set; }
    
    /// <summary>
    /// Last quota day copied from RoomStats in Update; after arriving in a level it picks which
    /// helmet message is shown.
    /// </summary>
    private static int _day;

    internal ConfigEntry<float> ReadyTime = null!;
    internal ConfigEntry<bool> ForceScene = null!;
    internal ConfigEntry<string> SceneName = null!;
    internal ConfigEntry<bool> FakeBellsConfig = null!;
    internal ConfigEntry<float> LoweringSpeedConfig = null!;

    //MyceliumNetworking
    private static int PlayerCountReady {
        // Kept in lobby data so all clients read one shared number. ReadyStatusReceived moves it
        // by one per message, and OnSceneLoaded resets it to zero.
        get => GetLobbyData<int>("ReadyPlayers");
        set => SetLobbyData("ReadyPlayers", value);
    }
    private bool IsHost => PhotonNetwork.IsMasterClient;
    /// <summary>
    /// Set by the host after it loads a level from ReadyState, and cleared on every return to the
    /// surface. OnSceneLoaded only builds the bell buttons in a level scene while this is true.
    /// </summary>
    private static bool StartedWithoutDivingBell {
        get => GetLobbyData<bool>("StartedWithoutDivingBell");
        set => SetLobbyData("StartedWithoutDivingBell", value);
    }
    /// <summary>
    /// The host copies this from FakeBellsConfig on the surface, so the host's config decides for
    /// the whole lobby.
    /// </summary>
    internal static bool FakeBells {
        get => GetLobbyData<bool>("FakeBells");
        set => SetLobbyData("FakeBells", value);
    }
    /// <summary>
    /// -1 means no spot has been picked yet. Otherwise it indexes the current scene's button
    /// position and rotation arrays, from 0 up to that scene's button count minus one.
    /// </summary>
    internal static int RandomID {
        get => GetLobbyData<int>("RandomID");
        set => SetLobbyData("RandomID", value);
    }
    /// <summary>
    /// Same range and -1 sentinel as RandomID; once picked it always differs from RandomID.
    /// </summary>
    internal static int FakeBellRandomID {
        get => GetLobbyData<int>("FakeBellRandomID");
        set => SetLobbyData("FakeBellRandomID", value);
    }
    /// <summary>
    /// Descent rate of a called bell in units per second, set by the host from config. For example,
    /// a bell resting at y 0 with speed 2 needs 150 / 2 = 75 seconds to come down from y 150.
    /// </summary>
    internal static float LoweringSpeed {
        get => GetLobbyData<float>("LoweringSpeed");
        set => SetLobbyData("LoweringSpeed", value);
    }
    
    /// <summary>
    /// Used as the exclusive upper bound of Random.Range when picking RandomID, so it must equal
    /// the length of both arrays below (four), or an index could fall outside them.
    /// </summary>
    private const int ButtonCountFactory = 4;
    /// <summary>
    /// Parallel to the rotation array: entry i of each together gives one placement of the call
    /// button.
    /// </summary>
    private static readonly Vector3[] ButtonPositionsFactory = {
        new Vector3(-123.3f, 0.4f, -45.7f),
        new Vector3(34.8f, 2.6f, -5.16f),
        new Vector3(34.5f, 5.5f, 19f),
        new Vector3(3.5f, -19.9f, -9.22f)
    };
    private static readonly Quaternion[] ButtonRotationsFactory = {
        Quaternion.Euler(270, 0, 0),
        Quaternion.Euler(0, 0, 0),
        Quaternion.Euler(0, 90, 0),
        Quaternion.Euler(270, 0, 0)
    };
    
    /// <summary>
    /// Same rule as the factory count: it must match the length of both harbor arrays.
    /// </summary>
    private const int ButtonCountHarbor = 4;
    private static readonly Vector3[] ButtonPositionsHarbor = {
        new Vector3(-22.7f, -1.6f, 29.1f),
        new Vector3(-51.6f, -2f, 17.55f),
        new Vector3(27.2f, -3.6f, 13.8f),
        new Vector3(-1f, -7f, 10.6f)
    };
    private static readonly Quaternion[] ButtonRotationsHarbor = {
        Quaternion.Euler(357, 22, 0),
        Quaternion.Euler(272, 180, 180),
        Quaternion.Euler(348, 200, 0),
        Quaternion.Euler(0, 295, 0)
    };
    
    /// <summary>
    /// Same rule again: it must match the length of both mines arrays.
    /// </summary>
    private const int ButtonCountMines = 4;
    private static readonly Vector3[] ButtonPositionsMines = {
        new Vector3(12f, -6f, 67.9f),
        new Vector3(134.2f, 25.2f, 2.9f),
        new Vector3(165.8f, 11f, 55.75f),
        new Vector3(152.4f, 7f, 44f)
    };
    private static readonly Quaternion[] ButtonRotationsMines = {
        Quaternion.Euler(0, 22, 0),
        Quaternion.Euler(0, 0, 0),
        Quaternion.Euler(0, 0, 0),
        Quaternion.Euler(0, 90, 0)
    };

    
    /// <summary>
    /// Starts at 1 for the local player and follows join and leave events. OnSceneLoaded resyncs it
    /// from the room, and ReadyState compares it with PlayerCountReady.
    /// </summary>
    private int _playerCount = 1;
    /// <summary>
    /// Set once the player passes the first depth threshold, so the black screen is started only
    /// once per fall.
    /// </summary>
    private bool _isInPhaseState;
    /// <summary>
    /// Guards Update so the freeze, the ready message and the coroutine start only once per fall.
    /// </summary>
    private bool _isInReadyState;
    /// <summary>
    /// Kept so OnSceneLoaded can stop a pending wait when the scene changes.
    /// </summary>
    private Coroutine? _readyState;

    /// <summary>
    /// While evening, Update skips the fall handling completely.
    /// </summary>
    private bool _evening;
    
    
    // When the game starts, register the network object, the lobby keys and track the player count.
    private void Start()
    {
        // Without this subscription the per-scene resets and the level setup in OnSceneLoaded
        // would never run.
        SceneManager.sceneLoaded += OnSceneLoaded;
        
        // Has to happen before any RPC targets ModID, otherwise methods marked CustomRPC on this
        // instance are not reached.
        MyceliumNetwork.RegisterNetworkObject(this, ModID);
        MyceliumNetwork.RegisterLobbyDataKey("ReadyPlayers");
        MyceliumNetwork.RegisterLobbyDataKey("StartedWithoutDivingBell");
        MyceliumNetwork.RegisterLobbyDataKey("RandomID");
        MyceliumNetwork.RegisterLobbyDataKey("FakeBells");
        MyceliumNetwork.RegisterLobbyDataKey("FakeBellRandomID");
        MyceliumNetwork.RegisterLobbyDataKey("LoweringSpeed");

        // These only count up and down; OnSceneLoaded corrects any drift by reading the room's
        // player count.
        PlayerEntered += _ => _playerCount++;
        PlayerLeft += _ => _playerCount--;
    }
    
    // Initialize the plugin, bind configs and patch.
    private void Awake()
    {
        Logger = base.Logger;
        Instance = this;

        // ReadyState waits one second per loop step, so this value is roughly a number of seconds.
        ReadyTime = Config.Bind("SETTINGS", "ReadyTime", 30f, "Time to wait for all players to be ready.");
        ForceScene = Config.Bind("SETTINGS", "ForceScene", false, "Forces the scene to change. (HOST ONLY)");
        SceneName = Config.Bind("SETTINGS", "SceneName", "FactoryScene", "Scene to force change to [FactoryScene, HarbourScene, MinesScene] (HOST ONLY)");
        FakeBellsConfig = Config.Bind("SETTINGS", "FakeBells", false, "Enables fake diving bells, they are somewhat distinguishable from the real ones. (HOST ONLY)");
        LoweringSpeedConfig = Config.Bind("SETTINGS", "LoweringSpeed", 2f, "Speed at which the diving bell will lower. (HOST ONLY)");
        
        Patch();
        Logger.LogInfo($"{MyPluginInfo.PLUGIN_GUID} v{MyPluginInfo.PLUGIN_VERSION} has loaded!");
    }
    
    private static void Patch()
    {
        // The ??= reuses an existing instance, so a second call does not create another Harmony
        // with the same ID.
        Harmony ??= new Harmony(MyPluginInfo.PLUGIN_GUID);
        
        Logger.LogDebug("Patching...");
        Harmony.PatchAll();
        Logger.LogDebug("Finished patching!");
    }

    // This is the main update loop, it checks if the player should be "stuck".
    private void Update()
        {
            // All the fall logic applies only on the surface map.
            if (SceneManager.GetActiveScene().name != "SurfaceScene") return;
            if (SurfaceNetworkHandler.RoomStats == null || Player.localPlayer == null) return;

            if (SurfaceNetworkHandler.RoomStats.CurrentQuotaDay != _day)
            {
                _day = SurfaceNetworkHandler.RoomStats.CurrentQuotaDay;
            }

            CheckForEvening();
            // Values 0, 1 and 2 are the only ones that index the scene list in ReadyState, so any
            // other value stops here.
            if (SurfaceNetworkHandler.RoomStats.LevelToPlay is not (0 or 1 or 2)) return;

            if (!_evening)
            {
                // First threshold: below y -50 the screen turns black for 60 seconds while the
                // player keeps falling.
                if (Player.localPlayer.refs.headPos.position.y < -50 && !_isInPhaseState)
                {
                    _isInPhaseState = true;
                    BlackScreen.instance.SetBlackScreen(60);
                    Logger.LogInfo("Waiting for other players to join!");
                }

                // Second threshold: below y -90 the player is held in place. The ready state flag
                // keeps this from repeating every frame.
                if (!(Player.localPlayer.refs.headPos.position.y < -90) || _isInReadyState) return;
                Player.localPlayer.data.gravityDirection = Vector3.zero;

                // Zeroing gravity alone would leave existing momentum, so every ragdoll
                // rigidbody's velocity is cleared as well.
                foreach (var rb in Player.localPlayer.refs.ragdoll.rigList) rb.linearVelocity = Vector3.zero;

                FreezePlayer();
                Ready();
                Logger.LogInfo("Player is ready");
                _readyState = StartCoroutine(ReadyState("FactoryScene", ReadyTime.Value));
            }
        }
        
        
        /// <summary>
        /// Checks once per second, up to about `time` seconds, whether the ready count equals the
        /// player count. Only the host acts on a match: it waits 3 seconds, loads the level and
        /// flags the lobby. On timeout every client unfreezes itself, waits a second and withdraws
        /// its ready message, so the shared count drops again.
        /// </summary>
        private IEnumerator ReadyState(string sceneName, float time) {
            for (var secondsWaited = 0f; secondsWaited < time; secondsWaited++)
            {
                // This is an equality test, so a count above the player count also keeps waiting
                // until the timeout.
                if (IsHost && _playerCount == PlayerCountReady)
                {
                    Logger.LogInfo("All players are ready! Starting the game!");
                    yield return new WaitForSeconds(3f);
                    
                    // Index 0 is factory, 1 is mines and 2 is harbour; Update already limited
                    // LevelToPlay to these three values.
                    string sceneToLoad = new List<string> { "FactoryScene", "MinesScene", "HarbourScene" }[SurfaceNetworkHandler.RoomStats.LevelToPlay];
                    // A forced scene name is passed to LoadLevel exactly as written in config.
                    if (ForceScene.Value) sceneToLoad = SceneName.Value;
                    
                    RetrievableSingleton<PersistentObjectsHolder>.Instance.FindPersistantSurfaceObjects();
                    PhotonNetwork.LoadLevel(sceneToLoad);
                    // Set only after LoadLevel is called. OnSceneLoaded in the level reads it to
                    // decide whether to build the buttons.
                    StartedWithoutDivingBell = true;
                    yield break;
                }
                yield return new WaitForSeconds(1f);
            }
            // Timeout path: not everyone got ready in time.
            UnfreezePlayer();
            yield return new WaitForSeconds(1);
            NotReady();
        }
        
        /// <summary>
        /// Receives a real bell call. It raises the chosen bell to y 150, waits 5 seconds, then
        /// shows it and lowers it each frame at LoweringSpeed until it reaches its old height, and
        /// finally opens it.
        /// </summary>
        [CustomRPC]
        public void DivingBellButtonClicked(int randomID, RPCInfo info)
        {
            // Rejects indices outside DivingBells and also the empty slot that SpawnPositionFix
            // adds.
            if (!IsValidBellIndex(randomID))
            {
                Logger.LogWarning($"Ignoring diving bell call with invalid index: {randomID}");
                return;
            }
            Debug.Log($"{SteamFriends.GetFriendPersonaName(info.SenderSteamID)} called the diving bell!");
            CalledBellButtonClicked = true;
            
            HelmetText.Instance.SetHelmetText("The Diving Bell has been called!", 2f);

            DivingBell divingBell = DivingBells[randomID];
            Vector3 oldPosition = divingBell.transform.position;
            
            divingBell.transform.position = new Vector3(oldPosition.x, 150, oldPosition.z);
            
            IEnumerator Animate(float speed)
            {
                yield return new WaitForSeconds(5f);
                divingBell.gameObject.SetActive(true);
                
                // The step is applied before the check, so the bell can end slightly below its old
                // height by up to one frame's movement.
                while (divingBell.transform.position.y > oldPosition.y)
                {
                    divingBell.transform.position -= new Vector3(0, speed * Time.deltaTime, 0);
                    yield return null;
                }
                
                divingBell.RPC_Open();
            }

            StartCoroutine(Animate(LoweringSpeed));
            Logger.LogInfo($"Activated Diving Bell: {randomID}");
        }
        
        /// <summary>
        /// Same descent as a real bell, but randomMod changes one detail of the bell before it
        /// opens. Once someone is inside, the doors close and lock, anyone in the captured group
        /// who leaves the detector dies, and after 3 seconds the bell rises and is disabled.
        /// </summary>
        [CustomRPC]
        public void FakeDivingBellButtonClicked(int randomID, int randomMod, RPCInfo info)
        {
            if (!IsValidBellIndex(randomID))
            {
                Logger.LogWarning($"Ignoring diving bell call with invalid index: {randomID}");
                return;
            }
            Debug.Log($"{SteamFriends.GetFriendPersonaName(info.SenderSteamID)} called the diving bell!");
            CalledFakeBellButtonClicked = true;
            
            HelmetText.Instance.SetHelmetText("The Diving Bell has been called!", 2f);

            DivingBell divingBell = DivingBells[randomID];
            Vector3 oldPosition = divingBell.transform.position;
            
            divingBell.transform.position = new Vector3(oldPosition.x, 150, oldPosition.z);

            IEnumerator Animate(float speed)
            {
                yield return new WaitForSeconds(5f);
                divingBell.gameObject.SetActive(true);
                
                while (divingBell.transform.position.y > oldPosition.y)
                {
                    divingBell.transform.position -= new Vector3(0, speed * Time.deltaTime, 0);
                    yield return null;
                }
                
                // Values 0 to 4 each change one child of the bell's hierarchy; cases 2 and 3 hide
                // the same object. Any other value leaves the bell unchanged.
                switch (randomMod)
                {
                    case 0:
                        divingBell.transform.GetChild(2).GetChild(2).GetChild(0).GetChild(1).GetChild(0).GetComponent<TMP_Text>().text = "DiveOS   V0.00rc";
                        break;
                    case 1:
                        divingBell.transform.GetChild(2).GetChild(2).GetChild(0).GetChild(1).GetChild(2).GetComponent<TMP_Text>().text = "You are being watched";
                        break;
                    case 2:
                        divingBell.transform.GetChild(2).GetChild(1).gameObject.SetActive(false);
                        break;
                    case 3:
                        divingBell.transform.GetChild(2).GetChild(1).gameObject.SetActive(false);
                        break;
                    case 4:
                        var light = divingBell.transform.GetChild(1).GetChild(8).gameObject;
                        IEnumerator BatteryFlicker()
                        {
                            // The flicker stops after its current wait once the bell is
                            // deactivated at the end of HandleDivingBell.
                            while (divingBell.gameObject.activeSelf)
                            {
                                light.SetActive(true);
                                yield return new WaitForSeconds(Random.Range(5f, 15f));
                                light.SetActive(false);
                                yield return new WaitForSeconds(Random.Range(0.1f, 0.5f));
                            }
                        }
                        StartCoroutine(BatteryFlicker());
                        break;
                }
                
                divingBell.RPC_Open();
                
                IEnumerator HandleDivingBell()
                {
                    // Polls once per second, so the door closes up to a second after someone first
                    // enters.
                    while (divingBell.playerDetector.CheckForPlayers().Count == 0)
                    {
                        yield return new WaitForSeconds(1f);
                    }

                    // Snapshot of who was inside at closing; players who enter later are not
                    // tracked.
                    var players = divingBell.playerDetector.CheckForPlayers();
                    StartCoroutine(divingBell.door.Close());
                    divingBell.LockDoors();

                    // Runs on its own, so the bell can start rising while this keeps checking. It
                    // ends once every tracked player is dead, whether they died from leaving or
                    // from anything else.
                    IEnumerator KillPlayers()
                    {
                        while (true)
                        {
                            var someoneLeft = false;

                            foreach (var player in players)
                            {
                                if (!divingBell.playerDetector.CheckForPlayers().Contains(player))
                                {
                                    player.Die();
                                }

                                if (!player.data.dead)
                                {
                                    someoneLeft = true;
                                }
                            }

                            if (!someoneLeft) break;
                            
                            yield return new WaitForSeconds(1f);
                        }
                    }
                    
                    StartCoroutine(KillPlayers());

                    yield return new WaitForSeconds(3f);

                    // The rise is fixed at 1 unit per second, unlike the configurable descent.
                    while (divingBell.transform.position.y < 150)
                    {
                        divingBell.transform.position += new Vector3(0, 1 * Time.deltaTime, 0);
                        yield return null;
                    }

                    divingBell.gameObject.SetActive(false);
                }

                StartCoroutine(HandleDivingBell());
            }

            StartCoroutine(Animate(LoweringSpeed));
            Logger.LogInfo($"Activated Diving Bell: {randomID}");
        }
        
        /// <summary>
        /// Reseeds Unity's global generator, so clients that receive the same seed draw the same
        /// sequence of random values from that point on.
        /// </summary>
        [CustomRPC]
        public void RPC_MakeStaticSeed(int seed, RPCInfo info)
        {
            Random.InitState(seed);
        }
        
        /// <summary>
        /// Both flags are set here, so Update will neither restart the black screen nor send a
        /// second ready message.
        /// </summary>
        public void Ready()
        {
            _isInReadyState = true;
            _isInPhaseState = true;
            RPC(ModID, "ReadyStatusReceived", ReliableType.Reliable, "ready");
        }

        public void NotReady()
        {
            _isInReadyState = false;
            _isInPhaseState = false;
            // Zeroing the remaining time ends the 60-second black screen that started on the way
            // down.
            BlackScreen.instance.blackScreenForSeconds = 0f;
            RPC(ModID, "ReadyStatusReceived", ReliableType.Reliable, "not ready");
        }

        /// <summary>
        /// Any message other than "ready" decrements the count, so the count stays balanced only if
        /// each ready message is later matched by at most one withdrawal.
        /// </summary>
        [CustomRPC]
        public void ReadyStatusReceived(string message, RPCInfo info)
        {
            string name = SteamFriends.GetFriendPersonaName(info.SenderSteamID);
            if (message == "ready")
            {
                Debug.Log($"{name} is Ready!");
                PlayerCountReady++;
            }
            else
            {
                Debug.Log($"{name} is not Ready!");
                PlayerCountReady--;
            }
        }
        
        /// <summary>
        /// Filled from the scene's DiveBellParent. SpawnPositionFix grows it by one slot, and the
        /// slot it adds stays null.
        /// </summary>
        internal DivingBell[] DivingBells = [];
        /// <summary>
        /// Set when a real bell call arrives and cleared on each scene load.
        /// </summary>
        internal bool CalledBellButtonClicked;
        internal bool CalledFakeBellButtonClicked;

        /// <summary>
        /// Runs on every scene load. It first resets all local state, then, when in a room, resets
        /// the shared keys. On the surface it applies the host's settings. In a level reached
        /// through ReadyState, it picks the button spots and starts SpawnPositionFix.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        { 
            // The cast keeps only the low 32 bits of the tick count, which is enough to vary the
            // seed on each load.
            Random.InitState((int)DateTime.Now.Ticks);
            // Stops a pending ReadyState so it cannot unfreeze or send a withdrawal in the new
            // scene.
            if (_readyState != null) StopCoroutine(_readyState);
            _isInReadyState = false;
            _isInPhaseState = false;
            DivingBells = [];
            CalledBellButtonClicked = false;
            CalledFakeBellButtonClicked = false;
            // Outside a room no lobby data is touched.
            if (!PhotonNetwork.InRoom) return;
            // Resetting to -1 lets the picks below run fresh in each level.
            RandomID = -1;
            FakeBellRandomID = -1;
            PlayerCountReady = 0;
            // Replaces the join and leave counting with the room's actual count.
            _playerCount = PhotonNetwork.CurrentRoom.PlayerCount;
            switch (scene.name)
            {
                case "SurfaceScene":
                    StartedWithoutDivingBell = false;
                    if (IsHost)
                    {
                        FakeBells = FakeBellsConfig.Value;
                        LoweringSpeed = LoweringSpeedConfig.Value;
                    }

                    // Checks the time of day 3 seconds after load instead of right away.
                    IEnumerator CheckEvening()
                    {
                        yield return new WaitForSeconds(3);
                        CheckForEvening();
                    }
                    StartCoroutine(CheckEvening());
                    break;
            }

            // Only levels reached through ReadyState get the button setup.
            if (scene.name is not ("FactoryScene" or "HarbourScene" or "MinesScene") || !StartedWithoutDivingBell) return;

            var maxRandomRangeValue = 0;
            switch (scene.name)
            {
                case "FactoryScene":
                    maxRandomRangeValue = ButtonCountFactory;
                    break;
                case "HarbourScene":
                    maxRandomRangeValue = ButtonCountHarbor;
                    break;
                case "MinesScene":
                    maxRandomRangeValue = ButtonCountMines;
                    break;
            }
            if (RandomID == -1)
            {
                RandomID = Random.Range(0, maxRandomRangeValue);
            }
            // The loop repeats until the fake spot differs from the real one. It ends because each
            // scene has four spots; with only one spot it would never end.
            if (FakeBells && FakeBellRandomID == -1)
            {
                do FakeBellRandomID = Random.Range(0, maxRandomRangeValue);
                while (FakeBellRandomID == RandomID);
            }
            
            var divingBellParent = FindObjectOfType<DiveBellParent>();
            if (divingBellParent == null)
            {
                Logger.LogWarning($"No diving bells found in {scene.name}");
                return;
            }
            
            DivingBells = divingBellParent.gameObject.GetComponentsInChildren<DivingBell>();
            
            // Moves the Spawns child of every active bell to a fixed point: (140, 80, 80) in the
            // mines and (0, 70, 0) elsewhere.
            foreach (DivingBell bell in DivingBells)
            {
                if (!bell.gameObject.activeSelf) continue;

                if (scene.name == "MinesScene")
                {
                    bell.transform.Find("Spawns").position = new Vector3(140, 80, 80);
                    continue;
                }

                bell.transform.Find("Spawns").position = new Vector3(0, 70, 0);
            }

            // Taken before the bells are disabled; passing true also finds the button when it is
            // inactive. It serves as the template for the call buttons.
            GameObject useDivingBellButton = DivingBells[0].GetComponentInChildren<UseDivingBellButton>(true).gameObject;

            // Waits until the local player exists, then hides every bell and moves only the last
            // one far up. It teleports the player to a random spot, shows a helmet message after 8
            // seconds, and places the call buttons.
            IEnumerator SpawnPositionFix()
            {
                while (Player.localPlayer == null)
                    yield return null;

                foreach (var divingBell in DivingBells)
                {
                    divingBell.gameObject.SetActive(false);
                }
                
                var lastBell = DivingBells[^1].gameObject;
                lastBell.name = "SpawnFixBell";
                lastBell.transform.position = new Vector3(0, 1000, 0);
                lastBell.SetActive(true);

                // Adds one null slot at the end, which IsValidBellIndex rejects.
                Array.Resize(ref DivingBells, DivingBells.Length + 1);
                
                // Freezing around the teleport keeps gravity off while the position changes, and
                // unfreezing restores it.
                FreezePlayer();
                if (scene.name == "FactoryScene")
                {
                    FactoryTeleportRandom();
                }
                else if (scene.name == "HarbourScene")
                {
                    HarborTeleportRandom();
                }
                else if (scene.name == "MinesScene")
                {
                    MinesTeleportRandom();
                }
                UnfreezePlayer();

                yield return new WaitForSeconds(8);

                // Day 2 and day 1 have their own lines, and any other day value gets the generic
                // one.
                if (_day == 2)
                {
                    HelmetText.Instance.SetHelmetText("Now this is more than just a \"slip\"...");
                }
                else if (_day == 1)
                {
                    HelmetText.Instance.SetHelmetText("What have you done?");
                    yield return new WaitForSeconds(4);
                    HelmetText.Instance.SetHelmetText("You need to find a way back...");
                }
                else
                {
                    HelmetText.Instance.SetHelmetText("Well you know the drill...");
                }

                Vector3[] activeButtonPosition = [];
                Quaternion[] activeButtonRotations = [];
                if (scene.name == "FactoryScene")
                {
                    activeButtonPosition = ButtonPositionsFactory;
                    activeButtonRotations = ButtonRotationsFactory;
                }
                else if (scene.name == "HarbourScene")
                {
                    activeButtonPosition = ButtonPositionsHarbor;
                    activeButtonRotations = ButtonRotationsHarbor;
                }
                else if (scene.name == "MinesScene")
                {
                    activeButtonPosition = ButtonPositionsMines;
                    activeButtonRotations = ButtonRotationsMines;
                }

                // RandomID picks the matching entry in both the position and the rotation array,
                // for example entry 2 of each when RandomID is 2.
                GameObject callDivingBellButton =
                    Instantiate(useDivingBellButton, activeButtonPosition[RandomID], activeButtonRotations[RandomID]);
                callDivingBellButton.transform.localScale = new Vector3(10f, 10f, 5f);
                callDivingBellButton.name = "CallDivingBellButton";
                // The copied use-bell behaviour is removed and replaced by the custom button
                // component.
                Destroy(callDivingBellButton.GetComponent<UseDivingBellButton>());
                callDivingBellButton.AddComponent<CustomButton>();
                callDivingBellButton.SetActive(true);

                if (FakeBells)
                {
                    GameObject callFakeDivingBellButton =
                        Instantiate(useDivingBellButton, activeButtonPosition[FakeBellRandomID],
                            activeButtonRotations[FakeBellRandomID]);
                    callFakeDivingBellButton.transform.localScale = new Vector3(10f, 10f, 5f);
                    callFakeDivingBellButton.name = "CallFakeDivingBellButton";
                    Destroy(callFakeDivingBellButton.GetComponent<UseDivingBellButton>());
                    callFakeDivingBellButton.AddComponent<FakeCustomButton>();
                    callFakeDivingBellButton.SetActive(true);
                    // Only the host sends its current generator state, read by RandomStateS0, as a
                    // shared seed.
                    if (IsHost) RPC(ModID, "RPC_MakeStaticSeed", ReliableType.Reliable, RandomStateS0());
                }
            }

            StartCoroutine(SpawnPositionFix());
        }
        
        /// <summary>
        /// For example, with four bells resized to five, index 4 is rejected because its slot is
        /// null, and so are -1 and 5.
        /// </summary>
        private bool IsValidBellIndex(int index)
        {
            return index >= 0 && index < DivingBells.Length && DivingBells[index] != null;
        }
        
        /// <summary>
        /// Reads the private s0 field of Random.State by reflection. Random.state returns a copy,
        /// so reading it does not change the generator.
        /// </summary>
        private static int RandomStateS0() {
            var field = typeof(Random.State).GetField("s0", BindingFlags.Instance | BindingFlags.NonPublic);
            return (int) field!.GetValue(Random.state);
        }

        private void TeleportPlayer(Vector3 newPosition, Vector3 newForward)
        {
            if (Player.localPlayer == null)
            {
                Logger.LogInfo("Player object is null");
                return;
            }
            // Teleport is non-public on Player, so it is called through reflection with a position
            // and a forward vector. If the method is missing, only a log line results.
            var method = typeof(Player).GetMethod("Teleport", BindingFlags.NonPublic | BindingFlags.Instance);
            if (method != null)
            {
                method.Invoke(Player.localPlayer, new object[] { newPosition, newForward });
            }
            else
            {
                Logger.LogInfo("Teleport method not found");
            }
        }
        
        private void FactoryTeleportRandom()
        {
            // The int overload of Random.Range excludes its maximum, so x and z fall in -120 to 59
            // and the height is fixed at 80.
            var sp = new Vector3(Random.Range(-120, 60), 80, Random.Range(-120, 60));
            // Forward is the horizontal part of the spawn point, for example (30, 0, -10) for the
            // point (30, 80, -10), so the player faces away from the world origin.
            var dir = new Vector3(sp.x, 0, sp.z);
            TeleportPlayer(sp, dir);
        }
        
        private void HarborTeleportRandom()
        {
            var sp = new Vector3(Random.Range(-48, 45), 80, Random.Range(0, 12));
            var dir = new Vector3(sp.x, 0, sp.z);
            TeleportPlayer(sp, dir);
        }

        private void MinesTeleportRandom()
        {
            // All four candidates draw their random values before one is chosen, so each call uses
            // eight values from the generator plus the one used for the pick.
            Vector3[] spawnPositions = { 
                new(Random.Range(126,140), 80, Random.Range(80,100)), 
                new(Random.Range(4,20), 60, Random.Range(62,65)),
                new(Random.Range(60, 80), 50, Random.Range(111, 130)),
                new(Random.Range(0, 10), 56, Random.Range(-3, 8))
            };
            var sp = spawnPositions[Random.Range(0, spawnPositions.Length)];
            var dir = new Vector3(sp.x, 0, sp.z);
            TeleportPlayer(sp, dir);
        }

        /// <summary>
        /// Caches the result in _evening, which Update reads every frame.
        /// </summary>
        protected void CheckForEvening()
        {
            _evening = TimeOfDayHandler.TimeOfDay == TimeOfDay.EVENING;
        }
        
        /// <summary>
        /// Sends the local player's view ID so the receivers of the RPC can find this player and
        /// change its gravity.
        /// </summary>
        private void FreezePlayer() {
            RPC(ModID, "RPC_FreezePlayer", ReliableType.Reliable, Player.localPlayer.refs.view.ViewID);
        }
        
        private void UnfreezePlayer() {
            RPC(ModID, "RPC_UnFreezePlayer", ReliableType.Reliable, Player.localPlayer.refs.view.ViewID);
        }

        /// <summary>
        /// Finds the player through PlayerHandler's non-public TryGetPlayerFromViewID and sets that
        /// player's gravity to zero. The unfreeze RPC below sets it back to (0, -1, 0).
        /// </summary>
        [CustomRPC]
        private void RPC_FreezePlayer(int viewID, RPCInfo info) {
            var method = typeof(PlayerHandler).GetMethod("TryGetPlayerFromViewID", BindingFlags.NonPublic | BindingFlags.Instance);
            
            if (method != null) {
                var player = method.Invoke(PlayerHandler.instance, [viewID]);
                (player as Player)!.data.gravityDirection = Vector3.zero;
            }
        }
        
        [CustomRPC]
        private void RPC_UnFreezePlayer(int viewID, RPCInfo info) {
            var method = typeof(PlayerHandler).GetMethod("TryGetPlayerFromViewID", BindingFlags.NonPublic | BindingFlags.Instance);
            
            if (method != null) {
                var player = method.Invoke(PlayerHandler.instance, [viewID]);
                (player as Player)!.data.gravityDirection = new Vector3(0f, -1f, 0);
            }
        }
}
