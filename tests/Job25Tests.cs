using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

public class Job25Tests
{
    [Fact]
    public void ShotRayFromCameraCentreSkipsTheShootersOwnColliders()
    {
        using (var host = new TestHost())
        {
            GunPlay.CasinoWithGun(host.Frames);
            NPC npc = Object.FindObjectsOfType<NPC>().OrderBy(n => n.transform.position.x).First();
            GunPlay.Aim(npc);
            // The shooter's own hand sits in the line of sight, half a metre in front of the camera.
            Transform head = NetworkClient.localPlayer.GetComponent<PlayerController>().head;
            Transform hand = NetworkClient.localPlayer.GetComponent<PlayerInventory>().handTransform;
            hand.position = head.position + head.forward * .5f;
            hand.gameObject.AddComponent<BoxCollider>().size = new Vector3(.2f, .2f, .2f);
            GunPlay.Fire(host.Frames);
            Assert.Equal(NPC.NPCState.Dead, npc.State);
        }
    }
}
