using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

public class Job25Tests
{
    /// <summary>The local player's own hand, with a collider, in the line of sight half a metre in front of the camera.</summary>
    static string HandInSight()
    {
        Transform head = NetworkClient.localPlayer.GetComponent<PlayerController>().head;
        Transform hand = NetworkClient.localPlayer.GetComponent<PlayerInventory>().handTransform;
        hand.position = head.position + head.forward * .5f;
        hand.gameObject.AddComponent<BoxCollider>().size = new Vector3(.2f, .2f, .2f);
        return "in sight";
    }

    /// <summary>In the guest: looks at the NPC of that netId with its own hand in the line of sight.</summary>
    static string GuestHandInSight(string npc)
    {
        GunPlay.Look(NetworkClient.spawned[uint.Parse(npc)].GetComponent<NPC>());
        return HandInSight();
    }

    [Fact]
    public void ShotRayFromCameraCentreSkipsTheShootersOwnColliders()
    {
        using (var host = new TestHost())
        using (var guest = new Guest(host))
        {
            Assert.True(guest.Joined());
            GunPlay.CasinoWithGuestGun(guest);
            NPC[] npcs = Object.FindObjectsOfType<NPC>().OrderBy(n => n.transform.position.x).ToArray();
            NPC npc = npcs[0];

            // The guest's shot leaves its own camera centre past its own hand.
            GunPlay.PlaceGuest(npcs[3]);
            Assert.True(guest.Until(() => guest.Call("GunPlay.GuestHud").Contains("AMMO  10 / 10")));
            guest.Call("Job25Tests.GuestHandInSight", npcs[3].netId.ToString());
            guest.Call("GunPlay.GuestShoot", npcs[3].netId.ToString());
            Assert.True(guest.Until(() => npcs[3].State == NPC.NPCState.Dead));

            // The host's own shot.
            GunPlay.Aim(npc);
            HandInSight();
            GunPlay.Fire(host.Frames);
            Assert.Equal(NPC.NPCState.Dead, npc.State);
        }
    }
}
