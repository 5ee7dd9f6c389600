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
}

public class Job24Tests
{
    static string Journal(string root) { return File.ReadAllText(Directory.GetFiles(Path.Combine(root, "config", "ChaosNight", "magazines"), "*.json").Single()); }

    [Fact]
    public void TenRoundsEmptyRefusesFReloadsHudShowsAndAmmoSurvivesARestart()
    {
        string root;
        using (var host = new TestHost())
        {
            root = host.Root;
            GunPlay.CasinoWithGun(host.Frames);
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
