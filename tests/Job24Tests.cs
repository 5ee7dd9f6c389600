using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The local player in the casino with a QuotaGun in hand (shared by the gun and NPC job tests).</summary>
internal static class GunPlay
{
    /// <summary>Takes the party to the casino, waits for the Chaos day, hands the host's player a gun from the elevator and waits for its magazine.</summary>
    internal static QuotaGun CasinoWithGun(System.Action<int> frames)
    {
        GameManager.Instance.ServerSetScene(GameState.Casino);
        for (int f = 0; f < 600 && !GameManager.Instance.HasDayStarted; f++) frames(1);
        frames(30);
        ItemManager items = Extensions.NetworkSingleton<ItemManager>.Instance;
        items.ServerAddItem(Resources.Load<SpawnableSettings>("SpawnableSettings").spawnables[0]);
        items.ServerSpawnItems(new Vector3(3, 0, -10));
        QuotaGun gun = items.spawnedItemInstances.OfType<QuotaGun>().Last();
        NetworkClient.localPlayer.GetComponent<PlayerInventory>().ServerPickUp(gun);
        frames(60);
        return gun;
    }

    internal static void Fire(System.Action<int> frames) { InputEvents.UpdateUseItem(true); frames(1); InputEvents.UpdateUseItem(false); frames(40); }

    /// <summary>Stands the player 8 m in front of the guest and looks at it.</summary>
    internal static void Aim(NPC npc)
    {
        NetworkClient.localPlayer.transform.position = npc.transform.position + new Vector3(0, 0, -8);
        Look(npc);
    }

    /// <summary>Turns the player's head (the camera follows it) to the guest's chest.</summary>
    internal static void Look(NPC npc)
    {
        Transform head = NetworkClient.localPlayer.GetComponent<PlayerController>().head;
        head.rotation = Quaternion.LookRotation(npc.transform.position + Vector3.up * .9f - head.position);
        Object.FindObjectOfType<LocalManager>().mainCamera.transform.SetPositionAndRotation(head.position, head.rotation);
    }

    internal static string Hud() { return string.Join(" | ", GUI.DrawnThisFrame.Where(d => d.Kind != "DrawTexture").Select(d => d.Text)); }

    /// <summary>Takes the party to the casino in step with the guest and hands the guest's player a gun from the elevator.</summary>
    internal static void CasinoWithGuestGun(Guest guest)
    {
        CasinoWithGun(guest.Frames);
        // The crew owns a second gun; the item guy hands out both again.
        ItemManager items = Extensions.NetworkSingleton<ItemManager>.Instance;
        items.ServerAddItem(Resources.Load<SpawnableSettings>("SpawnableSettings").spawnables[0]);
        items.ServerSpawnItems(new Vector3(3, 0, -10));
        TestHost.Player(TestHost.GuestId).GetComponent<PlayerInventory>().ServerPickUp(items.spawnedItemInstances.OfType<QuotaGun>().Last());
    }

    /// <summary>Host: stands the guest's player 8 m in front of the NPC.</summary>
    internal static void PlaceGuest(NPC npc) { TestHost.Player(TestHost.GuestId).transform.position = npc.transform.position + new Vector3(0, 0, -8); }

    /// <summary>In the guest: its gun HUD.</summary>
    static string GuestHud() { return Hud(); }

    /// <summary>In the guest: pulls the trigger for a frame.</summary>
    static string GuestFire()
    {
        InputEvents.UpdateUseItem(true); EngineLoop.Step(); InputEvents.UpdateUseItem(false);
        return "fired";
    }

    /// <summary>In the guest: looks at the NPC of that netId and fires once.</summary>
    static string GuestShoot(string npc)
    {
        Look(NetworkClient.spawned[uint.Parse(npc)].GetComponent<NPC>());
        EngineLoop.Step();
        return GuestFire();
    }
}

public class Job24Tests
{
    static string Journal(string root) { return File.ReadAllText(Directory.GetFiles(Path.Combine(root, "config", "ChaosNight", "magazines"), "*.json").Single()); }

    [Fact]
    public void TenRoundsEmptyRefusesFReloadsHudShowsAndAmmoSurvivesARestart()
    {
        string root;
        using (var host = new TestHost())
        using (var guest = new Guest(host))
        {
            root = host.Root;
            Assert.True(guest.Joined());
            GunPlay.CasinoWithGuestGun(guest);
            Assert.Contains("AMMO  10 / 10 | F  Reload", GunPlay.Hud());
            for (int shot = 0; shot < 10; shot++) GunPlay.Fire(host.Frames);
            Assert.Contains("AMMO  0 / 10", GunPlay.Hud());
            Assert.Contains("\"Ammo\":0", Journal(root));
            NPC npc = Object.FindObjectsOfType<NPC>()[0];
            GunPlay.Aim(npc);
            GunPlay.Fire(host.Frames);
            Assert.Equal(NPC.NPCState.Idle, npc.State);
            Assert.Contains("Reloading", GunPlay.Hud());
            host.Frames(120);
            Assert.Contains("AMMO  10 / 10", GunPlay.Hud());
            for (int shot = 0; shot < 3; shot++) GunPlay.Fire(host.Frames);
            Keyboard.current.fKey.Press(); host.Frames(1); Keyboard.current.fKey.Release(); host.Frames(5);
            Assert.Contains("AMMO  7 / 10 | Reloading", GunPlay.Hud());
            host.Frames(120);
            Assert.Contains("AMMO  10 / 10", GunPlay.Hud());
            GunPlay.Fire(host.Frames); GunPlay.Fire(host.Frames);
            Assert.Contains("\"Ammo\":8", Journal(root));

            // The guest's gun: its HUD in the guest's process, its rounds counted and kept by the host, F reloads it.
            Assert.True(guest.Until(() => guest.Call("GunPlay.GuestHud").Contains("AMMO  10 / 10 | F  Reload")));
            for (int shot = 0; shot < 3; shot++) { guest.Call("GunPlay.GuestFire"); guest.Frames(40); }
            Assert.True(guest.Until(() => guest.Call("GunPlay.GuestHud").Contains("AMMO  7 / 10")));
            Assert.Contains("\"Ammo\":7", Journal(root));
            guest.Command("press F");
            Assert.True(guest.Until(() => guest.Call("GunPlay.GuestHud").Contains("AMMO  10 / 10 | F  Reload")));
            Assert.DoesNotContain("\"Ammo\":7", Journal(root));
        }
        ExampleHost.Start(root, 76561190000000001, null, 0);
        try
        {
            GunPlay.CasinoWithGun(n => { for (int i = 0; i < n; i++) EngineLoop.Step(); });
            Assert.Contains("AMMO  8 / 10", GunPlay.Hud());
        }
        finally { ExampleHost.Stop(); }
    }
}
