// Stand-in for the host game's authored scenes: builds in code the casino, travel, item and NPC objects of HomeScene and CasinoScene.
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

/// <summary>Stand-in only: call Install() at boot (again after an engine reset); each load of HomeScene or CasinoScene then gets its objects.</summary>
public static class CasinoScene
{
    public const uint GunAssetId = 0x6A11, NpcAssetId = 0x6A12;
    private static readonly List<NetworkIdentity> sceneObjects = new List<NetworkIdentity>();
    private static readonly List<NetworkIdentity> managers = new List<NetworkIdentity>();
    private static Transform itemGuy;

    // Builds again whatever an engine reset destroyed or cleared.
    public static void Install()
    {
        managers.RemoveAll(identity => identity == null);
        if (managers.Count == 0)
        {
            Lasting<ItemManager>("ItemManager");
            Lasting<GameResultsManager>("GameResultsManager");
            Lasting<PayoutTracker>("PayoutTracker");
            Lasting<ChallengeManager>("ChallengeManager");
            Lasting<UpgradeManager>("UpgradeManager");
        }
        SpawnableSettings settings = Resources.Load<SpawnableSettings>("SpawnableSettings");
        if (settings == null || settings.spawnables.Count == 0 || settings.spawnables[0].prefab == null)
        {
            settings = ScriptableObject.CreateInstance<SpawnableSettings>();
            settings.spawnables.Add(GunSpawnable());
            Resources.Register("SpawnableSettings", settings);
        }
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void Lasting<T>(string name) where T : Component
    {
        GameObject holder = new GameObject(name);
        NetworkIdentity identity = holder.AddComponent<NetworkIdentity>();
        identity.sceneId = GameBoot.SceneId(name);
        managers.Add(identity);
        holder.AddComponent<T>();
        Object.DontDestroyOnLoad(holder);
    }

    private static SpawnableSO GunSpawnable()
    {
        GameObject prefab = new GameObject("QuotaGun");
        prefab.SetActive(false);
        Object.DontDestroyOnLoad(prefab);
        prefab.AddComponent<NetworkIdentity>();
        QuotaGun gun = prefab.AddComponent<QuotaGun>();
        Block(prefab.transform, "Barrel", new Vector3(0, 0, .2f), new Vector3(.06f, .08f, .4f), false);
        var spawnable = ScriptableObject.CreateInstance<SpawnableSO>();
        spawnable.spawnableID = 7; spawnable.prefab = prefab;
        gun.spawnableSo = spawnable;
        NetworkClient.RegisterPrefab(prefab, GunAssetId);
        return spawnable;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        sceneObjects.Clear();
        if (scene.name == "HomeScene") BuildHome();
        else if (scene.name == "CasinoScene") BuildCasino();
        else return;
        if (!NetworkServer.active) return;
        SpawnManagers();
        foreach (NetworkIdentity identity in sceneObjects) if (identity != null) NetworkServer.Spawn(identity.gameObject);
        // The item guy by floor 0's elevator hands out the items the crew owns.
        if (scene.name == "CasinoScene" && Extensions.NetworkSingleton<ItemManager>.Instance != null) Extensions.NetworkSingleton<ItemManager>.Instance.ServerSpawnItems(itemGuy.position);
    }

    /// <summary>Server: gives the lasting managers their net ids.</summary>
    public static void SpawnManagers()
    {
        foreach (NetworkIdentity identity in managers) if (identity != null && identity.netId == 0 && NetworkServer.active) NetworkServer.Spawn(identity.gameObject);
    }

    private static void BuildCasino()
    {
        Local();
        GameHud();
        NavMesh.ClearWalkableAreas();
        var elevator = Networked("Elevator").AddComponent<ElevatorManager>();
        for (int index = 0; index < 2; index++)
        {
            var floor = new GameObject("Floor " + index).AddComponent<CasinoFloor>();
            floor.floorIndex = index + 1;
            floor.transform.position = new Vector3(0, index * 20f, 0);
            Block(floor.transform, "Ground", new Vector3(0, -.5f, 0), new Vector3(40, 1, 40), true);
            NavMesh.AddWalkableArea(new Bounds(floor.transform.position, new Vector3(40, .5f, 40)));
            floor.arrivalPoint = new GameObject("Arrival").transform;
            floor.arrivalPoint.SetParent(floor.transform, false);
            floor.arrivalPoint.localPosition = new Vector3(0, 0, -10);
            elevator.floors.Add(floor);
            Table<Blackjack>(floor, CasinoGameType.Blackjack, new Vector3(-6, 0, 4));
            Table<Roulette>(floor, CasinoGameType.Roulette, new Vector3(-2, 0, 4));
            Table<Poker>(floor, CasinoGameType.Poker, new Vector3(2, 0, 4));
            Table<Plinko>(floor, CasinoGameType.Plinko, new Vector3(6, 0, 4));
        }
        itemGuy = Child(elevator.floors[0].transform, "ItemGuy", new Vector3(3, 0, -10));
        ItemShop();
        new GameObject("NPCController").AddComponent<NPCController>();
        var spawner = Networked("NPCSpawner").AddComponent<NPCSpawner>();
        spawner.npcPrefab = NpcTemplate();
        // The floor's guests stand in one holder.
        var holder = new GameObject("NPCHolder").AddComponent<NPCHolder>();
        holder.transform.SetParent(elevator.floors[0].transform, false);
        holder.transform.localPosition = new Vector3(0, 0, 8);
        // A guest makes the host's guests in its own holder.
        NetworkClient.RegisterPrefab(spawner.npcPrefab.gameObject, NpcAssetId, message => Object.Instantiate(spawner.npcPrefab, holder.transform).gameObject, Object.Destroy);
        if (NetworkServer.active) spawner.ServerSpawnNPCs(holder, new[] { new Vector3(-6, 0, 0), new Vector3(-2, 0, 0), new Vector3(2, 0, 0), new Vector3(6, 0, 0) });
        var summary = Canvas("DaySummary").AddComponent<DaySummaryUI>();
        var skip = Networked("Skip").AddComponent<SkipUI>();
        skip.transform.SetParent(summary.transform, false);
        summary.skipUI = skip;
        summary.gameObject.SetActive(false);
        if (GameManager.Instance != null) GameManager.Instance.daySummaryUI = summary;
        // The return limo by floor 0's arrival: everyone's skip of the summary opens its doors.
        var limo = Limo(new Vector3(0, 0, -16));
        skip.onAllSkipped.AddPersistentListener(summary.Hide);
        skip.onAllSkipped.AddPersistentListener(limo.ServerOpenDoors);
    }

    private static void BuildHome()
    {
        Local();
        Block(null, "Ground", new Vector3(0, -.5f, 0), new Vector3(60, 1, 60), true);
        var doors = Limo(new Vector3(12, 0, 0));
        var phone = Networked("PhoneBooth").AddComponent<PhoneBooth>();
        phone.transform.position = new Vector3(8, 0, -4);
        phone.vehicleDoors = doors;
        ItemShop();
        Networked("BodyShreddingMachine").AddComponent<BodyShreddingMachine>().transform.position = new Vector3(-8, 0, -6);
        new GameObject("SpawnBox").AddComponent<SpawnBoxPlayerRagdollTrigger>().transform.position = new Vector3(-8, 0, 6);
        GameHud();
    }

    // The game's HUD in both scenes: the active challenge list top left, the upgrade panel below it.
    private static void GameHud()
    {
        GameObject ui = Canvas("GameHUD");
        RectTransform list = Panel(ui.transform, "ChallengeList", 20f, 200f);
        ChallengeManager challenges = Extensions.NetworkSingleton<ChallengeManager>.Instance;
        if (challenges != null) challenges.activeChallengeListParent = list;
        RectTransform panel = Panel(ui.transform, "UpgradePanel", 230f, 200f);
        var entries = (RectTransform)new GameObject("Entries", typeof(RectTransform)).transform;
        entries.SetParent(panel, false);
        entries.anchorMin = Vector2.zero; entries.anchorMax = Vector2.one; entries.sizeDelta = Vector2.zero;
        panel.gameObject.AddComponent<UpgradeUI>().entryParent = entries;
    }

    private static RectTransform Panel(Transform canvas, string name, float top, float height)
    {
        var panel = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        panel.SetParent(canvas, false);
        panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0f, 1f);
        panel.anchoredPosition = new Vector2(20f, -top);
        panel.sizeDelta = new Vector2(300f, height);
        return panel;
    }

    // A limo: its doors, the departure zone they open, and the scene switcher the zone's countdown calls.
    private static VehicleDoors Limo(Vector3 at)
    {
        var switcher = Networked("SceneSwitcher").AddComponent<SceneSwitcher>();
        var doors = Networked("Limo").AddComponent<VehicleDoors>();
        doors.transform.position = at;
        var zone = Networked("LimoZone").AddComponent<AllPlayersTriggerZone>();
        zone.transform.position = doors.transform.position;
        zone.gameObject.AddComponent<BoxCollider>().size = new Vector3(4, 3, 6);
        zone.GetComponent<BoxCollider>().isTrigger = true;
        zone.GetComponent<BoxCollider>().center = new Vector3(0, 1.5f, 0);
        var countdown = new GameObject("Countdown").AddComponent<TextMeshPro>();
        countdown.transform.SetParent(zone.transform, false);
        zone.countdownText = countdown;
        zone.onCountDownEnd.AddPersistentListener(switcher.ServerProgressSceneWithoutInteraction);
        zone.enabled = false;
        doors.triggerZone = zone;
        return doors;
    }

    // The item truck: checkout button, Misfortune sign and the truck body the gun stand is placed by.
    private static void ItemShop()
    {
        var shop = new GameObject("ItemShop").transform;
        shop.position = new Vector3(-14, 0, 10);
        var model = Child(shop, "Model", Vector3.zero);
        var sign = Child(Child(model, "Signs", Vector3.zero), "SM_Misfortune", new Vector3(0, 2.5f, 0));
        sign.gameObject.AddComponent<MeshFilter>();
        sign.gameObject.AddComponent<MeshRenderer>();
        var truck = Child(Child(model, "Base", Vector3.zero), "SM_ItemStoreTruck", new Vector3(0, 0, -2));
        Block(truck, "Body", new Vector3(0, 1, 0), new Vector3(3, 2, 2), true);
        var checkout = Networked("Checkout");
        checkout.transform.SetParent(shop, false);
        checkout.transform.localPosition = new Vector3(4, 0, -2);
        var button = checkout.AddComponent<MerchantBuyButton>();
        SpawnableSettings settings = Resources.Load<SpawnableSettings>("SpawnableSettings");
        if (settings != null && settings.spawnables.Count > 0) button.spawnable = settings.spawnables[0];
    }

    private static void Table<T>(CasinoFloor floor, CasinoGameType type, Vector3 at) where T : GameBase
    {
        GameObject table = Networked(type + " Table");
        table.transform.SetParent(floor.transform, false);
        table.transform.localPosition = at;
        Block(table.transform, "Top", new Vector3(0, .45f, 0), new Vector3(2, .9f, 1.2f), true);
        T game = table.AddComponent<T>();
        game.GameType = type;
        game.casinoLevel = floor.floorIndex;
        var keypad = new GameObject("Keypad").AddComponent<Keypad>();
        keypad.transform.SetParent(table.transform, false);
        keypad.transform.localPosition = new Vector3(0, 1, -.7f);
        var label = new GameObject("MinMax").AddComponent<TextMeshPro>();
        label.transform.SetParent(keypad.transform, false);
        keypad.minMaxBetText = label;
        keypad.SetCasinoGame(game);
    }

    private static NPC NpcTemplate()
    {
        GameObject template = new GameObject("NPC");
        template.SetActive(false);
        template.AddComponent<NetworkIdentity>();
        var box = template.AddComponent<BoxCollider>();
        box.center = new Vector3(0, .9f, 0); box.size = new Vector3(.6f, 1.8f, .6f);
        template.AddComponent<Rigidbody>();
        template.AddComponent<NavMeshAgent>();
        template.AddComponent<Animator>();
        template.AddComponent<NPCEyes>();
        NPC npc = template.AddComponent<NPC>();
        npc.npcSfx = template.AddComponent<MoreMountains.Feedbacks.MMF_Player>();
        return npc;
    }

    private static void Local()
    {
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0, 1.7f, -10);
        new GameObject("LocalManager").AddComponent<LocalManager>().mainCamera = camera;
    }

    private static GameObject Networked(string name)
    {
        GameObject go = new GameObject(name);
        sceneObjects.Add(go.AddComponent<NetworkIdentity>());
        // Built in the same order in every process, so the scene's name and the build index identify it.
        go.GetComponent<NetworkIdentity>().sceneId = GameBoot.SceneId(SceneManager.GetActiveScene().name + "/" + sceneObjects.Count);
        return go;
    }

    private static GameObject Canvas(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.AddComponent<Canvas>();
        return go;
    }

    private static Transform Child(Transform parent, string name, Vector3 at)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = at;
        return child;
    }

    // A blank placeholder box; solid ones carry a collider.
    private static GameObject Block(Transform parent, string name, Vector3 at, Vector3 size, bool solid)
    {
        GameObject block = new GameObject(name);
        block.transform.SetParent(parent, false);
        block.transform.localPosition = at;
        if (solid) block.AddComponent<BoxCollider>().size = size;
        else block.transform.localScale = size;
        return block;
    }
}
