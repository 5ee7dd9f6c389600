// Stand-in for the host game's player side: profile, controller, organs, customization, wardrobe, interaction, inventory, Steam state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.Events;

public class PlayerProfile : NetworkBehaviour
{
    [SyncVar] public ulong steamId;
    [SyncVar] public string playerName;
    [SyncVar] public bool hasSynced;
}

public class PlayerController : NetworkBehaviour
{
    public enum PlayerState { Default, DisableMovement, Bedded }

    public Transform head;
    public bool hasBody = true;
    private Rigidbody _rb;
    private PlayerCarry _pc;
    private bool _isWakingUp;
    private PlayerState _state;

    public bool IsLocked { get; set; }
    public PlayerState State { get { return _state; } set { if (_state != value) SetPlayerState(value); } }

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        _pc = GetComponent<PlayerCarry>();
    }

    private void SetPlayerState(PlayerState state)
    {
        _state = state;
        IsLocked = state == PlayerState.Bedded;
        // A waking player gets up with movement disabled, then stands.
        if (state == PlayerState.DisableMovement && _isWakingUp) StartCoroutine(DelayedWakeUp());
    }

    /// <summary>Puts the player in bed; the owner's input goes to the spawn layer.</summary>
    public void ServerBed()
    {
        State = PlayerState.Bedded;
        TargetBed(connectionToClient);
    }

    [TargetRpc]
    public void TargetBed(NetworkConnection target) { GameRemote.TargetRpc(this, target, InvokeUserCode_TargetBed__NetworkConnection, writer => { }); }

    protected void UserCode_TargetBed__NetworkConnection(NetworkConnection target)
    {
        State = PlayerState.Bedded;
        InputEvents.ActiveLayer = InputLayer.Spawn;
    }

    protected static void InvokeUserCode_TargetBed__NetworkConnection(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((PlayerController)obj).UserCode_TargetBed__NetworkConnection(NetworkClient.connection); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLock(bool locked) { IsLocked = locked; }

    /// <summary>Server: tells the owner to get out of bed; the server's copy of a guest's player gets up too.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerWakeUp() { if (!isLocalPlayer) WakeUp(); TargetWakeUp(connectionToClient); }

    [TargetRpc]
    public void TargetWakeUp(NetworkConnection target) { GameRemote.TargetRpc(this, target, InvokeUserCode_TargetWakeUp__NetworkConnection, writer => { }); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UserCode_TargetWakeUp__NetworkConnection(NetworkConnection target) { WakeUp(); }

    protected static void InvokeUserCode_TargetWakeUp__NetworkConnection(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((PlayerController)obj).UserCode_TargetWakeUp__NetworkConnection(NetworkClient.connection); }

    /// <summary>The owner asks the server to get it out of bed.</summary>
    [Command]
    public void CmdWakeUp() { GameRemote.Command(this, InvokeUserCode_CmdWakeUp, writer => { }); }

    protected static void InvokeUserCode_CmdWakeUp(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((PlayerController)obj).ServerWakeUp(); }

    /// <summary>Gets out of bed after a short delay.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WakeUp()
    {
        _isWakingUp = true;
        SetPlayerState(PlayerState.DisableMovement);
    }

    private IEnumerator DelayedWakeUp()
    {
        yield return new WaitForSeconds(1f);
        SetPlayerState(PlayerState.Default);
        if (isLocalPlayer) InputEvents.ActiveLayer = InputLayer.Unbound;
        _isWakingUp = false;
    }

    private void Update()
    {
        // In bed, jump gets the local player up.
        if (isLocalPlayer && _state == PlayerState.Bedded && !_isWakingUp && InputEvents.IsJumpPressed) CmdWakeUp();
    }
}

public class PlayerCarry : NetworkBehaviour { }

public class PlayerOrganData
{
    public bool leftEye = true, rightEye = true, body = true, mouth = true;
    public PlayerOrgans organsReference;
}

public class PlayerOrgans : NetworkBehaviour
{
    public GameObject leftEyeModel, rightEyeModel, bodyModel, mouthModel;
    private PlayerController _pc;
    private PlayerProfile _pp;
    private Rigidbody _rb;
    private PlayerCarry _cd;
    private PlayerCustomization _ps;
    private PlayerInteract _pe;

    private void Awake()
    {
        _pc = GetComponent<PlayerController>(); _pp = GetComponent<PlayerProfile>(); _rb = GetComponent<Rigidbody>();
        _cd = GetComponent<PlayerCarry>(); _ps = GetComponent<PlayerCustomization>(); _pe = GetComponent<PlayerInteract>();
    }

    public override void OnStartServer()
    {
        if (OrganManager.Instance != null) OrganManager.Instance.ServerRegister(this);
    }

    /// <summary>Shows the parts the record says are there.</summary>
    public void Apply(PlayerOrganData data)
    {
        if (leftEyeModel != null) leftEyeModel.SetActive(data.leftEye);
        if (rightEyeModel != null) rightEyeModel.SetActive(data.rightEye);
        if (bodyModel != null) bodyModel.SetActive(data.body);
        if (mouthModel != null) mouthModel.SetActive(data.mouth);
    }
}

/// <summary>Which body parts each player still has, by connection and by Steam id (the same records).</summary>
public class OrganManager : Extensions.NetworkSingleton<OrganManager>
{
    public Dictionary<int, PlayerOrganData> OrganData = new Dictionary<int, PlayerOrganData>();
    private Dictionary<ulong, PlayerOrganData> OrganDataBySteamId = new Dictionary<ulong, PlayerOrganData>();

    public Dictionary<ulong, PlayerOrganData> GetAllOrganDataBySteamId() { return new Dictionary<ulong, PlayerOrganData>(OrganDataBySteamId); }

    public void ServerRegister(PlayerOrgans organs)
    {
        PlayerProfile profile = organs.GetComponent<PlayerProfile>();
        if (profile == null || organs.connectionToClient == null) return;
        PlayerOrganData data;
        if (!OrganDataBySteamId.TryGetValue(profile.steamId, out data)) OrganDataBySteamId[profile.steamId] = data = new PlayerOrganData();
        data.organsReference = organs;
        OrganData[organs.connectionToClient.connectionId] = data;
        organs.Apply(data);
    }

    public void SetOrganDataBySteamId(ulong steamId, bool leftEye, bool rightEye, bool body, bool mouth)
    {
        PlayerOrganData data;
        if (!OrganDataBySteamId.TryGetValue(steamId, out data)) OrganDataBySteamId[steamId] = data = new PlayerOrganData();
        data.leftEye = leftEye; data.rightEye = rightEye; data.body = body; data.mouth = mouth;
        if (data.organsReference != null) data.organsReference.Apply(data);
    }

    public void ServerResetAllOrgansToDefaults()
    {
        foreach (KeyValuePair<ulong, PlayerOrganData> entry in GetAllOrganDataBySteamId()) SetOrganDataBySteamId(entry.Key, true, true, true, true);
    }
}

public enum CosmeticType { Hat, Neck, Clothing }

[Serializable]
public class CosmeticData
{
    public string name;
    public CosmeticType type;
    public GameObject prefab;
}

public class PlayerCustomization : NetworkBehaviour
{
    public MeshFilter neckwear;
    public MeshFilter clothing;
    public Dictionary<CosmeticType, GameObject> shadowOnlyClones = new Dictionary<CosmeticType, GameObject>();
    public readonly Dictionary<CosmeticType, CosmeticData> equipped = new Dictionary<CosmeticType, CosmeticData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyCosmetic(CosmeticData cosmetic) { if (cosmetic != null) { equipped[cosmetic.type] = cosmetic; Wear(cosmetic.type, cosmetic.prefab); } }

    // The neck and clothing slots show the mesh of the cosmetic's prefab (none when cleared).
    private void Wear(CosmeticType type, GameObject prefab)
    {
        MeshFilter slot = type == CosmeticType.Neck ? neckwear : type == CosmeticType.Clothing ? clothing : null;
        MeshFilter source = prefab == null ? null : prefab.GetComponent<MeshFilter>();
        if (slot != null) slot.sharedMesh = source == null ? null : source.sharedMesh;
    }

    [ClientRpc]
    public void RpcClearCategory(CosmeticType type) { GameRemote.Rpc(this, InvokeUserCode_RpcClearCategory__CosmeticType, writer => writer.WriteInt((int)type)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UserCode_RpcClearCategory__CosmeticType(CosmeticType type) { equipped.Remove(type); Wear(type, null); }

    protected static void InvokeUserCode_RpcClearCategory__CosmeticType(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((PlayerCustomization)obj).UserCode_RpcClearCategory__CosmeticType((CosmeticType)reader.ReadInt()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearAllCosmetics() { equipped.Clear(); Wear(CosmeticType.Neck, null); Wear(CosmeticType.Clothing, null); }

    /// <summary>The owner asks the server to wear the wardrobe's cosmetic of that index (-1 clears all); every client then shows it.</summary>
    [Command]
    public void CmdEquipCosmetic(int index) { GameRemote.Command(this, InvokeUserCode_CmdEquipCosmetic__Int32, writer => writer.WriteInt(index)); }

    protected static void InvokeUserCode_CmdEquipCosmetic__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((PlayerCustomization)obj).RpcEquipCosmetic(reader.ReadInt()); }

    [ClientRpc]
    public void RpcEquipCosmetic(int index) { GameRemote.Rpc(this, InvokeUserCode_RpcEquipCosmetic__Int32, writer => writer.WriteInt(index)); }

    protected void UserCode_RpcEquipCosmetic__Int32(int index)
    {
        CosmeticWardrobe wardrobe = FindObjectOfType<CosmeticWardrobe>();
        if (index < 0) ClearAllCosmetics();
        else if (wardrobe != null) ApplyCosmetic(wardrobe.Cosmetic(index));
    }

    protected static void InvokeUserCode_RpcEquipCosmetic__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((PlayerCustomization)obj).UserCode_RpcEquipCosmetic__Int32(reader.ReadInt()); }
}

/// <summary>The Home wardrobe: twelve preview slots (four shelves of three walls), paged through the cosmetics.</summary>
public class CosmeticWardrobe : NetworkBehaviour
{
    public Transform[] spawnTransforms = new Transform[0];
    public int itemsPerPage = 12;
    private int currentPage;
    private List<CosmeticData> currentCategoryCosmetics = new List<CosmeticData>();
    private List<GameObject> spawnedCosmetics = new List<GameObject>();
    private bool isWardrobeOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient() { isWardrobeOpen = true; LoadAndDisplayCosmetics(); }

    /// <summary>Slot 0 of each page is Reset; the rest show the page's cosmetics.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadAndDisplayCosmetics()
    {
        ClearSpawnedCosmetics();
        int perPage = Math.Max(1, itemsPerPage - 1);
        for (int slot = 0; slot < spawnTransforms.Length && slot < itemsPerPage; slot++)
        {
            Transform spawn = spawnTransforms[slot];
            if (spawn == null) continue;
            int index = currentPage * perPage + slot - 1;
            CosmeticData cosmetic = slot == 0 || index >= currentCategoryCosmetics.Count ? null : currentCategoryCosmetics[index];
            SetSlotParentName(spawn, slot == 0 ? "Reset" : cosmetic == null ? "" : cosmetic.name);
            if (cosmetic != null) SpawnCosmetic(cosmetic, spawn);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnCosmetic(CosmeticData cosmetic, Transform spawn)
    {
        GameObject preview = cosmetic.prefab != null ? Instantiate(cosmetic.prefab, spawn) : new GameObject(cosmetic.name);
        preview.SetActive(true);
        preview.transform.SetParent(spawn, false);
        spawnedCosmetics.Add(preview);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetSlotParentName(Transform spawn, string name)
    {
        if (spawn == null || spawn.parent == null) return;
        InteractableBase interactable = spawn.parent.GetComponent<InteractableBase>();
        if (interactable != null) interactable.InteractableName = name;
    }

    private void ClearSpawnedCosmetics()
    {
        foreach (GameObject spawned in spawnedCosmetics) if (spawned != null) Destroy(spawned);
        spawnedCosmetics.Clear();
    }

    /// <summary>Equips the cosmetic of that slot of the current page on the local player (slot 0 clears), through the server so every client shows it.</summary>
    public void TryEquipCosmetic(int slot)
    {
        PlayerCustomization player = NetworkClient.localPlayer == null ? null : NetworkClient.localPlayer.GetComponent<PlayerCustomization>();
        if (player == null) return;
        if (slot == 0) { player.CmdEquipCosmetic(-1); return; }
        int index = currentPage * Math.Max(1, itemsPerPage - 1) + slot - 1;
        if (index >= 0 && index < currentCategoryCosmetics.Count) player.CmdEquipCosmetic(index);
    }

    public void SetCosmetics(List<CosmeticData> cosmetics) { currentCategoryCosmetics = cosmetics; currentPage = 0; }

    public CosmeticData Cosmetic(int index) { return index >= 0 && index < currentCategoryCosmetics.Count ? currentCategoryCosmetics[index] : null; }
}

public interface IInteractable
{
    event Action<IInteractable> OnInteractableChanged;
    float HoldDuration { get; set; }
    bool HoldInteract { get; set; }
    bool IsInteractable { get; set; }
    bool MeetRequirements { get; set; }
    bool IsBeingHovered { get; set; }
    bool IsBeingHold { get; set; }
    float HoldProgress { get; set; }
    string TooltipMessage { get; set; }
    string InteractableName { get; set; }
    CursorManager.CursorType CursorType { get; set; }
    void OnHover(PlayerInteract actor);
    void OnHoverExit(PlayerInteract actor);
    void OnHold(PlayerInteract actor);
    void OnHoldExit(PlayerInteract actor);
    void OnInteract(PlayerInteract actor);
    void ServerOnHover(PlayerInteract actor);
    void ServerOnHoverExit(PlayerInteract actor);
    void ServerOnHold(PlayerInteract actor);
    void ServerOnHoldExit(PlayerInteract actor);
    void ServerOnInteract(PlayerInteract actor);
    void RpcOnInteract(PlayerInteract actor);
}

/// <summary>A networked thing a player can interact with; the interaction runs on the server as a command.</summary>
public class InteractableBase : NetworkBehaviour, IInteractable
{
    public event Action<IInteractable> OnInteractableChanged;
    private string interactableName = "";
    public float HoldDuration { get; set; }
    public bool HoldInteract { get; set; }
    public bool IsInteractable { get; set; } = true;
    public bool MeetRequirements { get; set; } = true;
    public bool IsBeingHovered { get; set; }
    public bool IsBeingHold { get; set; }
    public float HoldProgress { get; set; }
    public string TooltipMessage { get; set; }
    public string InteractableName { get { return interactableName; } set { interactableName = value; if (OnInteractableChanged != null) OnInteractableChanged(this); } }
    public CursorManager.CursorType CursorType { get; set; }

    public virtual void OnHover(PlayerInteract actor) { IsBeingHovered = true; }
    public virtual void OnHoverExit(PlayerInteract actor) { IsBeingHovered = false; }
    public virtual void OnHold(PlayerInteract actor) { IsBeingHold = true; }
    public virtual void OnHoldExit(PlayerInteract actor) { IsBeingHold = false; HoldProgress = 0f; }
    public virtual void OnInteract(PlayerInteract actor) { if (IsInteractable && MeetRequirements) CmdOnInteract(actor); }
    public virtual void ServerOnHover(PlayerInteract actor) { }
    public virtual void ServerOnHoverExit(PlayerInteract actor) { }
    public virtual void ServerOnHold(PlayerInteract actor) { }
    public virtual void ServerOnHoldExit(PlayerInteract actor) { }
    public virtual void ServerOnInteract(PlayerInteract actor) { RpcOnInteract(actor); }
    [ClientRpc]
    public virtual void RpcOnInteract(PlayerInteract actor) { GameRemote.Rpc(this, InvokeUserCode_RpcOnInteract__PlayerInteract, writer => GameRemote.Write(writer, actor)); }

    protected virtual void UserCode_RpcOnInteract__PlayerInteract(PlayerInteract actor) { }

    protected static void InvokeUserCode_RpcOnInteract__PlayerInteract(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((InteractableBase)obj).UserCode_RpcOnInteract__PlayerInteract(GameRemote.Read<PlayerInteract>(reader)); }

    [Command(requiresAuthority = false)]
    public void CmdOnInteract(PlayerInteract actor)
    {
        GameRemote.Command(this, InvokeUserCode_CmdOnInteract__PlayerInteract, writer => GameRemote.Write(writer, actor));
    }

    protected void UserCode_CmdOnInteract__PlayerInteract(PlayerInteract actor) { ServerOnInteract(actor); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected static void InvokeUserCode_CmdOnInteract__PlayerInteract(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        ((InteractableBase)obj).UserCode_CmdOnInteract__PlayerInteract(GameRemote.Read<PlayerInteract>(reader));
    }
}

/// <summary>An interactable that hands the interaction to a UnityEvent.</summary>
public class InteractableEventTrigger : InteractableBase
{
    public UnityEvent<PlayerInteract> onInteractEvent = new UnityEvent<PlayerInteract>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ServerOnInteract(PlayerInteract actor) { base.ServerOnInteract(actor); }

    protected override void UserCode_RpcOnInteract__PlayerInteract(PlayerInteract actor) { if (onInteractEvent != null) onInteractEvent.Invoke(actor); }
}

/// <summary>Interacts with what the player looks at (set by the stand-in scene in place of a raycast).</summary>
public class PlayerInteract : NetworkBehaviour
{
    private bool _isLocked;
    public LayerMask raycastLayer = ~0;
    public IInteractable hovered;

    private void OnEnable() { InputEvents.OnInteractEvent += OnInteractInput; }
    private void OnDisable() { InputEvents.OnInteractEvent -= OnInteractInput; }

    private void OnInteractInput(bool pressed)
    {
        if (pressed && isLocalPlayer && !_isLocked && hovered != null) Interact(hovered);
    }

    /// <summary>Stand-in only: interacts with target as the game's input would.</summary>
    public void Interact(IInteractable target) { if (target != null && target.IsInteractable) target.OnInteract(this); }
}

public class PlayerInventory : NetworkBehaviour
{
    [SyncVar] public Item holdingItem;
    public Transform handTransform;
    private bool _using;

    /// <summary>Server: takes the item into the hand.</summary>
    public void ServerPickUp(Item item) { holdingItem = item; item.NetworkHolder = this; item.transform.SetParent(handTransform, false); }

    // The use-item input starts and ends the use of the held item.
    private void Update() { if (isLocalPlayer && holdingItem != null && InputEvents.IsUseItemPressed != _using) holdingItem.OnUseItem(_using = InputEvents.IsUseItemPressed); }
}

/// <summary>The hover outline drawn around an object.</summary>
public class Outline : MonoBehaviour
{
    public enum Mode { OutlineAll, OutlineVisible, OutlineHidden }
    public Mode OutlineMode { get; set; }
    public Color OutlineColor { get; set; } = Color.white;
    public float OutlineWidth { get; set; } = 2f;
}

public static class SteamManager
{
    /// <summary>The stand-in's Steam sign-in (Steamworks.SteamUser) is always there.</summary>
    public static bool Initialized { get { return true; } }
}

/// <summary>Stand-in only: the player prefab built in code.</summary>
public static class Players
{
    public static GameObject CreatePlayerObject(ulong steamId, string name)
    {
        GameObject player = new GameObject("Player " + name);
        player.AddComponent<NetworkIdentity>();
        player.AddComponent<Rigidbody>();
        GameObject head = new GameObject("Head");
        head.transform.SetParent(player.transform, false);
        head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        PlayerProfile profile = player.AddComponent<PlayerProfile>();
        profile.steamId = steamId; profile.playerName = name; profile.hasSynced = true;
        player.AddComponent<PlayerCarry>();
        PlayerCustomization customization = player.AddComponent<PlayerCustomization>();
        customization.clothing = Part(player.transform, "Clothing").AddComponent<MeshFilter>();
        customization.clothing.transform.localPosition = new Vector3(0f, 1.2f, 0f);
        customization.neckwear = Part(head.transform, "Neckwear").AddComponent<MeshFilter>();
        customization.neckwear.transform.localPosition = new Vector3(0f, -0.2f, 0f);
        player.AddComponent<PlayerInteract>();
        player.AddComponent<PlayerInventory>().handTransform = Part(head.transform, "Hand").transform;
        PlayerController controller = player.AddComponent<PlayerController>();
        controller.head = head.transform;
        PlayerOrgans organs = player.AddComponent<PlayerOrgans>();
        organs.leftEyeModel = Part(head.transform, "LeftEye");
        organs.rightEyeModel = Part(head.transform, "RightEye");
        organs.mouthModel = Part(head.transform, "Mouth");
        organs.bodyModel = Part(player.transform, "Body");
        return player;
    }

    private static GameObject Part(Transform parent, string name)
    {
        GameObject part = new GameObject(name);
        part.transform.SetParent(parent, false);
        return part;
    }
}
