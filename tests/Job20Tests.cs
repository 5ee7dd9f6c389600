using System.IO;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class Job20Tests
{
    static void Press(TestHost host, Key key) { Keyboard.current[key].Press(); host.Frames(1); Keyboard.current[key].Release(); host.Frames(1); }

    [Fact]
    public void Probe()
    {
        using (var host = new TestHost())
        {
            host.Frames(10);
            Press(host, Key.Space);
            PlayerInteract actor = NetworkClient.localPlayer.GetComponent<PlayerInteract>();
            PlayerCustomization wear = NetworkClient.localPlayer.GetComponent<PlayerCustomization>();
            string s = "";
            foreach (string slot in new[] { "Chaos Wardrobe slot 3", "Chaos Wardrobe slot 8" })
            {
                actor.hovered = GameObject.Find(slot).GetComponent<IInteractable>();
                Press(host, Key.E);
                s += slot + " -> " + string.Join(",", wear.equipped.Values.Select(c => c.name)) + "\n";
            }
            host.Frames(40);
            s += "neck mesh=" + wear.neckwear.sharedMesh?.name + " verts=" + string.Join(" ", wear.neckwear.sharedMesh.vertices.Select(v => v.ToString())) + "\n";
            File.WriteAllText("/tmp/home/j20.txt", s + host.Log);
        }
    }
}
