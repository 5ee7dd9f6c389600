using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

public class Job26Tests
{
    static int look;

    /// <summary>In the guest: whether a panic bubble was drawn last frame; its player then looks at the next live guest.</summary>
    static string GuestBubble()
    {
        bool drawn = GUI.DrawnThisFrame.Any(d => d.Kind == "Box" && !string.IsNullOrEmpty(d.Text));
        NPC[] alive = Object.FindObjectsOfType<NPC>().Where(n => n.State != NPC.NPCState.Dead).ToArray();
        if (alive.Length > 0) GunPlay.Look(alive[look++ % alive.Length]);
        return drawn.ToString();
    }

    [Fact]
    public void HostApprovedKillLeavesCorpsePaysOnceAndPanicsGuestsRepeatAndForgedPayNothing()
    {
        using (var host = new TestHost())
        using (var guest = new Guest(host))
        {
            Assert.True(guest.Joined());
            GunPlay.CasinoWithGuestGun(guest);
            QuotaGun gun = (QuotaGun)NetworkClient.localPlayer.GetComponent<PlayerInventory>().holdingItem;
            NPC[] npcs = Object.FindObjectsOfType<NPC>().OrderBy(n => n.transform.position.x).ToArray();
            MoneyManager money = MoneyManager.Instance;
            double before = money.balance.ToDouble();
            GunPlay.Aim(npcs[2]);
            GunPlay.Fire(host.Frames);
            Assert.Equal(NPC.NPCState.Dead, npcs[2].State);
            Assert.False(npcs[2].GetComponent<Animator>().enabled);
            double paid = money.balance.ToDouble() - before;
            Assert.Equal(GameManager.Instance.currentQuota.ToDouble() * .01, paid, 2);
            Assert.Contains("Chaos cash paid: NPC eliminated", host.Log);
            // The guests flee in the guest's process too, with their bubbles drawn there.
            Assert.True(guest.CallUntil("Job26Tests.GuestBubble", "True"));
            // The player looks from guest to guest while they flee; a panic lasts 12 s.
            NPC[] alive = npcs.Where(n => n != npcs[2]).ToArray();
            bool bubble = false;
            for (int f = 0; f < 720 && !bubble; f++) { GunPlay.Look(alive[f % alive.Length]); host.Frames(1); bubble = GUI.DrawnThisFrame.Any(d => d.Kind == "Box" && !string.IsNullOrEmpty(d.Text)); }
            Assert.True(bubble);
            Assert.Contains(npcs, n => n.State == NPC.NPCState.Walking);
            host.Frames(120);
            Assert.Equal(NPC.NPCState.Dead, npcs[2].State);
            GunPlay.Look(npcs[2]);
            GunPlay.Fire(host.Frames);
            gun.CmdShootNpc(npcs[0], Vector3.forward, npcs[0].transform.position + Vector3.up);
            host.Frames(5);
            Assert.Equal(before + paid, money.balance.ToDouble(), 6);
            Assert.NotEqual(NPC.NPCState.Dead, npcs[0].State);

            // A guest's shot: approved by the host, paid once; its second shot at the corpse pays nothing.
            // The guest aims at its own copy of the NPC, so the panic is over and the crowd stands still first.
            Assert.True(guest.Until(() => GameObject.Find("Chaos NPC panic bubbles") == null && npcs.All(n => n.Agent.velocity == Vector3.zero), 60000));
            GunPlay.PlaceGuest(npcs[0]);
            guest.Frames(30);
            guest.Call("GunPlay.GuestShoot", npcs[0].netId.ToString());
            Assert.True(guest.Until(() => npcs[0].State == NPC.NPCState.Dead));
            Assert.True(guest.Until(() => money.balance.ToDouble() > before + paid));
            Assert.Equal(before + 2 * paid, money.balance.ToDouble(), 6);
            guest.Call("GunPlay.GuestShoot", npcs[0].netId.ToString());
            guest.Frames(30);
            Assert.Equal(before + 2 * paid, money.balance.ToDouble(), 6);
        }
    }
}
