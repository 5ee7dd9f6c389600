// Stand-in for the host game's casino guests: NPCs, their controller, spawner, holders and seats.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.AI;

public class NPC : NetworkBehaviour
{
    public enum NPCState { Idle, Walking, Playing, Dead }

    public MMF_Player npcSfx;
    public float ragdollSeconds = 4f;
    [SyncVar] private NPCState _state;
    private Coroutine _ragdollRoutine;

    public NPCState State { get { return _state; } [MethodImpl(MethodImplOptions.NoInlining)] set { _state = value; } }
    public NavMeshAgent Agent { get { return GetComponent<NavMeshAgent>(); } }

    public void SetDestination(Vector3 destination)
    {
        NavMeshAgent agent = Agent;
        if (agent != null && agent.enabled && agent.isOnNavMesh) { agent.SetDestination(destination); State = NPCState.Walking; }
    }

    // A shot knocks the guest down; it gets up again after ragdollSeconds.
    public void ServerShot(Vector3 direction)
    {
        if (State == NPCState.Dead) return;
        State = NPCState.Dead;
        _ragdollRoutine = StartCoroutine(RagdollRecovery());
    }

    private IEnumerator RagdollRecovery()
    {
        yield return new WaitForSeconds(ragdollSeconds);
        _ragdollRoutine = null;
        State = NPCState.Idle;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        NPCController controller = NPCController._instance;
        if (controller != null) controller.UnregisterNPC(this);
    }
}

public abstract class NPCSocketAction : ScriptableObject
{
    public virtual void OnExit(NPC npc, NPCSocket socket) { }
}

public class NPCSocket : MonoBehaviour
{
    public NPCSocketAction Action;
    public NPC occupant;

    public void Release() { occupant = null; }
}

public class NPCBehaviorState
{
    public NPCSocket currentSocket;
    public bool hasEnteredSocket;
}

public class NPCController : MonoBehaviour
{
    internal static NPCController _instance;
    private readonly Dictionary<NPC, NPCBehaviorState> _states = new Dictionary<NPC, NPCBehaviorState>();

    private void Awake() { _instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterNPC(NPC npc) { if (npc != null && !_states.ContainsKey(npc)) _states.Add(npc, new NPCBehaviorState()); }

    public void UnregisterNPC(NPC npc)
    {
        NPCBehaviorState state;
        if (npc == null || !_states.TryGetValue(npc, out state)) return;
        if (state.currentSocket != null) state.currentSocket.Release();
        _states.Remove(npc);
    }

    public NPCBehaviorState GetNPCState(NPC npc) { NPCBehaviorState state; return npc != null && _states.TryGetValue(npc, out state) ? state : null; }
}

public class NPCSpawner : NetworkBehaviour
{
    internal static NPCSpawner _instance;
    public NPC npcPrefab;
    private readonly SyncList<NPC> NPCs = new SyncList<NPC>();

    private void Awake() { _instance = this; }

    // Places a guest at each local position in the holder and registers it with the controller.
    public void ServerSpawnNPCs(NPCHolder holder, IEnumerable<Vector3> positions)
    {
        foreach (Vector3 position in positions)
        {
            NPC npc = Instantiate(npcPrefab, holder.transform.TransformPoint(position), holder.transform.rotation, holder.transform);
            npc.gameObject.SetActive(true);
            NetworkServer.Spawn(npc.gameObject);
            NPCs.Add(npc);
            if (NPCController._instance != null) NPCController._instance.RegisterNPC(npc);
        }
    }
}

public class NPCHolder : MonoBehaviour { }
public class NPCEyes : MonoBehaviour { }
public class PlayVfxOnEnable : MonoBehaviour { }
