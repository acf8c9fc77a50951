// The host's part for Spookdivers: the loader creates the plug-in, the game joins a room as its host, the local
// player drops off the surface's edge and frames run until the called bell has come down and opened.
using System;
using System.Linq;
using MyceliumNetworking;
using Photon.Pun;
using Spookdivers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

var loader = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(loader);
loader.AddComponent<Plugin>();
PlayerLoop.Step();

MyceliumNetwork.Join("Diver");
PhotonNetwork.CreateRoom("Spookdivers");
SurfaceNetworkHandler.RoomStats = new RoomStatsHolder { CurrentQuotaDay = 1, LevelToPlay = 0 };
var playerObject = new GameObject("Diver");
Object.DontDestroyOnLoad(playerObject);
var player = Player.localPlayer = playerObject.AddComponent<Player>();
SceneManager.LoadScene("SurfaceScene");
Run(() => Time.time > 1);

Console.WriteLine("The diver steps off the edge.");
player.data.isGrounded = false;
Run(() => Object.FindObjectOfType<CustomButton>() != null);

var button = Object.FindObjectOfType<CustomButton>();
Console.WriteLine($"The diver presses \"{button.gameObject.name}\" at {button.transform.position}.");
if (button.IsValid(player)) button.Interact(player);
var bells = Object.FindObjectOfType<DiveBellParent>().gameObject.GetComponentsInChildren<DivingBell>(true);
Run(() => bells.Any(b => b.opened));

// Steps frames of 50 ms until the condition holds, for ten game minutes at most.
static void Run(Func<bool> until)
{
    for (var frame = 0; frame < 12000 && !until(); frame++) PlayerLoop.Step(0.05f);
}
