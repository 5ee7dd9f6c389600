// Stand-in for the host game's HomeScene content: built in code when HomeScene loads (the wardrobe and the beds).
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class HomeScene
{
    /// <summary>Builds HomeScene's objects each time it loads (hooked by GameBoot.CreateManagers).</summary>
    public static void Hook()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) { if (scene.name == "HomeScene") Build(); }

    public static void Build()
    {
        BuildWardrobe();
        if (!NetworkServer.active) return;
        foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
        {
            PlayerController player = connection.identity == null ? null : connection.identity.GetComponent<PlayerController>();
            if (player != null) Bed(player);
        }
    }

    /// <summary>Server: puts the player in the Home bed (the spawn box); the owner's input goes to the spawn layer.</summary>
    public static void Bed(PlayerController player)
    {
        if (SceneManager.GetActiveScene().name != "HomeScene" || player == null) return;
        GameObject box = new GameObject("Bed " + player.name);
        box.AddComponent<SpawnBoxPlayerRagdollTrigger>().AssignPlayer(player);
        player.ServerBed();
    }

    /// <summary>Four shelves of three walls (each wall an interactable holding one preview spawn) and placeholder cosmetics.</summary>
    private static CosmeticWardrobe BuildWardrobe()
    {
        GameObject root = new GameObject("Wardrobe");
        root.AddComponent<NetworkIdentity>().sceneId = GameBoot.SceneId("HomeScene/Wardrobe");
        CosmeticWardrobe wardrobe = root.AddComponent<CosmeticWardrobe>();
        Transform shelves = new GameObject("Shelves").transform;
        shelves.SetParent(root.transform, false);
        var spawns = new Transform[12];
        for (int row = 0; row < 4; row++)
            for (int column = 0; column < 3; column++)
            {
                GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Quad);
                wall.name = "Wall " + row + "-" + column;
                wall.transform.SetParent(shelves, false);
                wall.transform.localPosition = new Vector3(0f, 0.5f + row * 0.5f, (column - 1) * 0.6f);
                wall.AddComponent<InteractableEventTrigger>();
                Transform spawn = new GameObject("Spawn").transform;
                spawn.SetParent(wall.transform, false);
                spawns[row * 3 + column] = spawn;
            }
        wardrobe.spawnTransforms = spawns;
        var cosmetics = new List<CosmeticData>();
        for (int i = 0; i < 24; i++) cosmetics.Add(new CosmeticData { name = "Cosmetic " + (i + 1), type = (CosmeticType)(i % 3) });
        foreach (CosmeticData cosmetic in cosmetics)
            if (cosmetic.type != CosmeticType.Hat) cosmetic.prefab = Prefab(cosmetic.name, cosmetic.type == CosmeticType.Neck ? new Vector3(0.2f, 0.08f, 0.2f) : new Vector3(0.5f, 0.6f, 0.3f));
        wardrobe.SetCosmetics(cosmetics);
        if (NetworkServer.active) NetworkServer.Spawn(root);
        return wardrobe;
    }

    /// <summary>An inactive cosmetic prefab holding a box mesh of that size around its origin (a neck ring, a torso garment).</summary>
    private static GameObject Prefab(string name, Vector3 size)
    {
        GameObject prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
        prefab.name = name;
        prefab.SetActive(false);
        MeshFilter filter = prefab.GetComponent<MeshFilter>();
        Mesh mesh = Object.Instantiate(filter.sharedMesh);
        mesh.name = name;
        mesh.vertices = mesh.vertices.Select(vertex => Vector3.Scale(vertex, size)).ToArray();
        mesh.RecalculateBounds();
        filter.sharedMesh = mesh;
        return prefab;
    }
}
