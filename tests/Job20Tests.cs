using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class Job20Tests
{
    [Fact]
    public void NeckCosmeticOverClothingIsPushedOutOfTheClothing()
    {
        using (var host = new TestHost())
        {
            host.Frames(10);
            host.Press(Key.Space);
            PlayerCustomization wear = NetworkClient.localPlayer.GetComponent<PlayerCustomization>();
            host.Interact("Chaos Wardrobe slot 3");   // Cosmetic 3: clothing
            host.Interact("Chaos Wardrobe slot 8");   // Cosmetic 8: neckwear
            host.Frames(2);
            Assert.Equal(new[] { "Cosmetic 3", "Cosmetic 8" }, wear.equipped.Values.Select(c => c.name).OrderBy(n => n));
            Mesh source = wear.equipped[CosmeticType.Neck].prefab.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal("Chaos fitted neckwear", wear.neckwear.sharedMesh.name);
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
