using System.IO;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;

public class Job21Tests
{
    [Fact]
    public void Probe()
    {
        using (var host = new TestHost())
        {
            host.Frames(10);
            CosmeticWardrobe w = Object.FindObjectOfType<CosmeticWardrobe>();
            string s = "wardrobe=" + (w != null) + " netId=" + (w == null ? 0 : w.netIdentity.netId) + " perPage=" + (w == null ? 0 : w.itemsPerPage) + " slots=" + (w == null ? 0 : w.spawnTransforms.Length) + "\n";
            foreach (IInteractable i in Object.FindObjectsOfType<MonoBehaviour>().OfType<IInteractable>()) s += ((Component)i).name + " : " + i.InteractableName + "\n";
            File.WriteAllText("/tmp/home/j21.txt", s + host.Log);
        }
    }
}
