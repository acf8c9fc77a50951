// Stand-in for Photon PUN, in process: the room that the host creates and level loading.
using MyceliumNetworking;
using UnityEngine.SceneManagement;

namespace Photon.Pun;

public static class PhotonNetwork
{
    public static bool IsMasterClient { get; private set; }
    public static bool InRoom => CurrentRoom != null;
    public static Room CurrentRoom { get; private set; }

    // The host's side: whoever creates the room is its master client.
    public static bool CreateRoom(string roomName)
    {
        CurrentRoom = new Room();
        IsMasterClient = true;
        return true;
    }

    public static void LoadLevel(string levelName)
    {
        SceneManager.LoadScene(levelName);
        DiveBellParent.PlaceInLevel(levelName);
    }
}

public class Room
{
    public int PlayerCount => MyceliumNetwork.Members.Count;
}

public class PhotonView
{
    public int ViewID;
}
