/*
 * Mirrors CustomButton but uses its own plugin flag and RPC name, and sends a second random number
 * along with the chosen inactive bell index.
 */
using MyceliumNetworking;
using UnityEngine;

namespace Spookdivers;

public class FakeCustomButton : Interactable
{
    private static bool Clicked
    {
        get { return Plugin.Instance.CalledFakeBellButtonClicked; }
        set { Plugin.Instance.CalledFakeBellButtonClicked = value; }
    }

    private static DivingBell[] DivingBells => Plugin.Instance.DivingBells;

    private void Update()
    {
        hoverText = "Call the Diving Bell";
    }

    public override void Interact(Player player)
    {
        if (!Clicked)
        {
            Clicked = true;

            int x = 0;
            do
            {
                // Unity's integer Random.Range excludes its upper bound, so the index always falls
                // within the array.
                x = Random.Range(0, DivingBells.Length);
            } while (DivingBells[x] == null || DivingBells[x].gameObject.activeSelf);

            // Yields 0 to 4 inclusive, passed as the RPC's second argument.
            int y = Random.Range(0, 5);

            MyceliumNetwork.RPC(Plugin.ModID, "FakeDivingBellButtonClicked", ReliableType.Reliable, x, y);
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
