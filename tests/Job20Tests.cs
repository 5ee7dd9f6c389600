using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class Job20Tests
{
    /// <summary>In the guest: the name of the mesh the host's player wears at the neck.</summary>
    static string GuestHostNeck() { Mesh mesh = TestHost.Player(TestHost.HostId).GetComponent<PlayerCustomization>().neckwear.sharedMesh; return mesh == null ? "none" : mesh.name; }

    [Fact]
    public void NeckCosmeticOverClothingIsPushedOutOfTheClothing()
    {
        using (var host = new TestHost())
        using (var guest = new Guest(host))
        {
            Assert.True(guest.Joined());
            host.Press(Key.Space);
            PlayerCustomization wear = NetworkClient.localPlayer.GetComponent<PlayerCustomization>();
            host.Interact("Chaos Wardrobe slot 3");   // Cosmetic 3: clothing
            host.Interact("Chaos Wardrobe slot 8");   // Cosmetic 8: neckwear
            host.Frames(2);
            Assert.Equal(new[] { "Cosmetic 3", "Cosmetic 8" }, wear.equipped.Values.Select(c => c.name).OrderBy(n => n));
            Mesh source = wear.equipped[CosmeticType.Neck].prefab.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal("Chaos fitted neckwear", wear.neckwear.sharedMesh.name);
            // The guest's copy of the host's player wears it fitted too.
            Assert.True(guest.CallUntil("Job20Tests.GuestHostNeck", "Chaos fitted neckwear"));
            Vector3[] before = source.vertices, after = wear.neckwear.sharedMesh.vertices;
            // The 0.2 wide ring sat inside the 0.5 x 0.3 torso; every vertex now lies outside it.
            for (int i = 0; i < after.Length; i++)
            {
                Assert.True(Mathf.Abs(after[i].z) > 0.15f && Mathf.Abs(after[i].x) > Mathf.Abs(before[i].x));
                Assert.Equal(before[i].y, after[i].y);
            }
            host.Interact("Wall 0-0");   // Reset
            Assert.Null(wear.neckwear.sharedMesh);
        }
    }
}
