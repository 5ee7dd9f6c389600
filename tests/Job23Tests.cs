using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

public class Job23Tests
{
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
                Assert.True(guest.Until(() => (stand = GameObject.Find("Chaos Night Gun Stand")) != null));
                ExampleHost.Command("press Space");
                host.Frames(120);
                NetworkIdentity player = NetworkServer.localConnection.identity;
                player.transform.position = stand.transform.position + stand.transform.forward * 2f;
                MoneyManager.Instance.NetworkticketBalance = 3;
                player.GetComponent<PlayerInteract>().hovered = stand.GetComponent<InteractableEventTrigger>();
                ExampleHost.Command("press E");
                host.Frames(5);
                Assert.Equal(2, MoneyManager.Instance.ticketBalance);
                Assert.Equal("Gun purchased", ExampleHost.OverlayText("Popup_Title"));
                Assert.True(guest.Until(() => guest.Text("Popup_Title") == "Gun purchased"), guest.Output);
            }
            GameManager.Instance.ServerSetScene(GameState.Casino);
            host.Frames(30);
            QuotaGun gun = ItemManager.Instance.spawnedItemInstances.OfType<QuotaGun>().Single();
            Transform arrival = UnityEngine.Object.FindObjectOfType<ElevatorManager>().floors[0].arrivalPoint;
            Assert.True(Vector3.Distance(gun.transform.position, arrival.position) < 5f);
        }
    }
}
