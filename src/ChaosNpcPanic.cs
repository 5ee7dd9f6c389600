/*
 * Runs the panic reaction of casino NPCs after an NPC death is confirmed. The server builds a
 * numbered panic event in ConfirmDeath, and clients adopt events through Receive. Both paths go
 * through Apply, which finds the victim's floor, records its position as the threat and creates
 * the bubble overlay. Each Tick adds eligible NPCs of that floor to the reactions table and
 * schedules their speech bubbles from NpcPanicPolicy; on the server it also steers NPCs away from
 * the threat after taking them out of NPCController. Saved agent settings are put back when an NPC
 * leaves the table, the floor changes or Reset runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ChaosNight.Core;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace ChaosNight
{
    internal sealed class ChaosNpcPanic : IDisposable
    {
        /// <summary>
        /// Reflection handles to the private static singleton fields; Controller and Draw treat a
        /// missing field or unset value as "no controller" or "no camera".
        /// </summary>
        private static readonly FieldInfo ControllerInstance = AccessTools.Field(typeof(NPCController), "_instance");
        private static readonly FieldInfo LocalInstance = AccessTools.Field(typeof(LocalManager), "_instance");
        /// <summary>
        /// Caller-supplied test for an NPC that is already dead; Eligible drops such NPCs and
        /// Restore leaves them untouched.
        /// </summary>
        private readonly Func<NPC, bool> dead;
        private readonly Action<string> log;
        /// <summary>
        /// The event being reacted to; null means no panic, and most methods return early then.
        /// </summary>
        private ChaosNight.Core.NpcPanicEvent current;
        /// <summary>
        /// Server-side counter, raised once per confirmed death and zeroed only by Reset(true), so
        /// a new day starts again at 1.
        /// </summary>
        private long sequence;
        /// <summary>
        /// Highest sequence a client has accepted; Receive drops any event at or below it.
        /// </summary>
        private long receivedSequence;
        private CasinoFloor floor;
        /// <summary>
        /// The victim's position when Apply last found the victim; it keeps its old value if the
        /// victim cannot be resolved.
        /// </summary>
        private Vector3 threat;
        private ChaosNpcPanicOverlay overlay;
        private bool disposed;
        /// <summary>
        /// NPCs currently under panic control, each with the state needed to undo that control.
        /// </summary>
        private readonly Dictionary<NPC, Reaction> reactions = new Dictionary<NPC, Reaction>();
        /// <summary>
        /// Scratch list reused by every Tick, because entries cannot be removed from the dictionary
        /// while it is being enumerated.
        /// </summary>
        private readonly List<NPC> remove = new List<NPC>();
        /// <summary>
        /// Reused by Destination for each path query.
        /// </summary>
        private readonly NavMeshPath path = new NavMeshPath();
        /// <summary>
        /// When ChangedAgent is true, Speed, Acceleration and StoppingDistance hold the agent's
        /// pre-panic values; OwnedAI marks an NPC that was unregistered from NPCController and must
        /// be registered again on release.
        /// </summary>
        private sealed class Reaction
        {
            public NavMeshAgent Agent;
            public float Speed;
            public float Acceleration;
            public float StoppingDistance;
            public bool OwnedAI;
            public bool ChangedAgent;
            public double NextMove;
            public double BubbleUntil;
            /// <summary>
            /// -1 means no bubble has started yet, which CanSpeak accepts; BubbleLine -1 means
            /// there is no text to draw.
            /// </summary>
            public double LastBubble = -1;
            public int BubbleLine = -1;
        }

        public ChaosNpcPanic(Func<NPC, bool> dead, Action<string> log)
        {
            this.dead = dead;
            this.log = log;
        }

        public bool Controls(NPC npc)
        {
            // True only while not disposed and while the NPC has an entry in reactions.
            return ChaosNight.Core.NpcPanicPolicy.RetainsControl(disposed, npc != null, npc != null && reactions.ContainsKey(npc));
        }

        public ChaosNight.Core.NpcPanicEvent Snapshot
        {
            get
            {
                // Hands out a copy, so callers cannot change the live event; null when no event is
                // active at the current network time.
                if (!ChaosNight.Core.NpcPanicPolicy.Active(current, NetworkTime.time)) return null;
                return new ChaosNight.Core.NpcPanicEvent { Sequence = current.Sequence, Victim = current.Victim, DeathKey = current.DeathKey, StartedAt = current.StartedAt, EndsAt = current.EndsAt };
            }
        }

        public void ConfirmDeath(NPC victim, string key, SyncList<NPC> npcs)
        {
            // Server only; the death key must pass ValidKey, for example "n1/f3/s0".
            if (disposed || !NetworkServer.active || victim == null || victim.netId == 0 || !ChaosNight.Core.NpcCombatPolicy.ValidKey(key)) return;
            double now = NetworkTime.time;
            // The panic lasts Duration from now: at time 100, EndsAt is 112.
            ChaosNight.Core.NpcPanicEvent next = new ChaosNight.Core.NpcPanicEvent { Sequence = ++sequence, Victim = victim.netId, DeathKey = key, StartedAt = now, EndsAt = now + ChaosNight.Core.NpcPanicPolicy.Duration };
            Apply(next, npcs);
        }

        public void Receive(ChaosNight.Core.NpcPanicEvent next, SyncList<NPC> npcs)
        {
            // Client only; ValidEvent accepts null, so a null event gets past this check and
            // clears the panic below.
            if (disposed || NetworkServer.active || !ChaosNight.Core.NpcPanicPolicy.ValidEvent(next))
                return;
            if (next == null) { Reset(false); return; }
            // Repeated or older events are ignored.
            if (next.Sequence <= receivedSequence) return;
            if (!ChaosNight.Core.NpcPanicPolicy.Active(next, NetworkTime.time))
            {
                // An event that has already run out still raises receivedSequence, so the same
                // sequence cannot be applied later, and it clears any running panic.
                receivedSequence = next.Sequence;
                Reset(false);
                return;
            }
            receivedSequence = next.Sequence;
            Apply(next, npcs);
        }

        private void Apply(ChaosNight.Core.NpcPanicEvent next, SyncList<NPC> npcs)
        {
            current = next;
            NetworkIdentity identity;
            // Looks up the victim's net id in the server or client spawn table; a despawned victim
            // gives null, which leaves floor null and threat unchanged.
            NPC victim = (NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned).TryGetValue(next.Victim, out identity) && identity != null ? identity.GetComponent<NPC>() : null;
            CasinoFloor newFloor = victim == null ? null : victim.GetComponentInParent<CasinoFloor>();
            // When the panic moves to another floor, NPCs of the old floor are restored before
            // their entries are dropped.
            if (floor != null && floor != newFloor) ReleaseAll();
            floor = newFloor;
            if (victim != null) threat = victim.transform.position;
            // The overlay is built once and reused for later events until Reset destroys it.
            if (overlay == null)
            {
                GameObject holder = new GameObject("Chaos NPC panic bubbles");
                overlay = holder.AddComponent<ChaosNpcPanicOverlay>();
                overlay.Draw = Draw;
            }
            Populate(npcs);
        }

        public void Tick(bool casinoActive, SyncList<NPC> npcs)
        {
            if (disposed) return;
            double now = NetworkTime.time;
            // A casino that is no longer active, or an expired event, ends the panic and restores
            // every NPC.
            if (!casinoActive || !ChaosNight.Core.NpcPanicPolicy.Active(current, now)) { Reset(false); return; }
            if (floor == null)
            {
                // The victim may not have been resolvable yet, so Apply is retried on each Tick
                // until a floor is found.
                Apply(current, npcs);
                if (floor == null) return;
            }
            // A deactivated floor ends the panic the same way.
            if (!floor.gameObject.activeInHierarchy) { Reset(false); return; }
            Populate(npcs);
            remove.Clear();
            // At most 40 movement orders per Tick; NPCs beyond the budget keep their NextMove and
            // are handled on a later Tick.
            int budget = 40;
            foreach (KeyValuePair<NPC, Reaction> pair in reactions)
            {
                NPC npc = pair.Key;
                Reaction reaction = pair.Value;
                if (!Eligible(npc)) { remove.Add(npc); continue; }
                // Bubble line and start time come only from the event, the NPC's net id and the
                // time, so server and clients pick the same bubbles without syncing them.
                int line = ChaosNight.Core.NpcPanicPolicy.BubbleLine(current, npc.netId, now);
                double bubbleStart = ChaosNight.Core.NpcPanicPolicy.BubbleStartedAt(current, npc.netId, now);
                // LastBubble records each bubble slot once, and BubbleUntil never runs past the
                // event: a bubble starting at 110.5 in an event ending at 112 lasts until 112, not
                // 112.85.
                if (line >= 0 && ChaosNight.Core.NpcPanicPolicy.CanSpeak(bubbleStart, reaction.LastBubble))
                {
                    reaction.LastBubble = bubbleStart;
                    reaction.BubbleUntil = Math.Min(current.EndsAt, bubbleStart + ChaosNight.Core.NpcPanicPolicy.BubbleDuration);
                    reaction.BubbleLine = line;
                }
                // Clients only show bubbles; moving NPCs happens on the server, and only once
                // NextMove has passed.
                if (!NetworkServer.active || now < reaction.NextMove || budget == 0) continue;
                budget--;
                // The wait is set before the destination search, so a failed search also waits; it
                // ranges from 1.7 to 2.3 s, e.g. netId 10 gives 10 % 7 = 3 and a wait of 2.0 s.
                reaction.NextMove = now + 1.7 + (npc.netId % 7U) * 0.1;
                NavMeshAgent agent = npc.Agent;
                if (agent == null || !agent.enabled || !agent.isOnNavMesh || !Destination(npc, agent, out Vector3 destination)) continue;
                // Agent values are captured only once, before the first change, so Restore gets
                // the pre-panic values back however many moves follow.
                if (!reaction.ChangedAgent)
                {
                    reaction.Agent = agent;
                    reaction.Speed = agent.speed;
                    reaction.Acceleration = agent.acceleration;
                    reaction.StoppingDistance = agent.stoppingDistance;
                    reaction.ChangedAgent = true;
                }
                // The NPC is taken away from NPCController so that controller no longer tracks it
                // while the flee destination is in use; its socket is freed first, and if no state
                // exists the step is tried again on a later move.
                if (!reaction.OwnedAI)
                {
                    NPCController ai = Controller();
                    NPCBehaviorState state = ai == null ? null : ai.GetNPCState(npc);
                    if (state != null)
                    {
                        ReleaseSocket(npc, state);
                        ai.UnregisterNPC(npc);
                        reaction.OwnedAI = true;
                    }
                }
                // Speed is raised to at least 4.2 and acceleration to at least 12 (never lowered),
                // and the small stopping distance makes the NPC run all the way to the point.
                agent.speed = Math.Max(reaction.Speed, 4.2f);
                agent.acceleration = Math.Max(reaction.Acceleration, 12f);
                agent.stoppingDistance = 0.15f;
                npc.SetDestination(destination);
            }
            // NPCs that stopped being eligible are restored and dropped after enumeration ends.
            foreach (NPC npc in remove)
            {
                Reaction reaction = reactions[npc];
                Restore(npc, reaction);
                reactions.Remove(npc);
            }
        }

        private void Populate(SyncList<NPC> npcs)
        {
            // Nothing is added when the list is missing or larger than MaximumNpcs, or when there
            // is no floor or event.
            if (npcs == null || npcs.Count > NpcCombatPolicy.MaximumNpcs || floor == null || current == null) return;
            foreach (NPC npc in npcs)
            {
                if (!Eligible(npc) || reactions.ContainsKey(npc)) continue;
                ChaosGunTargeting.TakePanicControl(npc);
                // First move comes 0.1 to 1.499 s after the event start, varying per NPC, so the
                // crowd does not all start on the same frame.
                Reaction reaction = new Reaction { NextMove = current.StartedAt + ChaosNight.Core.NpcPanicPolicy.FirstMoveDelay(current.Sequence, npc.netId) };
                reactions.Add(npc, reaction);
                // Clients boost the agent here, because Tick never moves NPCs on a client; the
                // saved values let Restore undo the boost.
                if (!NetworkServer.active && npc.Agent != null && npc.Agent.enabled && npc.Agent.isOnNavMesh)
                {
                    NavMeshAgent agent = npc.Agent;
                    reaction.Agent = agent;
                    reaction.Speed = agent.speed;
                    reaction.Acceleration = agent.acceleration;
                    reaction.StoppingDistance = agent.stoppingDistance;
                    reaction.ChangedAgent = true;
                    agent.speed = Math.Max(agent.speed, 4.2f);
                    agent.acceleration = Math.Max(agent.acceleration, 12f);
                    agent.stoppingDistance = 0.15f;
                }
            }
        }

        private bool Eligible(NPC npc)
        {
            // The exact-type check leaves out NPC subclasses; the victim is left out; the NPC must
            // sit under the same CasinoFloor as the panic.
            return npc != null && npc.GetType() == typeof(NPC) && npc.netId != 0 && npc.netId != (current == null ? 0 : current.Victim) && npc.gameObject.activeInHierarchy && npc.isActiveAndEnabled && npc.State != NPC.NPCState.Dead && !dead(npc) && npc.GetComponentInParent<CasinoFloor>() == floor;
        }

        /// <summary>
        /// Up to 8 random tries for a point 4 to 11 m away, within 85° either side of the direction
        /// away from the threat. Each point is snapped to the navmesh within 1.5 m and needs a
        /// complete path whose corners all stay within 1.25 m of the NPC's height. SafeDestination
        /// then requires a point at least 1 m farther from the threat than the NPC and 2 to 16 m
        /// away from it. False leaves the NPC where it is until the next try.
        /// </summary>
        private bool Destination(NPC npc, NavMeshAgent agent, out Vector3 destination)
        {
            destination = Vector3.zero;
            Vector3 source = npc.transform.position;
            Vector3 away = source - threat;
            away.y = 0f;
            // An NPC standing on the threat has no direction, so +X is used.
            if (away.sqrMagnitude < .01f) away = new Vector3(1, 0, 0);
            away.Normalize();
            for (int attempt = 0; attempt < 8; attempt++)
            {
                Vector3 direction = Quaternion.Euler(0f, UnityEngine.Random.Range(-85f, 85f), 0f) * away;
                if (!NavMesh.SamplePosition(source + direction * UnityEngine.Random.Range(4f, 11f), out NavMeshHit hit, 1.5f, agent.areaMask)) continue;
                if (!agent.CalculatePath(hit.position, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                bool sameHeight = true;
                foreach (Vector3 corner in path.corners)
                    if (Math.Abs(corner.y - source.y) > 1.25f) { sameHeight = false; break; }
                if (!ChaosNight.Core.NpcPanicPolicy.SafeDestination(source.y, hit.position.y, PlanarDistance(source, threat), PlanarDistance(hit.position, threat), PlanarDistance(source, hit.position), true, sameHeight)) continue;
                destination = hit.position;
                return true;
            }
            return false;
        }

        private static float PlanarDistance(Vector3 a, Vector3 b)
        {
            // Vector3 is a struct passed by value, so clearing y changes only the local copies.
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }

        private static NPCController Controller()
        {
            return ControllerInstance == null ? null : ControllerInstance.GetValue(null) as NPCController;
        }

        /// <summary>
        /// The socket's exit action runs only if the NPC had entered the socket; if it throws, only
        /// the exception type is logged and the socket is still released and cleared.
        /// </summary>
        private void ReleaseSocket(NPC npc, NPCBehaviorState state)
        {
            if (state == null || state.currentSocket == null) return;
            try
            {
                if (state.hasEnteredSocket && state.currentSocket.Action != null) state.currentSocket.Action.OnExit(npc, state.currentSocket);
            }
            catch (Exception exception)
            {
                if (log != null) log("NPC panic socket release: " + exception.GetType().Name);
            }
            state.currentSocket.Release();
            state.currentSocket = null;
            state.hasEnteredSocket = false;
        }

        private void Restore(NPC npc, Reaction reaction)
        {
            // Dead NPCs are skipped entirely, including re-registration.
            if (npc == null || dead(npc)) return;
            NavMeshAgent agent = reaction.Agent;
            if (reaction.ChangedAgent && agent != null)
            {
                agent.speed = reaction.Speed;
                agent.acceleration = reaction.Acceleration;
                agent.stoppingDistance = reaction.StoppingDistance;
                // Clearing the path stops the NPC from finishing its flee run after release.
                if (agent.enabled && agent.isOnNavMesh) { agent.ResetPath(); agent.isStopped = false; }
            }
            // Only the server re-registers, and only NPCs this class unregistered.
            if (NetworkServer.active && reaction.OwnedAI && npc.isServer)
            {
                NPCController ai = Controller();
                if (ai != null) ai.RegisterNPC(npc);
            }
        }

        private void ReleaseAll()
        {
            foreach (KeyValuePair<NPC, Reaction> pair in reactions) Restore(pair.Key, pair.Value);
            reactions.Clear();
        }

        public void Reset(bool newDay)
        {
            ReleaseAll();
            current = null;
            floor = null;
            // A new day resets both counters, so sequence numbering starts again from 1.
            if (newDay) sequence = receivedSequence = 0;
            // The overlay object is destroyed; the next Apply builds a new one.
            if (overlay != null) UnityEngine.Object.Destroy(overlay.gameObject);
            overlay = null;
        }

        public void Dispose()
        {
            // A second call does nothing; afterwards every public entry point returns early.
            if (disposed) return;
            Reset(true);
            disposed = true;
        }

        private void Draw()
        {
            if (disposed || current == null || !ChaosNight.Core.NpcPanicPolicy.Active(current, NetworkTime.time)) return;
            // The camera comes from the LocalManager singleton; without it nothing is drawn.
            LocalManager local = LocalInstance == null ? null : LocalInstance.GetValue(null) as LocalManager;
            Camera camera = local == null ? null : local.mainCamera;
            if (camera == null || overlay == null) return;
            int visible = 0;
            foreach (KeyValuePair<NPC, Reaction> pair in reactions)
            {
                NPC npc = pair.Key;
                Reaction reaction = pair.Value;
                // Only NPCs that are still eligible and inside a live bubble window are drawn.
                if (!Eligible(npc) || reaction.BubbleLine < 0 || NetworkTime.time >= reaction.BubbleUntil)
                    continue;
                // The anchor point is 2.1 units above the NPC's position.
                Vector3 point = camera.WorldToScreenPoint(npc.transform.position + Vector3.up * 2.1f);
                // Points behind the camera, more than 40 units deep or off screen are skipped.
                if (point.z <= 0f || point.z > 40f || point.x < 0f || point.x > Screen.width || point.y < 0f || point.y > Screen.height) continue;
                // Screen y grows upward while GUI y grows downward, so y is flipped; the 290×38
                // box is centred horizontally and sits 42 px above the anchor.
                Rect rect = new Rect(point.x - 145f, Screen.height - point.y - 42f, 290f, 38f);
                overlay.Bubble(rect, ChaosNight.Core.NpcPanicPolicy.Lines[reaction.BubbleLine]);
                // Drawing stops after MaximumVisibleBubbles boxes.
                if (++visible >= ChaosNight.Core.NpcPanicPolicy.MaximumVisibleBubbles) break;
            }
        }
    }

    internal sealed class ChaosNpcPanicOverlay : MonoBehaviour
    {
        public Action Draw;
        private GUIStyle bubble;
        private Texture2D background;

        /// <summary>
        /// Each OnGUI pass calls back into ChaosNpcPanic.Draw, which then calls Bubble for each
        /// visible NPC.
        /// </summary>
        private void OnGUI()
        {
            if (Draw != null) Draw();
        }

        public void Bubble(Rect rect, string text)
        {
            // The style and its 1×1 background texture are built on first use, inside OnGUI where
            // GUI.skin can be read.
            if (bubble == null)
            {
                background = new Texture2D(1, 1);
                background.SetPixel(0, 0, new Color(.08f, .07f, .035f, .9f));
                background.Apply();
                bubble = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 14,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true,
                    padding = new RectOffset(8, 8, 4, 4)
                };
                bubble.normal.background = background;
                bubble.normal.textColor = new Color(1f, .92f, .67f);
            }
            GUI.Box(rect, text, bubble);
        }

        /// <summary>
        /// Clearing the callback means this component no longer calls Draw; the texture is
        /// destroyed here because it is created outside any asset.
        /// </summary>
        private void OnDestroy()
        {
            Draw = null;
            if (background != null) UnityEngine.Object.Destroy(background);
        }
    }
}
