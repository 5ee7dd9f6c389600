using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class Job21Tests
{
    /// <summary>The names on the wardrobe's slots, sorted.</summary>
    static string SlotNames() { return string.Join(",", Object.FindObjectsOfType<MonoBehaviour>().OfType<IInteractable>().Select(i => i.InteractableName).Where(n => n == "Reset" || n.StartsWith("Cosmetic")).OrderBy(n => n)); }

    /// <summary>In the guest: its player interacts with the named wardrobe slot; then what its player wears.</summary>
    static string GuestEquip(string slot)
    {
        NetworkClient.localPlayer.GetComponent<PlayerInteract>().Interact(GameObject.Find(slot).GetComponent<IInteractable>());
        return "interacted";
    }

    static string Worn(ulong steamId) { return string.Join(",", TestHost.Player(steamId).GetComponent<PlayerCustomization>().equipped.Values.Select(c => c.name).OrderBy(n => n)); }

    static string GuestWorn() { return Worn(TestHost.GuestId); }

    static string GuestNeck() { Mesh mesh = TestHost.Player(TestHost.GuestId).GetComponent<PlayerCustomization>().neckwear.sharedMesh; return mesh == null ? "none" : mesh.name; }

    [Fact]
    public void HomeWardrobeShowsResetAndNineteenCosmeticsAndEquipsFromNewSlots()
    {
        using (var host = new TestHost())
        using (var guest = new Guest(host))
        {
            Assert.True(guest.Joined());
            Assert.Contains("Reset plus 19 cosmetics per page", host.Log);
            // The guest's own wardrobe is expanded the same way.
            Assert.True(guest.Until(() => guest.Output.Contains("Reset plus 19 cosmetics per page")));
            Assert.Equal(SlotNames(), guest.Call("Job21Tests.SlotNames"));
            string[] names = Object.FindObjectsOfType<MonoBehaviour>().OfType<IInteractable>().Select(i => i.InteractableName).ToArray();
            Assert.Single(names, "Reset");
            Assert.Equal(Enumerable.Range(1, 19).Select(i => "Cosmetic " + i).OrderBy(n => n), names.Where(n => n.StartsWith("Cosmetic")).OrderBy(n => n));
            host.Press(Key.Space);
            PlayerCustomization wear = NetworkClient.localPlayer.GetComponent<PlayerCustomization>();
            host.Interact("Chaos Wardrobe slot 1");
            Assert.Equal("Cosmetic 1", wear.equipped[CosmeticType.Hat].name);
            host.Interact("Chaos Wardrobe slot 18");
            Assert.Equal("Cosmetic 18", wear.equipped[CosmeticType.Clothing].name);
            host.Interact("Wall 3-2");   // a native wall, now the page's last slot
            Assert.Equal("Cosmetic 19", wear.equipped[CosmeticType.Hat].name);
            // The guest equips from a new slot in its own wardrobe, then from a native wall, whose event runs in the
            // guest's own process as the game's ClientRpc does: its player wears both in both processes, the neckwear fitted.
            guest.Command("press Space");
            guest.Call("Job21Tests.GuestEquip", "Chaos Wardrobe slot 18");
            Assert.True(guest.Until(() => Worn(TestHost.GuestId) == "Cosmetic 18"));
            guest.Call("Job21Tests.GuestEquip", "Wall 3-1");   // Cosmetic 17: neckwear
            Assert.True(guest.Until(() => Worn(TestHost.GuestId) == "Cosmetic 17,Cosmetic 18"));
            Assert.True(guest.CallUntil("Job21Tests.GuestWorn", "Cosmetic 17,Cosmetic 18"));
            Assert.True(guest.CallUntil("Job21Tests.GuestNeck", "Chaos fitted neckwear"));
        }
    }
}
