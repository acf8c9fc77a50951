/*
 * Lets a player call a diving bell once. The first interaction sets a flag kept on the plugin
 * instance, picks a random bell that exists but is inactive, and sends that bell's index to peers
 * by reliable RPC.
 */
using MyceliumNetworking;
using UnityEngine;

namespace Spookdivers;

public class CustomButton : Interactable
{
    private static bool Clicked
    {
        get { return Plugin.Instance.CalledBellButtonClicked; }
        set { Plugin.Instance.CalledBellButtonClicked = value; }
    }

    private static DivingBell[] DivingBells => Plugin.Instance.DivingBells;

    private void Update()
    {
        hoverText = "Call the Diving Bell";
    }

    public override void Interact(Player player)
    {
        // The flag lives on the plugin, so it is shared by every button, and only the first click
        // sends the RPC.
        if (!Clicked)
        {
            Clicked = true;

            int x = 0;
            do
            {
                x = Random.Range(0, DivingBells.Length);
            } while (DivingBells[x] == null || DivingBells[x].gameObject.activeSelf);

            MyceliumNetwork.RPC(Plugin.ModID, "DivingBellButtonClicked", ReliableType.Reliable, x);
        }
    }

    public override bool IsValid(Player player)
    {
        if (Clicked)
        {
            return false;
        }

        hoverText = "Call the Diving Bell";

        return true;
    }
}
