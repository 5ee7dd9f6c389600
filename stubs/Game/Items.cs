// Stand-in for the host game's items: the item catalog and manager, the quota gun, the merchant button and the shredder.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public class SpawnableSO : ScriptableObject
{
    public int spawnableID;
    public GameObject prefab;
    public long price = 1;
}

public class SpawnableSettings : ScriptableObject
{
    public List<SpawnableSO> spawnables = new List<SpawnableSO>();
}

public class Item : NetworkBehaviour
{
    public SpawnableSO spawnableSo;
    public bool isInPocket;
    [SyncVar(hook = nameof(OnHolderChanged))] public PlayerInventory Holder;
    public PlayerInventory NetworkHolder { get { return Holder; } set { Holder = value; } }

    // A client puts the item in its new holder's hand.
    private void OnHolderChanged(PlayerInventory oldHolder, PlayerInventory newHolder) { if (newHolder != null) transform.SetParent(newHolder.handTransform, false); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartServer() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnUseItem(bool isStarted) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDestroy()
    {
        ItemManager items = Extensions.NetworkSingleton<ItemManager>.Instance;
        if (items != null && this is ConsumableItem) items.spawnedItemInstances.Remove((ConsumableItem)this);
    }
}

public class ConsumableItem : Item { }

public class ItemManager : Extensions.NetworkSingleton<ItemManager>
{
    public List<SpawnableSO> currentItems = new List<SpawnableSO>();
    public List<ConsumableItem> spawnedItemInstances = new List<ConsumableItem>();

    public void ServerAddItem(SpawnableSO spawnable) { currentItems.Add(spawnable); }

    public List<int> GetCurrentItemIds()
    {
        var ids = new List<int>();
        foreach (SpawnableSO spawnable in currentItems) if (spawnable != null) ids.Add(spawnable.spawnableID);
        return ids;
    }

    // Spawns every owned item's prefab at a point (the elevator item guy hands them out).
    public void ServerSpawnItems(Vector3 position)
    {
        foreach (SpawnableSO spawnable in currentItems)
        {
            if (spawnable == null || spawnable.prefab == null) continue;
            GameObject instance = Instantiate(spawnable.prefab, position, Quaternion.identity);
            instance.SetActive(true);
            NetworkServer.Spawn(instance);
            ConsumableItem item = instance.GetComponent<ConsumableItem>();
            if (item != null) spawnedItemInstances.Add(item);
        }
    }
}

public class QuotaGun : ConsumableItem
{
    [SerializeField] private float raycastDistance = 60f;
    [SerializeField] private LayerMask rayMask = ~0;
    [SerializeField] private float shootCooldown = 0.4f;
    [SerializeField] private GameObject hitVFX;
    public float quotaFraction = 0.01f;
    private readonly RaycastHit[] _hits = new RaycastHit[32];
    private float _nextShot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnUseItem(bool isStarted) { if (isStarted && Time.time >= _nextShot) { _nextShot = Time.time + shootCooldown; Shoot(); } }

    // Casts from the holder's camera and sends the nearest hit to the server.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Shoot()
    {
        LocalManager local = LocalManager._instance;
        if (local == null || local.mainCamera == null) return;
        Transform view = local.mainCamera.transform;
        Ray ray = new Ray(view.position, view.forward);
        int count = Physics.RaycastNonAlloc(ray, _hits, raycastDistance, rayMask, QueryTriggerInteraction.Ignore);
        int nearest = -1;
        for (int i = 0; i < count; i++)
            if (_hits[i].collider != null && (nearest < 0 || _hits[i].distance < _hits[nearest].distance)) nearest = i;
        if (nearest >= 0)
        {
            RaycastHit hit = _hits[nearest];
            Rigidbody body = hit.collider.attachedRigidbody;
            GameObject target = body != null ? body.gameObject : hit.collider.gameObject;
            NPC npc = target.GetComponentInParent<NPC>();
            PlayerController player = target.GetComponentInParent<PlayerController>();
            Item item = target.GetComponentInParent<Item>();
            if (npc != null) CmdShootNpc(npc, ray.direction, hit.point);
            else if (player != null) CmdShootPlayer(player, ray.direction, hit.point);
            else if (item != null) CmdShootItem(item, ray.direction, hit.point);
            CmdPlayHitEffects(npc != null || player != null, hit.point);
        }
        // The muzzle effects go last: they close the shot.
        CmdPlayShootEffects(ray.origin);
    }

    public void CmdShootNpc(NPC npc, Vector3 direction, Vector3 point) { GameRemote.Command(this, InvokeUserCode_CmdShootNpc__NPC__Vector3__Vector3, w => { GameRemote.Write(w, npc); GameRemote.Write(w, direction); GameRemote.Write(w, point); }); }
    public void CmdShootPlayer(PlayerController player, Vector3 direction, Vector3 point) { GameRemote.Command(this, InvokeUserCode_CmdShootPlayer__PlayerController__Vector3__Vector3, w => { GameRemote.Write(w, player); GameRemote.Write(w, direction); GameRemote.Write(w, point); }); }
    public void CmdShootItem(Item item, Vector3 direction, Vector3 point) { GameRemote.Command(this, InvokeUserCode_CmdShootItem__Item__Vector3__Vector3, w => { GameRemote.Write(w, item); GameRemote.Write(w, direction); GameRemote.Write(w, point); }); }
    public void CmdPlayShootEffects(Vector3 origin) { GameRemote.Command(this, InvokeUserCode_CmdPlayShootEffects__Vector3, w => GameRemote.Write(w, origin)); }
    public void CmdPlayHitEffects(bool flesh, Vector3 point) { GameRemote.Command(this, InvokeUserCode_CmdPlayHitEffects__Boolean__Vector3, w => { w.WriteBool(flesh); GameRemote.Write(w, point); }); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UserCode_CmdShootNpc__NPC__Vector3__Vector3(NPC npc, Vector3 direction, Vector3 point)
    {
        if (npc == null || npc.State == NPC.NPCState.Dead) return;
        npc.ServerShot(direction);
        AwardQuotaFraction();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UserCode_CmdShootPlayer__PlayerController__Vector3__Vector3(PlayerController player, Vector3 direction, Vector3 point)
    { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UserCode_CmdShootItem__Item__Vector3__Vector3(Item item, Vector3 direction, Vector3 point)
    {
        if (item != null) NetworkServer.Destroy(item.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UserCode_CmdPlayShootEffects__Vector3(Vector3 origin) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UserCode_CmdPlayHitEffects__Boolean__Vector3(bool flesh, Vector3 point) { PlayHitEffects(flesh, point); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayHitEffects(bool flesh, Vector3 point) { if (hitVFX != null) Destroy(Instantiate(hitVFX, point, Quaternion.identity), 2f); }

    // Pays the shooter's crew a fraction of the current quota.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AwardQuotaFraction()
    {
        MoneyManager money = Extensions.NetworkSingleton<MoneyManager>.Instance;
        GameManager game = Extensions.NetworkSingleton<GameManager>.Instance;
        if (money != null && game != null) money.TryChangeBalance(game.currentQuota * quotaFraction, null, ChangeType.CHEAT);
    }

    protected static void InvokeUserCode_CmdShootNpc__NPC__Vector3__Vector3(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((QuotaGun)obj).UserCode_CmdShootNpc__NPC__Vector3__Vector3(GameRemote.Read<NPC>(reader), GameRemote.ReadVector3(reader), GameRemote.ReadVector3(reader)); }
    protected static void InvokeUserCode_CmdShootPlayer__PlayerController__Vector3__Vector3(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((QuotaGun)obj).UserCode_CmdShootPlayer__PlayerController__Vector3__Vector3(GameRemote.Read<PlayerController>(reader), GameRemote.ReadVector3(reader), GameRemote.ReadVector3(reader)); }
    protected static void InvokeUserCode_CmdShootItem__Item__Vector3__Vector3(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((QuotaGun)obj).UserCode_CmdShootItem__Item__Vector3__Vector3(GameRemote.Read<Item>(reader), GameRemote.ReadVector3(reader), GameRemote.ReadVector3(reader)); }
    protected static void InvokeUserCode_CmdPlayShootEffects__Vector3(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((QuotaGun)obj).UserCode_CmdPlayShootEffects__Vector3(GameRemote.ReadVector3(reader)); }
    protected static void InvokeUserCode_CmdPlayHitEffects__Boolean__Vector3(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((QuotaGun)obj).UserCode_CmdPlayHitEffects__Boolean__Vector3(reader.ReadBool(), GameRemote.ReadVector3(reader)); }
}

public class MerchantBuyButton : InteractableBase
{
    public SpawnableSO spawnable;

    // Sells one item for its ticket price.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ServerOnInteract(PlayerInteract player)
    {
        MoneyManager money = Extensions.NetworkSingleton<MoneyManager>.Instance;
        ItemManager items = Extensions.NetworkSingleton<ItemManager>.Instance;
        if (spawnable == null || money == null || items == null || !money.TryChangeTicketBalance(-spawnable.price)) return;
        items.ServerAddItem(spawnable);
    }
}

public class BodyShreddingMachine : NetworkBehaviour
{
    private bool _isProcessing;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient() { }
}

public class SpawnBoxPlayerRagdollTrigger : MonoBehaviour
{
    public PlayerController assignedPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AssignPlayer(PlayerController player) { assignedPlayer = player; }
}

// The stand-in's commands and rpcs, as Mirror's weaver writes them: arguments are written as Mirror
// would and handed to the weaver-named invoker, here or in the process that runs the call.
internal static class GameRemote
{
    /// <summary>Command: on the host it runs at once with the host's connection as sender; a guest sends it to the host.</summary>
    internal static void Command(NetworkBehaviour target, System.Action<NetworkBehaviour, NetworkReader, NetworkConnectionToClient> invoker, System.Action<NetworkWriter> write)
    {
        var writer = new NetworkWriter();
        write(writer);
        if (!NetworkServer.active)
        {
            if (NetworkClient.isConnected) target.SendCommandInternal(invoker.Method.Name, writer);
            return;
        }
        // What the host's client sent before this command is handled first, as on Mirror's one ordered channel.
        NetworkServer.NetworkEarlyUpdate();
        // On the host the invoker runs at once whoever owns the object, where Mirror's
        // SendCommandInternal, with the default requiresAuthority, refuses a command from a client
        // that does not own it.
        invoker(target, new NetworkReader(writer.ToArray()), NetworkServer.localConnection);
    }

    /// <summary>ClientRpc: runs here (the host's own client) and in every ready guest.</summary>
    internal static void Rpc(NetworkBehaviour target, System.Action<NetworkBehaviour, NetworkReader, NetworkConnectionToClient> invoker, System.Action<NetworkWriter> write)
    {
        var writer = new NetworkWriter();
        write(writer);
        if (NetworkServer.active) target.SendRPCInternal(invoker.Method.Name, writer);
        // The invoker runs in this process even when no server is active, where Mirror's
        // SendRPCInternal logs an error and runs nothing.
        invoker(target, new NetworkReader(writer.ToArray()), null);
    }

    /// <summary>TargetRpc: runs only in the process of the target connection.</summary>
    internal static void TargetRpc(NetworkBehaviour target, NetworkConnection connection, System.Action<NetworkBehaviour, NetworkReader, NetworkConnectionToClient> invoker, System.Action<NetworkWriter> write)
    {
        var writer = new NetworkWriter();
        write(writer);
        // A null connection drops the call here, where Mirror's SendTargetRPCInternal falls back
        // to the object's connectionToClient.
        if (connection == null) return;
        if (NetworkServer.active && !(connection is LocalConnectionToClient)) target.SendTargetRPCInternal(connection, invoker.Method.Name, writer);
        else invoker(target, new NetworkReader(writer.ToArray()), null);
    }

    internal static void Write(NetworkWriter writer, Vector3 value) { writer.WriteFloat(value.x); writer.WriteFloat(value.y); writer.WriteFloat(value.z); }
    /// <summary>
    /// Only the netId goes on the wire here, with 0 for null; Mirror's own NetworkBehaviour writer
    /// also writes the component's index after the netId.
    /// </summary>
    internal static void Write(NetworkWriter writer, NetworkBehaviour value) { writer.WriteUInt(value == null ? 0 : value.netId); }
    internal static Vector3 ReadVector3(NetworkReader reader) { return new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat()); }

    internal static T Read<T>(NetworkReader reader) where T : Component
    {
        NetworkIdentity identity;
        uint id = reader.ReadUInt();
        // The component is found with GetComponent<T> on the spawned identity, where Mirror's
        // reader picks it by the index it wrote; an id of 0 or one missing from the spawned table
        // gives null.
        return id != 0 && (NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned).TryGetValue(id, out identity) && identity != null ? identity.GetComponent<T>() : null;
    }
}
