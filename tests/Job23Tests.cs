/*
 * Gun stand test. GuestBuy runs in the guest's process and presses E at the stand through its own
 * player. The host buys first, with its player moved in front of the stand and the stand set as
 * hovered. The guest then buys through the host. Both purchases take tickets from the one balance
 * on MoneyManager, so the count goes from 3 to 2 to 1 on the host. A purchase with no tickets
 * changes nothing. Once the party moves to the casino, both bought guns appear near the elevator's
 * first arrival point.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

public class Job23Tests
{
    /// <summary>In the guest: its player presses E at the gun stand.</summary>
    static string GuestBuy()
    {
        // Matches by name prefix, so the first trigger whose name starts with the stand's name is
        // used.
        InteractableEventTrigger stand = Object.FindObjectsOfType<InteractableEventTrigger>().First(t => t.name.StartsWith("Chaos Night Gun Stand"));
        NetworkClient.localPlayer.GetComponent<PlayerInteract>().Interact(stand);
        return "pressed";
    }

    [Fact]
    public void GunBoughtAtHomeForOneTicketIsHandedOutAtTheCasinoElevator()
    {
        using (var host = new TestHost())
        {
            host.Frames(5);
            using (var guest = new Guest(host))
            {
                Assert.True(guest.Synchronized(), guest.Output);
                GameObject stand = null;
                // The stand is assigned inside the condition and kept once the guest loop sees it
                // exist.
                Assert.True(guest.Until(() => (stand = GameObject.Find("Chaos Night Gun Stand")) != null));
                ExampleHost.Command("press Space");
                host.Frames(120);
                NetworkIdentity player = NetworkServer.localConnection.identity;
                player.transform.position = stand.transform.position + stand.transform.forward * 2f;
                MoneyManager.Instance.NetworkticketBalance = 3;
                // Setting hovered directly makes E target the stand without aiming the player's
                // view at it.
                player.GetComponent<PlayerInteract>().hovered = stand.GetComponent<InteractableEventTrigger>();
                ExampleHost.Command("press E");
                host.Frames(5);
                Assert.Equal(2, MoneyManager.Instance.ticketBalance);
                Assert.Equal("Gun purchased", ExampleHost.OverlayText("Popup_Title"));
                Assert.True(guest.Until(() => guest.Text("Popup_Title") == "Gun purchased"), guest.Output);

                // The guest buys at the stand through the host: its ticket is charged there; with none left nothing is.
                guest.Command("press Space");
                // The host moves the guest's player, and the 60 frames let that position reach the
                // guest before it presses E.
                TestHost.Player(TestHost.GuestId).transform.position = stand.transform.position + stand.transform.forward * 2f;
                guest.Frames(60);
                guest.Call("Job23Tests.GuestBuy");
                Assert.True(guest.Until(() => MoneyManager.Instance.ticketBalance == 1));
                // Two items are queued, one per purchase.
                Assert.Equal(2, ItemManager.Instance.currentItems.Count);
                string bought = "Player " + TestHost.GuestId + " bought a gun";
                Assert.True(guest.Until(() => ExampleHost.OverlayText("Popup_Body").StartsWith(bought)), ExampleHost.OverlayText("Popup_Body"));
                Assert.True(guest.Until(() => (guest.Text("Popup_Body") ?? "").StartsWith(bought)));
                MoneyManager.Instance.NetworkticketBalance = 0;
                guest.Frames(30);
                guest.Call("Job23Tests.GuestBuy");
                guest.Frames(30);
                // With zero tickets the balance stays at 0 and the item count stays at two, so no
                // purchase was recorded.
                Assert.Equal(0, MoneyManager.Instance.ticketBalance);
                Assert.Equal(2, ItemManager.Instance.currentItems.Count);
            }
            // The guest has left by now; both guns are still spawned when the host alone loads the
            // casino.
            GameManager.Instance.ServerSetScene(GameState.Casino);
            host.Frames(30);
            QuotaGun[] guns = ItemManager.Instance.spawnedItemInstances.OfType<QuotaGun>().ToArray();
            Transform arrival = UnityEngine.Object.FindObjectOfType<ElevatorManager>().floors[0].arrivalPoint;
            Assert.Equal(2, guns.Length);
            // Each gun must lie within 5 units of floor 0's arrival point.
            Assert.All(guns, gun => Assert.True(Vector3.Distance(gun.transform.position, arrival.position) < 5f));
        }
    }
}
