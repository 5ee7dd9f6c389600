/*
 * Runs a mod's multiplayer channel on top of Mirror: host and guests agree on protocol, catalog
 * and version through a hello/ack handshake. After that the host pushes bounded text snapshots and
 * completion notices and accepts rate-limited guest actions, votes, gun, bail and statistics
 * messages. Each side tags traffic with a random 32-hex session nonce, and receivers drop messages
 * whose nonce, connection object or sequence does not match the current session. Initialize
 * installs custom serializers and registers handlers, Tick must then run regularly to recheck
 * handlers, refresh peers, resend snapshots and flush the throttled log, and Dispose undoes only
 * what this instance still owns. ReadyForChaos gates the action, vote, gun, bail and statistics
 * paths, and static self-tests check the wire formats, bounds and callback order without a live
 * network.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Reflection;
using Mirror;

namespace ChaosNight
{
    /// <summary>
    /// One instance holds both host-side state (peer table, host nonce, cached snapshot) and
    /// guest-side state (client nonce, accepted host nonce, snapshot flags); which half is used is
    /// decided on each call by NetworkServer.active.
    /// </summary>
    internal sealed class ChaosNetwork : IDisposable
    {
        /// <summary>
        /// The handshake compares Protocol, Catalog and Version for exact equality on both the host
        /// and the guest, so any difference in one of the three marks the peer incompatible.
        /// </summary>
        public const int Protocol = 7;
        public const string Catalog = "chaosnight-0.1.0-r1";
        public const string Version = "0.6.4";
        /// <summary>
        /// Limit in UTF-8 bytes, not characters, on the snapshot payload; it is checked when the
        /// host builds a snapshot, when it is written and read on the wire, and again when the
        /// guest receives it.
        /// </summary>
        public const int MaxSnapshotBytes = 16 * 1024;
        /// <summary>
        /// Per-field UTF-8 byte limits for completion task, actor and amount text; the amount limit
        /// is also reused as the bound for catalog, player and game names and money texts elsewhere
        /// in this class.
        /// </summary>
        public const int MaxCompletionTaskBytes = 128;
        public const int MaxCompletionActorBytes = 96;
        public const int MaxCompletionAmountBytes = 64;
        /// <summary>
        /// Budget for the whole encoded completion notice, measured from writer or reader position,
        /// including the four-byte length prefixes, the 64-bit sequence and the flag byte.
        /// </summary>
        public const int MaxCompletionBytes = 512;
        /// <summary>
        /// Caps the peer table and the statistics rate table; once more ready remote guests than
        /// this exist, the host reports the limit and ReadyForChaos stays false.
        /// </summary>
        const int MaxPeers = 128;
        /// <summary>
        /// Inclusive upper bound on the index carried by actions 1 to 3; votes use the index field
        /// only for 0 or 1.
        /// </summary>
        const int MaxActionIndex = 63;

        /// <summary>
        /// Handler wrappers are created in the Initialize* methods but only registered with Mirror
        /// when EnsureHandlers calls Ensure on them.
        /// </summary>
        OwnedHandler<GunRequest> _gunRequestHandler;
        OwnedHandler<GunState> _gunStateHandler;
        Action<NetworkConnectionToClient, GunRequest> _gunRequested;
        Action<GunState> _gunStateReceived;
        Action<int, int, NetworkConnectionToClient> _hostAction;
        Action<int, string, bool, NetworkConnectionToClient> _hostVote;
        Action<CompletionNotice> _completionReceived;
        OwnedHandler<BailContinue> _bailContinueHandler;
        Action<NetworkConnectionToClient, BailContinue> _bailContinueRequested;
        OwnedHandler<StatsQueryMessage> _statsQueryHandler;
        OwnedHandler<StatsReplyMessage> _statsReplyHandler;
        OwnedHandler<StatsPaidMessage> _statsPaidHandler;
        Action<StatsQuery, NetworkConnectionToClient> _statsQueryReceived;
        Action<StatsView> _statsViewReceived;
        Action<StatsSettlement> _statsPaidReceived;
        /// <summary>
        /// Keyed by Mirror connection id; each entry also remembers its connection object so a
        /// reused id with a new connection starts a fresh rate window.
        /// </summary>
        readonly Dictionary<int, StatsQueryRate> _statsQueryRates = new Dictionary<int, StatsQueryRate>();

        /// <summary>
        /// The add and remove accessors use a compare-and-swap loop: they read the current
        /// delegate, build the combined or reduced one, and retry if another thread replaced the
        /// field in between, so concurrent subscriptions are not lost.
        /// </summary>
        public event Action<NetworkConnectionToClient, GunRequest> GunRequested { add { Action<NetworkConnectionToClient, GunRequest> c, n; do { c = _gunRequested; n = (Action<NetworkConnectionToClient, GunRequest>)Delegate.Combine(c, value); } while (System.Threading.Interlocked.CompareExchange(ref _gunRequested, n, c) != c); } remove { Action<NetworkConnectionToClient, GunRequest> c, n; do { c = _gunRequested; n = (Action<NetworkConnectionToClient, GunRequest>)Delegate.Remove(c, value); } while (System.Threading.Interlocked.CompareExchange(ref _gunRequested, n, c) != c); } }
        public event Action<GunState> GunStateReceived { add { Action<GunState> c, n; do { c = _gunStateReceived; n = (Action<GunState>)Delegate.Combine(c, value); } while (System.Threading.Interlocked.CompareExchange(ref _gunStateReceived, n, c) != c); } remove { Action<GunState> c, n; do { c = _gunStateReceived; n = (Action<GunState>)Delegate.Remove(c, value); } while (System.Threading.Interlocked.CompareExchange(ref _gunStateReceived, n, c) != c); } }
        /// <summary>
        /// Installs the gun serializers immediately into Mirror's static Writer/Reader slots; the
        /// request handler is server-side only and the state handler client-side only.
        /// </summary>
        void InitializeGunChannel()
        {
            _serializers.Add(new OwnedSerializer<GunRequest>(WriteGunRequest, ReadGunRequest));
            _serializers.Add(new OwnedSerializer<GunState>(WriteGunState, ReadGunState));
            _gunRequestHandler = new OwnedHandler<GunRequest>(OnGunRequest, null);
            _gunStateHandler = new OwnedHandler<GunState>(null, OnGunState);
        }
        /// <summary>
        /// Runs on every Dispose call, before the disposed guard, and clears both gun event lists
        /// so no subscriber outlives the channel.
        /// </summary>
        void DisposeGunChannel()
        {
            if (_gunRequestHandler != null) _gunRequestHandler.Dispose();
            if (_gunStateHandler != null) _gunStateHandler.Dispose();
            _gunRequested = null; _gunStateReceived = null;
        }
        /// <summary>
        /// Admits the host's own local connection or an accepted remote peer, and only while the
        /// whole room is ready and the connection is still the live object registered under its id.
        /// </summary>
        internal bool GunPeerAllowed(NetworkConnectionToClient connection)
        {
            return !_disposed && NetworkServer.active && ReadyForChaos && connection != null && connection.isAuthenticated && connection.isReady && IsLiveConnection(connection) && (IsLocal(connection) || AcceptedStatsPeer(connection));
        }
        /// <summary>
        /// Action values above 2, a zero gun id or a non-positive sequence are refused before
        /// sending, matching the checks the serializer and the host handler apply.
        /// </summary>
        internal bool RequestGun(uint gun, int sequence, byte action)
        {
            if (!ReadyForChaos || gun == 0 || sequence <= 0 || action > 2) return false;
            // On the host the request goes through its own local client with the host nonce; on a
            // guest it carries the nonce from the last accepted ack, so the host drops it after a
            // session change.
            var r = new GunRequest { HostNonce = NetworkServer.active ? _hostNonce : _acceptedHostNonce, Gun = gun, Sequence = sequence, Action = action };
            try { NetworkClient.Send(r); return true; }
            catch (Exception e) { Log("gun-send", "Gun request held: " + e.GetType().Name); return false; }
        }
        /// <summary>
        /// Host side: requests tagged with an older session nonce or failing the field bounds are
        /// dropped silently before any subscriber sees them.
        /// </summary>
        void OnGunRequest(NetworkConnectionToClient connection, GunRequest request)
        {
            if (!GunPeerAllowed(connection) || request.HostNonce != _hostNonce || !ValidGunRequest(request)) return;
            var h = _gunRequested; if (h != null) h(connection, request);
        }
        /// <summary>
        /// Host reply path; the host nonce is stamped here, overwriting whatever the caller set,
        /// before validation, so callers cannot address a state to another session.
        /// </summary>
        internal void ReplyGun(NetworkConnectionToClient connection, GunState state)
        {
            if (!GunPeerAllowed(connection)) return;
            state.HostNonce = _hostNonce; if (!ValidGunState(state)) return;
            // The local connection is served by invoking the event directly because OnGunState
            // refuses everything while the server is active through AcceptedStatsHost.
            if (IsLocal(connection))
            {
                var h = _gunStateReceived; if (h != null) h(state);
            }
            else
            {
                try { connection.Send(state); }
                catch (Exception e) { Log("gun-reply", "Gun state delivery delayed: " + e.GetType().Name); }
            }
        }
        /// <summary>
        /// Guest side: the state must carry the currently accepted host nonce and pass the same
        /// bounds the host used when sending.
        /// </summary>
        void OnGunState(GunState state)
        {
            if (!AcceptedStatsHost(state.HostNonce) || !ValidGunState(state)) return;
            var h = _gunStateReceived; if (h != null) h(state);
        }
        /// <summary>
        /// Bounds shared by sender, host handler and both serializer directions: valid nonce,
        /// nonzero gun, positive sequence and action 0 to 2.
        /// </summary>
        static bool ValidGunRequest(GunRequest value) { return ValidNonce(value.HostNonce) && value.Gun != 0 && value.Sequence > 0 && value.Action <= 2; }
        /// <summary>
        /// Ammo is capped at 10, AcceptedShot is either 0 or equal to Sequence, and Reload must be
        /// a finite value from 0 to 1.5; NaN and infinities fail the explicit checks before the
        /// range test.
        /// </summary>
        static bool ValidGunState(GunState value) { return ValidNonce(value.HostNonce) && value.Gun != 0 && value.Owner != 0 && value.Sequence > 0 && value.Ammo <= 10 && (value.AcceptedShot == 0 || value.AcceptedShot == value.Sequence) && !float.IsNaN(value.Reload) && !float.IsInfinity(value.Reload) && value.Reload >= 0f && value.Reload <= 1.5f; }
        /// <summary>
        /// Wire order is nonce text, gun, sequence, action byte; an invalid value throws instead of
        /// being written.
        /// </summary>
        static void WriteGunRequest(NetworkWriter writer, GunRequest value) { if (!ValidGunRequest(value)) throw new InvalidDataException("Invalid gun request."); WriteText(writer, value.HostNonce, 32); writer.WriteUInt(value.Gun); writer.WriteInt(value.Sequence); writer.WriteByte(value.Action); }
        /// <summary>
        /// Reading validates the decoded struct and throws InvalidDataException, so malformed
        /// requests never reach OnGunRequest.
        /// </summary>
        static GunRequest ReadGunRequest(NetworkReader reader) { var v = new GunRequest { HostNonce = ReadText(reader, 32), Gun = reader.ReadUInt(), Sequence = reader.ReadInt(), Action = reader.ReadByte() }; if (!ValidGunRequest(v)) throw new InvalidDataException("Invalid gun request."); return v; }
        static void WriteGunState(NetworkWriter writer, GunState value) { if (!ValidGunState(value)) throw new InvalidDataException("Invalid gun state."); WriteText(writer, value.HostNonce, 32); writer.WriteUInt(value.Gun); writer.WriteUInt(value.Owner); writer.WriteInt(value.Sequence); writer.WriteInt(value.AcceptedShot); writer.WriteByte(value.Ammo); writer.WriteFloat(value.Reload); }
        static GunState ReadGunState(NetworkReader reader) { var v = new GunState { HostNonce = ReadText(reader, 32), Gun = reader.ReadUInt(), Owner = reader.ReadUInt(), Sequence = reader.ReadInt(), AcceptedShot = reader.ReadInt(), Ammo = reader.ReadByte(), Reload = reader.ReadFloat() }; if (!ValidGunState(v)) throw new InvalidDataException("Invalid gun state."); return v; }
        /// <summary>
        /// Raised by OnAction for actions 1 to 3 with the action, index and sending connection;
        /// uses the same lock-free subscription loop as the other events.
        /// </summary>
        public event Action<int, int, NetworkConnectionToClient> HostAction
        {
            add
            {
                Action<int, int, NetworkConnectionToClient> current, next;
                do
                {
                    current = _hostAction;
                    next = (Action<int, int, NetworkConnectionToClient>)Delegate.Combine(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref _hostAction, next, current) != current);
            }
            remove
            {
                Action<int, int, NetworkConnectionToClient> current, next;
                do
                {
                    current = _hostAction;
                    next = (Action<int, int, NetworkConnectionToClient>)Delegate.Remove(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref _hostAction, next, current) != current);
            }
        }
        /// <summary>
        /// Raised by OnAction for action 6 with vote id, epoch nonce, yes flag (index 1) and
        /// sender.
        /// </summary>
        public event Action<int, string, bool, NetworkConnectionToClient> HostVote
        {
            add
            {
                Action<int, string, bool, NetworkConnectionToClient> current, next;
                do
                {
                    current = _hostVote;
                    next = (Action<int, string, bool, NetworkConnectionToClient>)Delegate.Combine(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref _hostVote, next, current) != current);
            }
            remove
            {
                Action<int, string, bool, NetworkConnectionToClient> current, next;
                do
                {
                    current = _hostVote;
                    next = (Action<int, string, bool, NetworkConnectionToClient>)Delegate.Remove(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref _hostVote, next, current) != current);
            }
        }
        /// <summary>
        /// Fired on the host by BroadcastCompletion and on guests by accepted completion messages;
        /// DeliverCompletion hands every subscriber its own copy.
        /// </summary>
        public event Action<CompletionNotice> CompletionReceived
        {
            add
            {
                Action<CompletionNotice> current, next;
                do
                {
                    current = _completionReceived;
                    next = (Action<CompletionNotice>)Delegate.Combine(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref _completionReceived, next, current) != current);
            }
            remove
            {
                Action<CompletionNotice> current, next;
                do
                {
                    current = _completionReceived;
                    next = (Action<CompletionNotice>)Delegate.Remove(current, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref _completionReceived, next, current) != current);
            }
        }

        /// <summary>
        /// All timing in this class uses this stopwatch's elapsed seconds since Initialize, so
        /// schedules start from zero and are independent of wall-clock changes.
        /// </summary>
        readonly Stopwatch _clock = new Stopwatch();
        /// <summary>
        /// Keyed by connection id; each Peer holds the connection object it was created for, and
        /// code compares that object by reference to detect reused ids.
        /// </summary>
        readonly Dictionary<int, Peer> _peers = new Dictionary<int, Peer>();
        /// <summary>
        /// Scratch collections reused by RefreshHostPeers to avoid allocating on each tick.
        /// </summary>
        readonly HashSet<int> _seenIds = new HashSet<int>();
        readonly List<int> _removeIds = new List<int>();
        /// <summary>
        /// Installed serializers, disposed in reverse order on Dispose so each restores what was
        /// current when it was installed.
        /// </summary>
        readonly List<IDisposable> _serializers = new List<IDisposable>();
        /// <summary>
        /// Last message per log key; repeating the same message for a key is suppressed until the
        /// key logs something else.
        /// </summary>
        readonly Dictionary<string, string> _lastLogs = new Dictionary<string, string>();
        readonly Action<string> _receiveSnapshot;
        readonly Func<string> _makeSnapshot;
        readonly Action<string> _log;
        /// <summary>
        /// Only the most recent unsuppressed message is kept; FlushLog emits it at most once per
        /// second.
        /// </summary>
        string _pendingLog;
        double _nextLog;

        OwnedHandler<HelloMessage> _helloHandler;
        OwnedHandler<ActionMessage> _actionHandler;
        OwnedHandler<AckMessage> _ackHandler;
        OwnedHandler<SnapshotMessage> _snapshotHandler;
        OwnedHandler<CompletionMessage> _completionHandler;

        bool _initialized;
        bool _disposed;
        bool _serverHandlersOkay;
        bool _clientHandlersOkay;
        bool _wasServerActive;
        double _nextTick;
        NetworkConnectionToClient _hostLocalConnection;
        /// <summary>
        /// Empty while not hosting; EnsureHostSession sets it to a new 32-hex GUID, and every
        /// host-bound message must echo it.
        /// </summary>
        string _hostNonce = "";
        string _hostFault;
        /// <summary>
        /// Set when the set of ready, accepted or rejected peers changes or a send fails; the next
        /// Tick then rebuilds and sends a full snapshot instead of only resending cached ones.
        /// </summary>
        bool _needsBroadcast;
        bool _hasCachedSnapshot;
        /// <summary>
        /// The last snapshot sent, reused by ResendRequestedSnapshots for peers that were accepted
        /// after the broadcast.
        /// </summary>
        SnapshotMessage _cachedSnapshot;
        /// <summary>
        /// Recomputed by RefreshHostPeers; Status compares accepted against ready to show progress
        /// such as 2/3 guests ready.
        /// </summary>
        int _remoteReadyCount;
        int _compatibleCount;
        int _incompatibleCount;
        bool _peerLimitExceeded;

        NetworkConnectionToServer _clientConnection;
        /// <summary>
        /// Fresh per server connection; the host echoes it in the ack so a guest can ignore acks
        /// meant for an earlier connection.
        /// </summary>
        string _clientNonce = "";
        /// <summary>
        /// Host nonce from the last accepted ack; guest messages to the host carry it, and host
        /// messages to the guest must match it.
        /// </summary>
        string _acceptedHostNonce = "";
        bool _clientAccepted;
        bool _clientHasSnapshot;
        bool _serverRoomReady;
        string _clientRejection;
        string _clientFault;
        double _nextHello;
        /// <summary>
        /// Shared cooldown for actions and votes; a send pushes it 0.5 seconds ahead, matching the
        /// host's refill of two tokens per second.
        /// </summary>
        double _nextGuestAction;
        int _clientActionSequence;
        /// <summary>
        /// Host counter of published notices and guest high-water mark of delivered ones; a guest
        /// delivers only notices with a strictly higher sequence.
        /// </summary>
        long _hostNoticeSequence;
        long _clientNoticeSequence;
        /// <summary>
        /// Set while BroadcastCompletion delivers, so a subscriber that publishes again from inside
        /// its callback is refused.
        /// </summary>
        bool _publishingCompletion;
        /// <summary>
        /// The snapshot receiver and builder are required; the logger may be null, in which case
        /// Log and FlushLog do nothing.
        /// </summary>
        public ChaosNetwork(Action<string> receiveSnapshot, Func<string> makeSnapshot, Action<string> log)
        {
            if (receiveSnapshot == null) throw new ArgumentNullException("receiveSnapshot");
            if (makeSnapshot == null) throw new ArgumentNullException("makeSnapshot");
            _receiveSnapshot = receiveSnapshot;
            _makeSnapshot = makeSnapshot;
            _log = log;
        }

        /// <summary>
        /// Host: true only when every authenticated, ready remote connection has an accepted Peer
        /// bound to that same connection object, there are at most MaxPeers of them, and the host
        /// session and handlers are intact. Guest: true only on the current authenticated
        /// connection with client handlers owned and an accepted, unfaulted snapshot that reports
        /// the room ready.
        /// </summary>
        public bool ReadyForChaos
        {
            get
            {
                if (!_initialized || _disposed) return false;
                if (NetworkServer.active)
                {
                    if (!_wasServerActive || !_serverHandlersOkay || _hostFault != null ||
                        !ReferenceEquals(_hostLocalConnection, NetworkServer.localConnection)) return false;
                    int remote = 0;
                    foreach (var kv in NetworkServer.connections)
                    {
                        var c = kv.Value;
                        if (c == null || IsLocal(c) || !c.isAuthenticated || !c.isReady) continue;
                        // One ready remote above MaxPeers is enough to fail the whole room.
                        if (++remote > MaxPeers) return false;
                        Peer p;
                        // A ready guest without a Peer, not yet accepted, or whose Peer was built
                        // for an older connection under the same id keeps the room not ready.
                        if (!_peers.TryGetValue(kv.Key, out p) || !p.Accepted || !ReferenceEquals(p.Connection, c)) return false;
                    }
                    return true;
                }
                // Guest branch; HasReadyGuestSnapshot also requires the host's RoomReady flag, so
                // a guest stays not ready while any other guest is incompatible.
                return NetworkClient.isConnected && NetworkClient.ready &&
                    ReferenceEquals(_clientConnection, NetworkClient.connection) &&
                    _clientConnection != null && _clientConnection.isAuthenticated &&
                    _clientHandlersOkay && HasReadyGuestSnapshot;
            }
        }

        /// <summary>
        /// True only on a healthy host while at least one ready remote guest has not finished the
        /// handshake and no ready guest has been rejected; a rejected guest makes waiting
        /// pointless, so it returns false immediately.
        /// </summary>
        public bool WaitingForPeerHandshake
        {
            get
            {
                if (!_initialized || _disposed || !NetworkServer.active || !_wasServerActive || !_serverHandlersOkay || _hostFault != null || !ReferenceEquals(_hostLocalConnection, NetworkServer.localConnection)) return false;
                int remote = 0;
                bool pending = false;
                foreach (var kv in NetworkServer.connections)
                {
                    var c = kv.Value;
                    if (c == null || IsLocal(c) || !c.isAuthenticated || !c.isReady) continue;
                    if (++remote > MaxPeers) return false;
                    Peer p;
                    if (!_peers.TryGetValue(kv.Key, out p) || !ReferenceEquals(p.Connection, c)) pending = true;
                    else if (!p.Accepted)
                    {
                        // Any rejected ready guest ends the wait at once rather than being counted
                        // as pending.
                        if (p.Rejected) return false;
                        pending = true;
                    }
                }
                // The rejected argument is always false here because a rejection already returned
                // above.
                return CanWaitForPeerHandshake(true, remote, pending, false);
            }
        }

        /// <summary>
        /// Example: healthy host, 3 ready remotes, one pending, none rejected gives true; 0 remotes
        /// or 129 remotes give false.
        /// </summary>
        internal static bool CanWaitForPeerHandshake(bool healthyHost, int remoteCount, bool pending, bool rejected)
        {
            return healthyHost && remoteCount > 0 && remoteCount <= MaxPeers && pending && !rejected;
        }

        /// <summary>
        /// Guest readiness requires acceptance, a received snapshot, the host's RoomReady flag and
        /// no current snapshot fault.
        /// </summary>
        bool HasReadyGuestSnapshot { get { return _clientAccepted && _clientHasSnapshot && _serverRoomReady && _clientFault == null; } }
        /// <summary>
        /// Checks run from the most fundamental failure to the least, so the first blocking cause
        /// is the one shown.
        /// </summary>
        public string Status
        {
            get
            {
                if (_disposed) return "Chaos Night networking stopped";
                if (!_initialized) return "Chaos Night networking initializing";
                if (NetworkServer.active)
                {
                    if (!_wasServerActive) return "Checking the Chaos Night lobby";
                    if (!_serverHandlersOkay) return "Chaos Night network handler conflict";
                    if (_hostFault != null) return _hostFault;
                    if (_peerLimitExceeded) return "Too many clients for Chaos Night networking";
                    if (_incompatibleCount > 0) return "Chaos Night disabled: incompatible mod versions or content";
                    // Example: 3 ready guests with 2 accepted and none rejected reports 2/3 guests
                    // ready.
                    if (_compatibleCount != _remoteReadyCount) return "Waiting for compatible Chaos Night on every player (" + _compatibleCount + "/" + _remoteReadyCount + " guests ready)";
                    return ReadyForChaos ? "Chaos Night ready (" + _compatibleCount + " compatible guests)" : "Waiting for compatible Chaos Night on every player";
                }
                if (!NetworkClient.isConnected) return "Waiting for a lobby";
                if (!_clientHandlersOkay) return "Chaos Night network handler conflict";
                if (_clientRejection != null) return "Chaos Night disabled: " + _clientRejection;
                if (_clientFault != null) return _clientFault;
                if (!_clientAccepted) return "Checking host Chaos Night compatibility";
                if (!_clientHasSnapshot) return "Waiting for host Chaos Night state";
                if (!_serverRoomReady) return "Chaos Night disabled: waiting for compatible players";
                return "Chaos Night synchronized with host";
            }
        }
        /// <summary>
        /// Installs all serializers and creates all handler wrappers before marking the instance
        /// initialized, then registers the handlers; calling it again is a no-op and calling it
        /// after Dispose throws.
        /// </summary>
        public void Initialize()
        {
            if (_disposed) throw new ObjectDisposedException("ChaosNetwork");
            if (_initialized) return;
            _serializers.Add(new OwnedSerializer<HelloMessage>(WriteHello, ReadHello));
            _serializers.Add(new OwnedSerializer<AckMessage>(WriteAck, ReadAck));
            _serializers.Add(new OwnedSerializer<SnapshotMessage>(WriteSnapshot, ReadSnapshot));
            _serializers.Add(new OwnedSerializer<ActionMessage>(WriteAction, ReadAction));
            _serializers.Add(new OwnedSerializer<CompletionMessage>(WriteCompletion, ReadCompletion));
            _helloHandler = new OwnedHandler<HelloMessage>(OnHello, null);
            _actionHandler = new OwnedHandler<ActionMessage>(OnAction, null);
            _ackHandler = new OwnedHandler<AckMessage>(null, OnAck);
            _snapshotHandler = new OwnedHandler<SnapshotMessage>(null, OnSnapshot);
            _completionHandler = new OwnedHandler<CompletionMessage>(null, OnCompletion);
            InitializeStatsChannel();
            InitializeGunChannel();
            InitializeBailChannel();
            // The clock starts only here, so Now and all schedules count from initialization.
            _initialized = true;
            _clock.Start();
            EnsureHandlers();
            FlushLog();
        }

        /// <summary>
        /// Must be called regularly; it does real work at most once per second of the internal
        /// clock.
        /// </summary>
        public void Tick()
        {
            if (!_initialized || _disposed) return;
            double now = Now;
            if (now < _nextTick) return;
            // The next slot is set before the work runs, so an exception below still leaves the
            // one-second spacing.
            _nextTick = now + 1.0;
            EnsureHandlers();
            if (NetworkServer.active)
            {
                EnsureHostSession();
                // A host has no guest session; passing null clears any guest state left from
                // before hosting.
                ResetClientSession(null);
                RefreshHostPeers();
                FlushStatsQueries();
                // A pending full broadcast replaces the per-peer resend, since it also sends to
                // every accepted peer.
                if (_needsBroadcast) BroadcastCore(); else ResendRequestedSnapshots();
                FlushLog();
                return;
            }
            // The first tick after hosting stops discards all host state and the host nonce before
            // acting as a guest.
            if (_wasServerActive) ResetHostSession();
            PollGuest(now);
            FlushLog();
        }

        /// <summary>
        /// Immediate full snapshot for callers that changed host state, bypassing the one-second
        /// Tick spacing; peers are refreshed first so RoomReady reflects current guests.
        /// </summary>
        public void Broadcast()
        {
            if (!_initialized || _disposed || !NetworkServer.active) return;
            EnsureHostSession();
            RefreshHostPeers();
            BroadcastCore();
        }
        /// <summary>
        /// Host-only publish: validates content, stamps the current session and the next sequence
        /// on a copy, presents it locally, then sends it to every accepted live remote peer; a
        /// failed send to one peer is logged and the rest are still tried.
        /// </summary>
        public void BroadcastCompletion(CompletionNotice notice)
        {
            if (!CanPublishCompletion(_initialized, _disposed, NetworkServer.active, _serverHandlersOkay, _publishingCompletion)) return;
            if (!ValidCompletionContent(notice)) { Log("completion-bound", "Chaos Night completion text is empty, invalid or exceeds its UTF-8 bounds."); return; }
            // May start a new session, which resets the sequence to 0, so the first notice of a
            // session gets 1.
            EnsureHostSession();
            // Stopping at long.MaxValue keeps the counter from wrapping to a negative value that
            // guests would reject.
            if (_hostNoticeSequence == long.MaxValue) { Log("completion-sequence", "Chaos Night completion sequence is exhausted."); return; }
            RefreshHostPeers();
            // The caller's object is never stamped or sent; only the copy carries session and
            // sequence.
            var stamped = CopyCompletion(notice);
            stamped.Session = _hostNonce;
            stamped.Sequence = _hostNoticeSequence = _hostNoticeSequence + 1;
            var message = new CompletionMessage { Notice = stamped };
            // Reset in finally so an exception escaping the loop does not block later
            // publications.
            _publishingCompletion = true;
            try
            {
                // Local subscribers see the notice before any guest is sent it.
                DeliverCompletion(stamped);
                foreach (var item in _peers)
                {
                    var p = item.Value; var c = p.Connection;
                    if (!p.Accepted || c == null || IsLocal(c) || !c.isAuthenticated || !c.isReady || !IsLiveConnection(c)) continue;
                    try { c.Send(message); }
                    catch (Exception error) { Log("completion-send", "Chaos Night completion send failed: " + error.GetType().Name); }
                }
            }
            finally { _publishingCompletion = false; }
        }
        /// <summary>
        /// Publishing needs an initialized, not disposed, active host with owned handlers and no
        /// publication already in progress.
        /// </summary>
        static bool CanPublishCompletion(bool initialized, bool disposed, bool hostActive, bool handlersOkay, bool publishing)
        {
            return initialized && !disposed && hostActive && handlersOkay && !publishing;
        }

        /// <summary>
        /// Guest-only; rejected silently when not ready, when hosting, when out of bounds, during
        /// the 0.5 second cooldown, or once the sequence would overflow.
        /// </summary>
        public void GuestSendAction(int action, int index)
        {
            if (!ReadyForChaos || NetworkServer.active || !ValidAction(action, index)) return;
            double now = Now;
            // The sequence is bumped only after all checks pass, so the host sees strictly
            // increasing values without gaps from refused calls.
            if (now < _nextGuestAction || _clientActionSequence == int.MaxValue) return;
            _nextGuestAction = now + 0.5;
            _clientActionSequence++;
            var message = new ActionMessage { HostNonce = _acceptedHostNonce, Sequence = _clientActionSequence, Action = action, Index = index };
            try { NetworkClient.Send(message); }
            catch (Exception error) { Log("action-send", "Chaos Night request send failed: " + error.GetType().Name); }
        }
        /// <summary>
        /// Votes share the action cooldown and sequence with GuestSendAction, so a vote and an
        /// action within 0.5 seconds of each other cannot both be sent.
        /// </summary>
        public void GuestSendVote(int voteId, string epoch, bool yes)
        {
            if (!ReadyForChaos || NetworkServer.active || voteId <= 0 || !ValidNonce(epoch)) return;
            double now = Now;
            if (now < _nextGuestAction || _clientActionSequence == int.MaxValue) return;
            _nextGuestAction = now + 0.5;
            _clientActionSequence++;
            // Action 6 marks a vote; the yes flag is carried as index 1 or 0, and the epoch must
            // be a valid nonce.
            var message = new ActionMessage { HostNonce = _acceptedHostNonce, Sequence = _clientActionSequence, Action = 6, Index = yes ? 1 : 0, VoteId = voteId, VoteEpoch = epoch };
            try { NetworkClient.Send(message); }
            catch (Exception error) { Log("vote-send", "Chaos Night vote send failed: " + error.GetType().Name); }
        }
        /// <summary>
        /// Seconds since Initialize as a double.
        /// </summary>
        double Now { get { return _clock.Elapsed.TotalSeconds; } }

        /// <summary>
        /// Reasserts ownership of every handler on each call, so a handler replaced by other code
        /// shows up as a conflict within one tick.
        /// </summary>
        void EnsureHandlers()
        {
            bool helloOwned = _helloHandler.Ensure();
            bool actionOwned = _actionHandler.Ensure();
            bool ackOwned = _ackHandler.Ensure();
            bool snapshotOwned = _snapshotHandler.Ensure();
            bool completionOwned = _completionHandler.Ensure();
            // Because of && evaluation, the stats, gun and bail handlers are only ensured when the
            // handlers before them in the same expression are owned.
            _serverHandlersOkay = helloOwned && actionOwned && _statsQueryHandler.Ensure() && _gunRequestHandler.Ensure() && _bailContinueHandler.Ensure();
            _clientHandlersOkay = ackOwned && snapshotOwned && completionOwned && _statsReplyHandler.Ensure() && _statsPaidHandler.Ensure() && _gunStateHandler.Ensure();
            if (!_serverHandlersOkay || !_clientHandlersOkay)
                Log("handler-conflict", "Chaos Night found a network handler conflict; Chaos remains disabled.");
        }

        /// <summary>
        /// Starts a new host session only when hosting begins or the local connection object
        /// changes; otherwise it returns at once so the nonce and sequences stay stable.
        /// </summary>
        void EnsureHostSession()
        {
            if (_wasServerActive && ReferenceEquals(_hostLocalConnection, NetworkServer.localConnection)) return;
            _wasServerActive = true;
            _hostLocalConnection = NetworkServer.localConnection;
            // The N format yields 32 lowercase hex digits, which is exactly what ValidNonce
            // accepts.
            _hostNonce = Guid.NewGuid().ToString("N");
            _hostNoticeSequence = 0;
            _hostFault = null;
            _peers.Clear();
            _statsQueryRates.Clear();
            _remoteReadyCount = 0;
            _compatibleCount = 0;
            _incompatibleCount = 0;
            _peerLimitExceeded = false;
            _hasCachedSnapshot = false;
            // A new session always needs a fresh snapshot for every peer.
            _needsBroadcast = true;
        }

        /// <summary>
        /// Clears everything EnsureHostSession sets up, leaving the empty nonce that no valid
        /// message can match.
        /// </summary>
        void ResetHostSession()
        {
            _wasServerActive = false;
            _hostNonce = "";
            _hostNoticeSequence = 0;
            _hostLocalConnection = null;
            _hostFault = null;
            _peers.Clear();
            _seenIds.Clear();
            _removeIds.Clear();
            _remoteReadyCount = 0;
            _compatibleCount = 0;
            _incompatibleCount = 0;
            _peerLimitExceeded = false;
            _hasCachedSnapshot = false;
            _needsBroadcast = false;
        }

        /// <summary>
        /// Rebuilds the ready, accepted and rejected counts from Mirror's connection table, adds
        /// Peer entries for new ready connections, drops entries whose connection is gone or
        /// replaced, and requests a broadcast if any count or the limit flag changed.
        /// </summary>
        void RefreshHostPeers()
        {
            int oldReady = _remoteReadyCount;
            int oldAccepted = _compatibleCount;
            int oldRejected = _incompatibleCount;
            bool oldLimit = _peerLimitExceeded;
            _remoteReadyCount = 0;
            _compatibleCount = 0;
            _incompatibleCount = 0;
            _peerLimitExceeded = false;
            _seenIds.Clear();

            foreach (var item in NetworkServer.connections)
            {
                var c = item.Value;
                if (c == null || IsLocal(c)) continue;
                // Recorded before the ready check so a connection that is present but not yet
                // ready keeps its Peer entry.
                _seenIds.Add(item.Key);
                if (!c.isAuthenticated || !c.isReady) continue;
                _remoteReadyCount++;
                Peer p;
                // A missing entry or an entry built for a different connection object under the
                // same id gets a fresh Peer, discarding old acceptance and sequence state.
                if (!_peers.TryGetValue(item.Key, out p) || !ReferenceEquals(p.Connection, c))
                {
                    // At the cap new connections get no Peer, which also keeps ReadyForChaos false
                    // for them.
                    if (_peers.Count >= MaxPeers) { _peerLimitExceeded = true; continue; }
                    p = new Peer(c);
                    _peers[item.Key] = p;
                }
                if (p.Accepted) _compatibleCount++; else if (p.Rejected) _incompatibleCount++;
            }

            // Collected first and removed afterwards because a dictionary cannot be changed while
            // it is being enumerated; matching statistics rate entries are dropped too.
            _removeIds.Clear();
            foreach (var item in _peers)
            {
                NetworkConnectionToClient connection;
                if (!_seenIds.Contains(item.Key) || !NetworkServer.connections.TryGetValue(item.Key, out connection) || !ReferenceEquals(connection, item.Value.Connection))
                    _removeIds.Add(item.Key);
            }
            for (int i = 0; i < _removeIds.Count; i++)
            {
                _peers.Remove(_removeIds[i]);
                _statsQueryRates.Remove(_removeIds[i]);
            }
            // Ready remotes are counted even when no Peer could be made, so this catches overflow
            // from connections that were never added.
            if (_remoteReadyCount > MaxPeers) _peerLimitExceeded = true;
            // Count changes alter RoomReady, so guests are told through a new snapshot.
            if (oldReady != _remoteReadyCount || oldAccepted != _compatibleCount || oldRejected != _incompatibleCount || oldLimit != _peerLimitExceeded) _needsBroadcast = true;
        }

        /// <summary>
        /// The host's own client connection is treated as local both by type and by identity with
        /// NetworkServer.localConnection.
        /// </summary>
        static bool IsLocal(NetworkConnectionToClient connection)
        {
            return connection is LocalConnectionToClient || ReferenceEquals(connection, NetworkServer.localConnection);
        }

        /// <summary>
        /// Guest handshake driver: binds to the current server connection, then resends a hello
        /// every 2 seconds until the host either accepts and sends a snapshot or rejects.
        /// </summary>
        void PollGuest(double now)
        {
            var current = NetworkClient.connection;
            if (!NetworkClient.isConnected || current == null) { ResetClientSession(null); return; }
            // A new connection object means a new session with a new client nonce.
            if (!ReferenceEquals(_clientConnection, current)) ResetClientSession(current);
            // Once a rejection has been recorded no further hellos are sent on that connection.
            if (!NetworkClient.ready || !current.isAuthenticated || !_clientHandlersOkay || _clientRejection != null || (_clientAccepted && _clientHasSnapshot) || now < _nextHello) return;
            _nextHello = now + 2.0;
            var hello = new HelloMessage { Protocol = Protocol, Catalog = Catalog, Version = Version, ClientNonce = _clientNonce };
            try { NetworkClient.Send(hello); }
            catch (Exception error) { Log("hello-send", "Chaos Night compatibility request failed: " + error.GetType().Name); }
        }

        /// <summary>
        /// Does nothing when already bound to this connection; otherwise wipes all guest progress,
        /// so a reconnect always repeats the handshake.
        /// </summary>
        void ResetClientSession(NetworkConnectionToServer connection)
        {
            if (ReferenceEquals(_clientConnection, connection)) return;
            _clientConnection = connection;
            // A null connection leaves the nonce empty, which ValidNonce rejects, so the host
            // would ignore a hello from that state.
            _clientNonce = connection == null ? "" : Guid.NewGuid().ToString("N");
            _acceptedHostNonce = "";
            _clientAccepted = false;
            _clientHasSnapshot = false;
            _serverRoomReady = false;
            _clientRejection = null;
            _clientFault = null;
            _nextHello = 0;
            _nextGuestAction = 0;
            _clientActionSequence = 0;
            _clientNoticeSequence = 0;
        }

        /// <summary>
        /// Host handshake: validates the sender and its nonce, creates or reuses its Peer, applies
        /// a one-second per-peer throttle, decides compatibility by exact match, and replies with
        /// an ack carrying the client nonce and the host session nonce.
        /// </summary>
        void OnHello(NetworkConnectionToClient connection, HelloMessage message)
        {
            if (_disposed || !NetworkServer.active || !_serverHandlersOkay || connection == null || IsLocal(connection) || !connection.isAuthenticated || !connection.isReady || !IsLiveConnection(connection) || !ValidNonce(message.ClientNonce)) return;
            EnsureHostSession();
            Peer peer;
            if (!_peers.TryGetValue(connection.connectionId, out peer) || !ReferenceEquals(peer.Connection, connection))
            {
                // Peers beyond the cap receive no ack at all.
                if (_peers.Count >= MaxPeers) return;
                peer = new Peer(connection);
                _peers[connection.connectionId] = peer;
            }
            double now = Now;
            // Extra hellos within one second of the last handled one are dropped without a reply.
            if (now < peer.NextHello) return;
            peer.NextHello = now + 1.0;
            bool accepted = message.Protocol == Protocol && message.Catalog == Catalog && message.Version == Version;
            // A new client nonce means the guest restarted its session and sequence from 0, so the
            // replay floor and the token bucket are reset for it.
            if (peer.ClientNonce != message.ClientNonce) { peer.LastActionSequence = 0; peer.ActionTokens = 2.0; peer.LastActionRefill = now; }
            // NeedsSnapshot lets ResendRequestedSnapshots send the cached snapshot to a newly
            // accepted guest without waiting for a full broadcast.
            peer.ClientNonce = message.ClientNonce; peer.Accepted = accepted; peer.Rejected = !accepted; peer.NeedsSnapshot = accepted;
            var ack = new AckMessage { Accepted = accepted, Protocol = Protocol, Catalog = Catalog, Version = Version,
                ClientNonce = message.ClientNonce, HostNonce = _hostNonce, Reason = accepted ? "" : "Install the same Chaos Night version and content as the host" };
            // If the ack cannot be sent the peer is left neither accepted nor rejected, so a later
            // hello can complete the handshake.
            try { connection.Send(ack); }
            catch (Exception error) { peer.Accepted = false; Log("ack-send", "Chaos Night compatibility reply failed: " + error.GetType().Name); }
            // Refreshing right away updates the counts and may trigger a broadcast on the next
            // tick.
            RefreshHostPeers();
            if (!accepted) Log("incompatible", "A guest has incompatible Chaos Night; the mode stays disabled for this lobby.");
        }

        /// <summary>
        /// Guards against a connection object that has been closed and whose id now maps to a
        /// different connection or none.
        /// </summary>
        bool IsLiveConnection(NetworkConnectionToClient connection)
        {
            NetworkConnectionToClient live;
            return NetworkServer.connections.TryGetValue(connection.connectionId, out live) && ReferenceEquals(live, connection);
        }

        /// <summary>
        /// Guest side: accepts an ack only on the current connection, only when it echoes this
        /// session's client nonce, and only with a well-formed host nonce.
        /// </summary>
        void OnAck(AckMessage message)
        {
            if (_disposed || NetworkServer.active || !NetworkClient.isConnected || _clientConnection == null || !ReferenceEquals(_clientConnection, NetworkClient.connection) || message.ClientNonce != _clientNonce || !ValidNonce(message.HostNonce)) return;
            bool accepted = message.Accepted && message.Protocol == Protocol && message.Catalog == Catalog && message.Version == Version;
            // The guest repeats the compatibility check; a rejection is stored and stops further
            // hellos from PollGuest.
            if (!accepted)
            {
                _clientAccepted = false; _clientHasSnapshot = false; _serverRoomReady = false;
                _clientRejection = "Install the same Chaos Night version and content as the host";
                return;
            }
            // A Mirror reconnect receives a fresh host identity. Replace any previous
            // accepted host and discard its snapshot immediately so the guest cannot act
            // under the superseded compatibility proof while the new proof is pending.
            if (_acceptedHostNonce != message.HostNonce)
            {
                _clientHasSnapshot = false;
                _serverRoomReady = false;
                _clientActionSequence = 0;
                _clientNoticeSequence = 0;
            }
            // Clearing the rejection here lets a later accepting ack reopen the channel on the
            // same connection.
            _acceptedHostNonce = message.HostNonce; _clientAccepted = true; _clientRejection = null;
        }

        /// <summary>
        /// Only snapshots from the accepted host session on the current connection reach the
        /// payload handler.
        /// </summary>
        void OnSnapshot(SnapshotMessage message)
        {
            if (_disposed || NetworkServer.active || !_clientAccepted || message.HostNonce != _acceptedHostNonce || !NetworkClient.isConnected || _clientConnection == null || !ReferenceEquals(_clientConnection, NetworkClient.connection)) return;
            ReceiveSnapshotPayload(message);
        }

        /// <summary>
        /// Collects live Mirror state into plain flags so the decision logic in
        /// ReceiveCompletionPayload can be driven directly by the self-tests.
        /// </summary>
        void OnCompletion(CompletionMessage message)
        {
            ReceiveCompletionPayload(NetworkServer.active, NetworkClient.isConnected,
                _clientConnection != null && _clientConnection.isAuthenticated,
                _clientConnection != null && ReferenceEquals(_clientConnection, NetworkClient.connection),
                message.Notice);
        }
        /// <summary>
        /// The sequence is recorded before presentation, so a subscriber that throws cannot cause
        /// the same notice to be shown again.
        /// </summary>
        void ReceiveCompletionPayload(bool hostActive, bool connected, bool authenticated, bool currentConnection, CompletionNotice notice)
        {
            if (!CanReceiveCompletion(_disposed, hostActive, connected, authenticated, currentConnection, _clientAccepted, _acceptedHostNonce, _clientNoticeSequence, notice)) return;
            _clientNoticeSequence = notice.Sequence;
            DeliverCompletion(notice);
        }
        /// <summary>
        /// Requires a connected, authenticated, accepted guest on its current connection, a valid
        /// notice from the accepted host session, and a sequence above the last delivered one.
        /// Example: last 1, incoming 1 is a duplicate and dropped, incoming 2 is delivered.
        /// </summary>
        static bool CanReceiveCompletion(bool disposed, bool hostActive, bool connected, bool authenticated, bool currentConnection, bool accepted, string hostSession, long lastSequence, CompletionNotice notice)
        {
            return !disposed && !hostActive && connected && authenticated && currentConnection && accepted && ValidCompletion(notice) && notice.Session == hostSession && notice.Sequence > lastSequence;
        }
        /// <summary>
        /// The delegate list is captured once; each subscriber runs in its own try block with its
        /// own copy, so one failing or mutating subscriber affects neither the others nor the
        /// caller's notice.
        /// </summary>
        void DeliverCompletion(CompletionNotice notice)
        {
            var subscribers = _completionReceived;
            if (subscribers == null) return;
            foreach (Delegate subscriber in subscribers.GetInvocationList())
            {
                try { ((Action<CompletionNotice>)subscriber)(CopyCompletion(notice)); }
                catch (Exception error) { Log("completion-handler", "Chaos Night completion presentation failed: " + error.GetType().Name); }
            }
        }
        /// <summary>
        /// Shallow field copy of the notice, copying the string references.
        /// </summary>
        static CompletionNotice CopyCompletion(CompletionNotice notice)
        {
            return new CompletionNotice { Session = notice.Session, Sequence = notice.Sequence, Task = notice.Task,
                Actor = notice.Actor, Amount = notice.Amount, Penalty = notice.Penalty };
        }
        /// <summary>
        /// Full validity for a notice on the wire: session nonce, positive sequence and bounded
        /// content.
        /// </summary>
        static bool ValidCompletion(CompletionNotice notice)
        {
            return notice != null && ValidNonce(notice.Session) && notice.Sequence > 0 && ValidCompletionContent(notice);
        }
        /// <summary>
        /// Content-only check used before stamping, when session and sequence are not set yet.
        /// </summary>
        static bool ValidCompletionContent(CompletionNotice notice)
        {
            return notice != null && ValidCompletionText(notice.Task, MaxCompletionTaskBytes) &&
                ValidCompletionText(notice.Actor, MaxCompletionActorBytes) &&
                ValidCompletionText(notice.Amount, MaxCompletionAmountBytes);
        }
        /// <summary>
        /// Rejects null, empty and whitespace-only text; the character count is checked first
        /// because it can never be larger than the UTF-8 byte count for valid text.
        /// </summary>
        static bool ValidCompletionText(string value, int maximum)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximum) return false;
            // The encoder throws on unpaired surrogates, so text that cannot be encoded is
            // rejected rather than counted.
            try { return Utf8.GetByteCount(value) <= maximum; }
            catch (EncoderFallbackException) { return false; }
        }

        /// <summary>
        /// Marks the guest ready before calling the presenter so the callback already sees
        /// HasReadyGuestSnapshot as true; any failure, including an exception from the callback,
        /// rolls the flags back and records a fault.
        /// </summary>
        void ReceiveSnapshotPayload(SnapshotMessage message)
        {
            try
            {
                // An oversized or null payload throws here, before any readiness flag changes, so
                // the presenter never sees it.
                if (message.Payload == null || Utf8.GetByteCount(message.Payload) > MaxSnapshotBytes) throw new InvalidDataException("Invalid snapshot length");
                // RoomReady comes from the host and holds the guest back while other guests are
                // still incompatible.
                _serverRoomReady = message.RoomReady;
                _clientHasSnapshot = true;
                _clientFault = null;
                _receiveSnapshot(message.Payload);
            }
            catch (Exception error)
            {
                // Both flags are cleared so ReadyForChaos turns false until a later snapshot
                // validates.
                _clientHasSnapshot = false; _serverRoomReady = false;
                _clientFault = "Chaos Night state could not be validated";
                Log("snapshot-read", "Chaos Night rejected host state: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// Host entry for guest actions and votes: checks room readiness, sender, session nonce and
        /// request bounds, then requires an accepted Peer bound to this connection and a sequence
        /// above the last accepted one, and finally spends a token from the peer's bucket.
        /// </summary>
        void OnAction(NetworkConnectionToClient connection, ActionMessage message)
        {
            if (_disposed || !NetworkServer.active || !ReadyForChaos || connection == null || !connection.isAuthenticated || !connection.isReady || IsLocal(connection) || !IsLiveConnection(connection) || message.HostNonce != _hostNonce || message.Sequence <= 0 || !ValidRequest(message.Action, message.Index, message.VoteId, message.VoteEpoch)) return;
            Peer peer;
            // Rejecting sequences at or below the last accepted one drops replays and reordered
            // duplicates.
            if (!_peers.TryGetValue(connection.connectionId, out peer) || !peer.Accepted || !ReferenceEquals(peer.Connection, connection) || message.Sequence <= peer.LastActionSequence) return;
            double now = Now;
            // Token bucket holding at most 2 tokens and refilling 2 per second. Example: 0.4
            // tokens at t=10; a message at t=10.2 refills to 0.8 and is dropped; one at t=10.5
            // refills to 1.4, is accepted and leaves 0.4.
            peer.ActionTokens = Math.Min(2.0, peer.ActionTokens + Math.Max(0, now - peer.LastActionRefill) * 2.0);
            peer.LastActionRefill = now;
            if (peer.ActionTokens < 1.0) return;
            peer.ActionTokens -= 1.0;
            // The sequence is recorded only for accepted messages, so a rate-limited message can
            // be retried with the same sequence.
            peer.LastActionSequence = message.Sequence;
            // Votes go only to HostVote subscribers; exceptions from either event are logged and
            // never reach Mirror.
            if (message.Action == 6)
            {
                var voteSubscribers = _hostVote;
                if (voteSubscribers != null) try { voteSubscribers(message.VoteId, message.VoteEpoch, message.Index == 1, connection); }
                    catch (Exception error) { Log("vote-handler", "Chaos Night host rejected a vote: " + error.GetType().Name); }
                return;
            }
            var subscribers = _hostAction;
            if (subscribers == null) return;
            try { subscribers(message.Action, message.Index, connection); }
            catch (Exception error) { Log("action-handler", "Chaos Night host rejected a request: " + error.GetType().Name); }
        }

        /// <summary>
        /// Plain actions are 1, 2 or 3 with index 0 to MaxActionIndex.
        /// </summary>
        static bool ValidAction(int action, int index)
        {
            return action >= 1 && action <= 3 && index >= 0 && index <= MaxActionIndex;
        }
        /// <summary>
        /// A vote needs index 0 or 1, a positive id and a nonce epoch; any other action must carry
        /// no vote id and an empty or null epoch, so values 4, 5 and anything above 6 are refused.
        /// </summary>
        static bool ValidRequest(int action, int index, int voteId, string epoch)
        {
            if (action == 6) return (index == 0 || index == 1) && voteId > 0 && ValidNonce(epoch);
            return ValidAction(action, index) && voteId == 0 && string.IsNullOrEmpty(epoch);
        }

        /// <summary>
        /// Exactly 32 characters of 0-9 and a-f; uppercase hex, empty strings and null fail.
        /// </summary>
        static bool ValidNonce(string nonce)
        {
            if (nonce == null || nonce.Length != 32) return false;
            for (int i = 0; i < nonce.Length; i++)
            {
                char c = nonce[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a snapshot from the host callback, enforces the byte limit, caches it and sends
        /// it to every accepted live remote peer; a failed build sets a host fault that disables
        /// the room until a later build succeeds.
        /// </summary>
        void BroadcastCore()
        {
            if (!NetworkServer.active || !_serverHandlersOkay) return;
            // Cleared before sending so that a send failure below can request another broadcast.
            _needsBroadcast = false;
            string state;
            try
            {
                state = _makeSnapshot();
                if (state == null || Utf8.GetByteCount(state) > MaxSnapshotBytes) throw new InvalidDataException("Snapshot exceeds the 16 KiB limit");
                _hostFault = null;
            }
            catch (Exception error)
            {
                _hostFault = "Chaos Night disabled: host state exceeds limits or could not be created";
                Log("snapshot-build", "Chaos Night could not build its bounded snapshot: " + error.GetType().Name);
                return;
            }
            // RoomReady is read at send time, so guests learn whether every other ready guest is
            // also accepted.
            var message = new SnapshotMessage { HostNonce = _hostNonce, RoomReady = ReadyForChaos, Payload = state };
            _cachedSnapshot = message;
            _hasCachedSnapshot = true;
            foreach (var item in _peers)
            {
                var p = item.Value; var c = p.Connection;
                if (!p.Accepted || c == null || IsLocal(c) || !c.isAuthenticated || !c.isReady || !IsLiveConnection(c)) continue;
                // A peer whose send fails loses acceptance and must handshake again; the broadcast
                // is requested once more so the other guests see the changed RoomReady.
                try { c.Send(message); p.NeedsSnapshot = false; p.NextSnapshot = Now + 2.0; }
                catch (Exception error) { p.Accepted = false; _compatibleCount = Math.Max(0, _compatibleCount - 1); _needsBroadcast = true; Log("snapshot-send", "Chaos Night state send failed: " + error.GetType().Name); }
            }
        }

        /// <summary>
        /// Sends the cached snapshot only to peers that asked for it, spacing retries per peer by 2
        /// seconds.
        /// </summary>
        void ResendRequestedSnapshots()
        {
            if (!_hasCachedSnapshot || !NetworkServer.active || !_serverHandlersOkay) return;
            double now = Now;
            foreach (var item in _peers)
            {
                var p = item.Value; var c = p.Connection;
                if (!p.Accepted || !p.NeedsSnapshot || now < p.NextSnapshot || c == null || IsLocal(c) || !c.isAuthenticated || !c.isReady || !IsLiveConnection(c)) continue;
                try { c.Send(_cachedSnapshot); p.NeedsSnapshot = false; p.NextSnapshot = now + 2.0; }
                catch (Exception error) { p.Accepted = false; _compatibleCount = Math.Max(0, _compatibleCount - 1); _needsBroadcast = true; Log("snapshot-send", "Chaos Night state send failed: " + error.GetType().Name); }
            }
        }

        /// <summary>
        /// Drops repeats of the last message per key and keeps only the newest pending message;
        /// nothing is written until FlushLog.
        /// </summary>
        void Log(string key, string message)
        {
            if (_log == null) return;
            string old;
            if (_lastLogs.TryGetValue(key, out old) && old == message) return;
            _lastLogs[key] = message;
            _pendingLog = message;
        }

        /// <summary>
        /// Writes at most one message per second; exceptions from the logger are swallowed so
        /// logging never breaks networking.
        /// </summary>
        void FlushLog()
        {
            if (_log == null || _pendingLog == null || Now < _nextLog) return;
            string message = _pendingLog;
            _pendingLog = null;
            _nextLog = Now + 1.0;
            try { _log(message); } catch { }
        }

        /// <summary>
        /// Offline check of serializers and validation; returns a PASS or FAIL line instead of
        /// throwing.
        /// </summary>
        public static string SelfTest()
        {
            try
            {
                // Each using block installs a serializer for the test and restores the previous
                // one on exit.
                using (var hello = new OwnedSerializer<HelloMessage>(WriteHello, ReadHello))
                using (var ack = new OwnedSerializer<AckMessage>(WriteAck, ReadAck))
                using (var snapshot = new OwnedSerializer<SnapshotMessage>(WriteSnapshot, ReadSnapshot))
                using (var action = new OwnedSerializer<ActionMessage>(WriteAction, ReadAction))
                using (var completion = new OwnedSerializer<CompletionMessage>(WriteCompletion, ReadCompletion))
                {
                    string nonce = "0123456789abcdef0123456789abcdef";
                    var h = RoundTrip(new HelloMessage { Protocol = Protocol, Catalog = Catalog, Version = Version, ClientNonce = nonce });
                    if (h.Protocol != Protocol || h.Catalog != Catalog || h.Version != Version || h.ClientNonce != nonce) throw new InvalidDataException("hello roundtrip");
                    var a = RoundTrip(new AckMessage { Accepted = true, Protocol = Protocol, Catalog = Catalog, Version = Version, ClientNonce = nonce, HostNonce = nonce, Reason = "compatible" });
                    if (!a.Accepted || a.Protocol != Protocol || a.Catalog != Catalog || a.Version != Version || a.ClientNonce != nonce || a.HostNonce != nonce || a.Reason != "compatible") throw new InvalidDataException("ack roundtrip");
                    // 16380 'x' characters plus two two-byte 'é' characters make exactly 16384
                    // UTF-8 bytes, the largest allowed payload.
                    var maxState = new SnapshotMessage { HostNonce = nonce, RoomReady = true, Payload = new string('x', MaxSnapshotBytes - 4) + "éé" };
                    var sr = RoundTrip(maxState);
                    if (sr.HostNonce != nonce || !sr.RoomReady || sr.Payload != maxState.Payload || Utf8.GetByteCount(sr.Payload) != MaxSnapshotBytes) throw new InvalidDataException("16 KiB UTF-8 snapshot roundtrip");
                    var original = new ActionMessage { HostNonce = nonce, Sequence = 41, Action = 3, Index = MaxActionIndex };
                    var ar = RoundTrip(original);
                    if (ar.HostNonce != nonce || ar.Sequence != 41 || ar.Action != 3 || ar.Index != MaxActionIndex) throw new InvalidDataException("action roundtrip");
                    original.Action = 6; original.Index = 1; original.VoteId = 23; original.VoteEpoch = nonce;
                    ar = RoundTrip(original);
                    if (ar.Action != 6 || ar.Index != 1 || ar.VoteId != 23 || ar.VoteEpoch != nonce) throw new InvalidDataException("bounded vote roundtrip");
                    if (!ValidRequest(6, 0, 23, nonce) || !ValidRequest(6, 1, 23, nonce) || ValidRequest(6, 2, 23, nonce) ||
                        ValidRequest(6, 1, 0, nonce) || ValidRequest(6, 1, 23, "bad") || ValidRequest(1, 0, 23, nonce) ||
                        ValidRequest(5, 0, 0, null) || ValidRequest(7, 0, 0, null))
                        throw new InvalidDataException("vote and host-only request bounds");
                    bool rejected = false;
                    // 8193 'é' characters are 16386 bytes while the character count is only 8193,
                    // so the UTF-8 byte check, not the length check, must reject it.
                    try { WriteText(new NetworkWriter(), new string('é', (MaxSnapshotBytes / 2) + 1), MaxSnapshotBytes); } catch (InvalidDataException) { rejected = true; }
                    if (!rejected) throw new InvalidDataException("oversized UTF-8 write rejection");
                    // A bare length prefix of 16385 must be rejected before any bytes are read or
                    // allocated.
                    var writer = new NetworkWriter(); writer.WriteInt(MaxSnapshotBytes + 1);
                    rejected = false;
                    try { ReadText(new NetworkReader(new ArraySegment<byte>(writer.ToArray())), MaxSnapshotBytes); } catch (InvalidDataException) { rejected = true; }
                    if (!rejected) throw new InvalidDataException("oversized read rejection before allocation");
                    if (!ValidAction(1, 0) || !ValidAction(3, MaxActionIndex) || ValidAction(0, 0) || ValidAction(4, 0) || ValidAction(1, -1) || ValidAction(1, MaxActionIndex + 1)) throw new InvalidDataException("action bounds");
                    if (!ValidNonce(nonce) || ValidNonce("") || ValidNonce(new string('z', 32))) throw new InvalidDataException("session nonce bounds");
                    // Both helpers throw through Assert, which the outer catch turns into a FAIL
                    // result.
                    VerifySnapshotCallbackOrder();
                    VerifyCompletionNotices(nonce);
                }
                return "PASS: Mirror serializers and bounds; guest snapshot ready before presentation, fault recovery and rejection rollback; protocol 4 completion serialization, host ownership, session deduplication and callback isolation";
            }
            catch (Exception error) { return "FAIL: Chaos Night network self-test: " + error.GetType().Name + ": " + error.Message; }
        }
        /// <summary>
        /// Checks that the presenter sees the guest already ready, that a valid snapshot clears an
        /// earlier fault, and that a throwing presenter or an oversized payload leaves the guest
        /// not ready.
        /// </summary>
        static void VerifySnapshotCallbackOrder()
        {
            var snapshot = new SnapshotMessage { RoomReady = true, Payload = "callback-ready" };
            ChaosNetwork readyProbe = null;
            bool presented = false;
            readyProbe = new ChaosNetwork(delegate(string payload)
            {
                Assert(readyProbe.HasReadyGuestSnapshot, "guest readiness inside first snapshot presentation");
                Assert(payload == "callback-ready", "presentation receives the current payload");
                presented = true;
            }, delegate { return ""; }, null);
            using (readyProbe)
            {
                // Private fields are set directly to simulate a completed handshake without a
                // network.
                readyProbe._clientAccepted = true; readyProbe.ReceiveSnapshotPayload(snapshot);
                Assert(presented && readyProbe.HasReadyGuestSnapshot, "first guest snapshot presentation succeeds");
                // Simulates an earlier failed snapshot to prove the next valid one clears the
                // fault before presentation.
                readyProbe._clientHasSnapshot = false; readyProbe._clientFault = "earlier invalid snapshot";
                presented = false;
                readyProbe.ReceiveSnapshotPayload(snapshot);
                Assert(presented && readyProbe.HasReadyGuestSnapshot, "valid snapshot recovers before presentation");
            }
            using (var probe = new ChaosNetwork(delegate(string payload) { throw new InvalidDataException("invalid UI envelope"); }, delegate { return ""; }, null))
            {
                probe._clientAccepted = true; probe.ReceiveSnapshotPayload(snapshot);
                Assert(!probe.HasReadyGuestSnapshot && !probe._clientHasSnapshot && !probe._serverRoomReady && probe._clientFault != null,
                    "callback rejection rolls guest readiness back");
            }
            bool oversizedPresented = false;
            using (var probe = new ChaosNetwork(delegate(string payload)
            {
                oversizedPresented = true;
                throw new InvalidOperationException("oversized snapshot must not reach presentation");
            }, delegate { return ""; }, null))
            {
                // Starts fully ready to show that an oversized payload also tears readiness down.
                probe._clientAccepted = true; probe._clientHasSnapshot = true; probe._serverRoomReady = true;
                snapshot.Payload = new string('x', MaxSnapshotBytes + 1);
                probe.ReceiveSnapshotPayload(snapshot);
                Assert(!oversizedPresented && !probe.HasReadyGuestSnapshot &&
                    !probe._clientHasSnapshot && !probe._serverRoomReady && probe._clientFault != null,
                    "payload rejection rolls guest readiness back");
            }
        }

        /// <summary>
        /// Checks completion ids, wire budget, validation, packet rejection, publish gating,
        /// deduplication and subscriber isolation, using probe instances with their private fields
        /// set directly.
        /// </summary>
        static void VerifyCompletionNotices(string nonce)
        {
            // The five message types must map to five distinct Mirror ids, or their handlers would
            // overwrite each other.
            var ids = new HashSet<ushort> {
                NetworkMessages.GetId<HelloMessage>(), NetworkMessages.GetId<AckMessage>(),
                NetworkMessages.GetId<SnapshotMessage>(), NetworkMessages.GetId<ActionMessage>(),
                NetworkMessages.GetId<CompletionMessage>() };
            Assert(ids.Count == 5, "completion message id differs from every existing Chaos message");
            // Task and actor are filled to their byte limits with two-byte characters and amount
            // with 64 digits, with the largest possible sequence.
            var original = new CompletionNotice { Session = nonce, Sequence = long.MaxValue, Task = new string('é', MaxCompletionTaskBytes / 2),
                Actor = new string('é', MaxCompletionActorBytes / 2), Amount = new string('9', MaxCompletionAmountBytes), Penalty = true };
            var restored = RoundTrip(new CompletionMessage { Notice = original });
            Assert(restored.Notice.Session == original.Session && restored.Notice.Sequence == long.MaxValue &&
                restored.Notice.Task == original.Task && restored.Notice.Actor == original.Actor &&
                restored.Notice.Amount == original.Amount && restored.Notice.Penalty,
                "bounded completion roundtrip preserves UTF-8 and 64-bit identity");
            var writer = new NetworkWriter(); WriteCompletion(writer, restored);
            // Maximum size traced: 4+32 session, 8 sequence, 4+128 task, 4+96 actor, 4+64 amount,
            // 1 flag is 345 bytes, within the 512 budget.
            Assert(writer.Position <= MaxCompletionBytes, "maximum completion fits 512-byte wire budget");
            var receipt = new CompletionNotice { Session = nonce, Sequence = 1, Task = "Gun ready for pickup", Actor = "Buyer", Amount = "1 ticket" };
            var received = RoundTrip(new CompletionMessage { Notice = receipt }).Notice;
            Assert(received.IsGunPurchase() && received.Actor == "Buyer", "purchase receipt uses existing bounded native-ticket notice without cash labeling");
            Assert(!original.IsGunPurchase(), "cash penalty notice cannot become a purchase receipt");
            received.Penalty = true; Assert(!received.IsGunPurchase(), "purchase label with penalty flag stays a penalty");
            received.Penalty = false;
            received.Amount = "$1"; Assert(!received.IsGunPurchase(), "cash reward cannot become a ticket purchase");
            int purchaseDelivered = 0;
            // Sends the same receipt twice and then a newer one over unauthenticated and replaced
            // connections; only the first delivery may count.
            using (var receiptProbe = new ChaosNetwork(_ => {}, () => "", null))
            {
                receiptProbe._clientAccepted = true; receiptProbe._acceptedHostNonce = nonce;
                receiptProbe.CompletionReceived += shown => { Assert(shown.IsGunPurchase(), "guest receipt preserves purchase presentation"); purchaseDelivered++; };
                receiptProbe.ReceiveCompletionPayload(false, true, true, true, receipt); receiptProbe.ReceiveCompletionPayload(false, true, true, true, receipt);
                Assert(purchaseDelivered == 1, "accepted purchase receipt displayed once to authenticated guest");
                receipt.Sequence = 2;
                receiptProbe.ReceiveCompletionPayload(false, true, false, true, receipt); receiptProbe.ReceiveCompletionPayload(false, true, true, false, receipt);
                Assert(purchaseDelivered == 1, "unauthenticated and replaced connections cannot deliver purchase receipts");
            }
            var valid = new CompletionNotice { Session = nonce, Sequence = 1, Task = "Crew Relay", Actor = "Player", Amount = "$12.00" };
            valid.Penalty = false;
            Assert(!RoundTrip(new CompletionMessage { Notice = valid }).Notice.Penalty, "false penalty flag roundtrip preserves zero");
            Assert(ValidCompletion(valid), "valid completion accepted");
            valid.Sequence = 0; Assert(!ValidCompletion(valid), "zero completion id rejected");
            valid.Sequence = -1; Assert(!ValidCompletion(valid), "negative completion id rejected");
            valid.Sequence = 1;
            valid.Session = "unknown"; Assert(!ValidCompletion(valid), "invalid completion epoch rejected");
            valid.Session = nonce;
            valid.Task = null; Assert(!ValidCompletion(valid), "null completion task rejected");
            valid.Task = "Crew Relay";
            valid.Actor = null; Assert(!ValidCompletion(valid), "null completion actor rejected");
            valid.Actor = "Player";
            valid.Amount = null; Assert(!ValidCompletion(valid), "null completion amount rejected");
            valid.Amount = "$12.00";
            valid.Task = " "; Assert(!ValidCompletion(valid), "empty completion label rejected");
            valid.Task = new string('é', MaxCompletionTaskBytes / 2 + 1); Assert(!ValidCompletion(valid), "task UTF-8 overrun rejected");
            valid.Task = "Crew Relay";
            valid.Actor = new string('é', MaxCompletionActorBytes / 2 + 1); Assert(!ValidCompletion(valid), "actor UTF-8 overrun rejected");
            valid.Actor = "Player";
            valid.Amount = new string('9', MaxCompletionAmountBytes + 1); Assert(!ValidCompletion(valid), "amount overrun rejected");
            valid.Amount = "$12.00";
            valid.Actor = "\uD800"; Assert(!ValidCompletion(valid), "malformed surrogate rejected");
            valid.Actor = "Player";
            Assert(!ValidCompletion(null), "null notice rejected");
            // Captures the serializers current at this point to prove a nested OwnedSerializer
            // puts them back exactly.
            var previousWriter = Writer<CompletionMessage>.write; var previousReader = Reader<CompletionMessage>.read;
            using (new OwnedSerializer<CompletionMessage>(WriteCompletion, ReadCompletion)) RoundTrip(new CompletionMessage { Notice = valid });
            Assert(ReferenceEquals(Writer<CompletionMessage>.write, previousWriter) && ReferenceEquals(Reader<CompletionMessage>.read, previousReader), "notice serializer ownership restored exactly");
            writer = new NetworkWriter(); WriteCompletion(writer, new CompletionMessage { Notice = valid });
            // The last byte is the penalty flag, so writing 2 there must be refused.
            var packet = writer.ToArray(); packet[packet.Length - 1] = 2;
            ExpectBadCompletionPacket(packet, "unknown completion penalty flag rejected");
            // Bytes 36 to 43 are the sequence: a 4-byte length prefix plus 32 session bytes
            // precede it, so clearing them yields sequence 0.
            packet = writer.ToArray(); Array.Clear(packet, 36, 8);
            ExpectBadCompletionPacket(packet, "zero sequence wire packet rejected");
            // Setting all eight sequence bytes to 0xff gives -1.
            packet = writer.ToArray(); for (int i = 36; i < 44; i++) packet[i] = 0xff;
            ExpectBadCompletionPacket(packet, "negative sequence wire packet rejected");
            // A length prefix of all 0xff bytes reads as a negative count and must fail before
            // allocation.
            ExpectBadCompletionPacket(new byte[] { 0xff, 0xff, 0xff, 0xff }, "unknown packet rejected before allocation");
            // A length prefix followed by only one payload byte must fail on the remaining-bytes
            // check.
            ExpectBadCompletionPacket(new byte[] { 32, 0, 0, 0, 1 }, "truncated completion packet rejected");
            var oversized = new NetworkWriter(); oversized.WriteInt(33);
            ExpectBadCompletionPacket(oversized.ToArray(), "oversized epoch rejected before allocation");
            // A single 0xff byte is not valid UTF-8, so the strict decoder must throw.
            var invalidUtf8 = new NetworkWriter(); invalidUtf8.WriteInt(1); invalidUtf8.WriteByte(0xff);
            ExpectBadCompletionPacket(invalidUtf8.ToArray(), "malformed UTF-8 packet rejected");
            valid.Sequence = 0; bool invalidRejected = false;
            try { WriteCompletion(new NetworkWriter(), new CompletionMessage { Notice = valid }); }
            catch (InvalidDataException) { invalidRejected = true; }
            Assert(invalidRejected, "invalid completion cannot be serialized");
            valid.Sequence = 1;
            // Each negative case turns off exactly one condition of CanPublishCompletion.
            Assert(CanPublishCompletion(true, false, true, true, false) && !CanPublishCompletion(true, false, false, true, false) && !CanPublishCompletion(false, false, true, true, false) && !CanPublishCompletion(true, true, true, true, false) && !CanPublishCompletion(true, false, true, false, false) && !CanPublishCompletion(true, false, true, true, true),
                "only initialized authoritative host may publish; recursive publications rejected");
            int delivered = 0; ChaosNetwork probe = null;
            // The first subscriber checks that the sequence was committed before presentation,
            // mutates its copy and throws; the second must still run and see unmodified text.
            Action<CompletionNotice> failOnce = notice => { Assert(probe._clientNoticeSequence == notice.Sequence, "notice sequence committed before presentation"); notice.Task = "listener mutation"; throw new InvalidOperationException("intentional presentation failure"); };
            Action<CompletionNotice> countListener = notice => { Assert(notice.Task == "Crew Relay", "listeners receive separate immutable-by-ownership notice copies"); delivered++; };
            probe = new ChaosNetwork(_ => {}, () => "", null);
            using (probe)
            {
                probe._clientAccepted = true; probe._acceptedHostNonce = nonce;
                probe.CompletionReceived += failOnce; probe.CompletionReceived += countListener;
                probe.ReceiveCompletionPayload(false, true, true, true, valid);
                Assert(delivered == 1 && valid.Task == "Crew Relay", "callback exception isolated; shared outgoing data unchanged");
                probe.ReceiveCompletionPayload(false, true, true, true, valid);
                Assert(delivered == 1, "duplicate notice delivered only once");
                valid.Sequence = 0; probe.ReceiveCompletionPayload(false, true, true, true, valid);
                // A different well-formed session nonce with a higher sequence is still refused.
                valid.Sequence = 2; valid.Session = "abcdef0123456789abcdef0123456789"; probe.ReceiveCompletionPayload(false, true, true, true, valid);
                Assert(delivered == 1, "old or unknown session notice cannot be presented");
                valid.Session = nonce;
                probe.ReceiveCompletionPayload(true, true, true, true, valid); probe.ReceiveCompletionPayload(false, false, true, true, valid);
                probe.ReceiveCompletionPayload(false, true, false, true, valid); probe.ReceiveCompletionPayload(false, true, true, false, valid);
                probe._clientAccepted = false; probe.ReceiveCompletionPayload(false, true, true, true, valid);
                Assert(delivered == 1 && probe._clientNoticeSequence == 1, "host loopback, disconnected, unauthenticated, replaced and unaccepted peers rejected");
                probe._clientAccepted = true; probe.ReceiveCompletionPayload(false, true, true, true, valid);
                Assert(delivered == 2 && probe._clientNoticeSequence == 2, "next valid notice survives earlier callback fault");
                valid.Sequence = 1; probe.ReceiveCompletionPayload(false, true, true, true, valid);
                Assert(delivered == 2, "out-of-order notice rejected");
                // After Dispose the subscribers are gone and further notices are dropped.
                probe.Dispose(); valid.Sequence = 3; probe.ReceiveCompletionPayload(false, true, true, true, valid);
                Assert(delivered == 2 && probe._completionReceived == null, "disposed channel drops notices and releases callbacks");
            }
        }
        /// <summary>
        /// Passes only when ReadCompletion fails with one of the three expected exception types;
        /// any other exception propagates and fails the self-test.
        /// </summary>
        static void ExpectBadCompletionPacket(byte[] bytes, string description)
        {
            bool rejected = false;
            try { ReadCompletion(new NetworkReader(new ArraySegment<byte>(bytes))); }
            catch (InvalidDataException) { rejected = true; }
            catch (DecoderFallbackException) { rejected = true; }
            catch (EndOfStreamException) { rejected = true; }
            Assert(rejected, description);
        }
        /// <summary>
        /// Exercises handler ownership rules against a private dictionary, so no handler is
        /// registered with Mirror.
        /// </summary>
        public static string OfflineHandlerSelfTest()
        {
            try
            {
                var channel = new OwnedHandler<CompletionMessage>(null, _ => { });
                Assert(!channel.HasServerHandler, "completion channel has no guest-to-host handler");
                ushort id = NetworkMessages.GetId<CompletionMessage>(); int removals = 0;
                var oldStub = new NetworkMessageDelegate((NetworkConnection connection, NetworkReader reader, int channelId) => {});
                var newStub = new NetworkMessageDelegate((NetworkConnection connection, NetworkReader reader, int channelId) => {});
                // The dictionary stands in for Mirror's handler table so RemoveIfOwned can be
                // checked in isolation.
                var table = new Dictionary<ushort, NetworkMessageDelegate>(); table[id] = oldStub;
                Action unregister = delegate { removals++; table.Remove(id); };
                OwnedHandler<CompletionMessage>.RemoveIfOwned(table, id, oldStub, unregister);
                Assert(removals == 1 && !table.ContainsKey(id), "owned handler removed on disposal");
                OwnedHandler<CompletionMessage>.RemoveIfOwned(table, id, oldStub, unregister);
                Assert(removals == 1, "repeated disposal does not unregister another handler");
                table[id] = newStub;
                OwnedHandler<CompletionMessage>.RemoveIfOwned(table, id, oldStub, unregister);
                Assert(removals == 1 && ReferenceEquals(table[id], newStub), "disposal preserves another owner's replacement handler");
                return "PASS: pure client-only channel shape and handler disposal/replacement ownership; live registration not started";
            }
            catch (Exception error) { return "FAIL: completion handler regression: " + error.GetType().Name + ": " + error.Message; }
        }

        /// <summary>
        /// Serializes through the currently installed Writer&lt;T&gt;, reads back through
        /// Reader&lt;T&gt;, and fails unless every written byte was consumed.
        /// </summary>
        static T RoundTrip<T>(T message) where T : struct, NetworkMessage
        {
            var writer = new NetworkWriter();
            writer.Write(message);
            var reader = new NetworkReader(new ArraySegment<byte>(writer.ToArray()));
            T value = reader.Read<T>();
            Assert(reader.Remaining == 0, "message consumed completely");
            return value;
        }

        /// <summary>
        /// Failures become InvalidDataException carrying the test description, which the self-tests
        /// report.
        /// </summary>
        static void Assert(bool condition, string test)
        {
            if (!condition) throw new InvalidDataException(test);
        }

        /// <summary>
        /// Tears down the stats, gun and bail channels, then, once only, unregisters the remaining
        /// handlers it still owns, restores serializers in reverse order, clears peers and
        /// subscribers and stops the clock.
        /// </summary>
        public void Dispose()
        {
            DisposeStatsChannel();
            DisposeGunChannel();
            DisposeBailChannel();
            // The channel teardown above runs on every call; RemoveIfOwned only unregisters a
            // handler still registered as this instance's.
            if (_disposed) return;
            _disposed = true;
            if (_helloHandler != null) _helloHandler.Dispose();
            if (_actionHandler != null) _actionHandler.Dispose();
            if (_ackHandler != null) _ackHandler.Dispose();
            if (_snapshotHandler != null) _snapshotHandler.Dispose();
            if (_completionHandler != null) _completionHandler.Dispose();
            // Reverse order so each serializer restores the delegate that was current when it was
            // installed.
            for (int i = _serializers.Count - 1; i >= 0; i--) _serializers[i].Dispose();
            _serializers.Clear();
            _peers.Clear();
            _hostAction = null; _hostVote = null; _completionReceived = null;
            _clock.Stop();
        }

        /// <summary>
        /// Length-prefixed UTF-8 text: a four-byte byte count followed by the bytes; null is
        /// written as an empty string, and text over the limit or not encodable throws.
        /// </summary>
        static void WriteText(NetworkWriter writer, string value, int maxBytes)
        {
            if (value == null) value = "";
            // The character count is tested first because it is cheap and can never exceed the
            // byte count.
            if (value.Length > maxBytes || Utf8.GetByteCount(value) > maxBytes) throw new InvalidDataException("Chaos Night string is too large");
            byte[] bytes = Utf8.GetBytes(value);
            if (bytes.Length > maxBytes) throw new InvalidDataException("Chaos Night string is too large");
            writer.WriteInt(bytes.Length);
            writer.WriteBytes(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Rejects negative lengths, lengths over the limit and lengths beyond the remaining bytes
        /// before reading, so a bad prefix cannot force a large allocation; invalid UTF-8 throws
        /// from the strict decoder.
        /// </summary>
        static string ReadText(NetworkReader reader, int maxBytes)
        {
            int count = reader.ReadInt();
            if (count < 0 || count > maxBytes || count > reader.Remaining) throw new InvalidDataException("Invalid Chaos Night string length");
            if (count == 0) return "";
            return Utf8.GetString(reader.ReadBytes(count));
        }

        /// <summary>
        /// Hello fields are only bounded here; OnHello decides compatibility and validates the
        /// nonce.
        /// </summary>
        static void WriteHello(NetworkWriter writer, HelloMessage message)
        {
            writer.WriteInt(message.Protocol);
            // Catalog is bounded at MaxCompletionAmountBytes, Version and nonce at 32 bytes.
            WriteText(writer, message.Catalog, MaxCompletionAmountBytes);
            WriteText(writer, message.Version, 32);
            WriteText(writer, message.ClientNonce, 32);
        }
        static HelloMessage ReadHello(NetworkReader reader)
        {
            return new HelloMessage { Protocol = reader.ReadInt(), Catalog = ReadText(reader, MaxCompletionAmountBytes), Version = ReadText(reader, 32), ClientNonce = ReadText(reader, 32) };
        }
        /// <summary>
        /// Writes the accepted flag as one byte, followed by the handshake identity, both nonces
        /// and a reason text of up to 192 bytes.
        /// </summary>
        static void WriteAck(NetworkWriter writer, AckMessage message)
        {
            writer.WriteByte(message.Accepted ? (byte)1 : (byte)0);
            writer.WriteInt(message.Protocol);
            WriteText(writer, message.Catalog, MaxCompletionAmountBytes);
            WriteText(writer, message.Version, 32);
            WriteText(writer, message.ClientNonce, 32);
            WriteText(writer, message.HostNonce, 32);
            WriteText(writer, message.Reason, 192);
        }
        static AckMessage ReadAck(NetworkReader reader)
        {
            var value = new AckMessage();
            byte flag = reader.ReadByte();
            // Only 0 and 1 are accepted so each ack has a single valid encoding.
            if (flag > 1) throw new InvalidDataException("Invalid Chaos Night acceptance flag");
            value.Accepted = flag == 1;
            value.Protocol = reader.ReadInt(); value.Catalog = ReadText(reader, MaxCompletionAmountBytes);
            value.Version = ReadText(reader, 32); value.ClientNonce = ReadText(reader, 32);
            value.HostNonce = ReadText(reader, 32); value.Reason = ReadText(reader, 192);
            return value;
        }
        /// <summary>
        /// Wire order: host nonce, RoomReady byte, payload up to MaxSnapshotBytes.
        /// </summary>
        static void WriteSnapshot(NetworkWriter writer, SnapshotMessage message)
        {
            WriteText(writer, message.HostNonce, 32);
            writer.WriteByte(message.RoomReady ? (byte)1 : (byte)0);
            WriteText(writer, message.Payload, MaxSnapshotBytes);
        }
        /// <summary>
        /// The readiness flag must be 0 or 1.
        /// </summary>
        static SnapshotMessage ReadSnapshot(NetworkReader reader)
        {
            var value = new SnapshotMessage();
            value.HostNonce = ReadText(reader, 32);
            byte flag = reader.ReadByte();
            if (flag > 1) throw new InvalidDataException("Invalid Chaos Night readiness flag");
            value.RoomReady = flag == 1;
            value.Payload = ReadText(reader, MaxSnapshotBytes);
            return value;
        }
        /// <summary>
        /// Vote fields are always written; for plain actions VoteId is 0 and the epoch empty, which
        /// ValidRequest requires.
        /// </summary>
        static void WriteAction(NetworkWriter writer, ActionMessage message)
        {
            WriteText(writer, message.HostNonce, 32);
            writer.WriteInt(message.Sequence); writer.WriteInt(message.Action); writer.WriteInt(message.Index);
            writer.WriteInt(message.VoteId); WriteText(writer, message.VoteEpoch, 32);
        }
        static ActionMessage ReadAction(NetworkReader reader)
        {
            return new ActionMessage { HostNonce = ReadText(reader, 32), Sequence = reader.ReadInt(), Action = reader.ReadInt(), Index = reader.ReadInt(), VoteId = reader.ReadInt(), VoteEpoch = ReadText(reader, 32) };
        }
        /// <summary>
        /// Refuses invalid notices before writing and measures the encoded size from the starting
        /// position against the 512-byte budget.
        /// </summary>
        static void WriteCompletion(NetworkWriter writer, CompletionMessage message)
        {
            if (!ValidCompletion(message.Notice)) throw new InvalidDataException("Invalid Chaos Night completion notice");
            int start = writer.Position;
            var notice = message.Notice;
            WriteText(writer, notice.Session, 32);
            writer.WriteLong(notice.Sequence);
            WriteText(writer, notice.Task, MaxCompletionTaskBytes);
            WriteText(writer, notice.Actor, MaxCompletionActorBytes);
            WriteText(writer, notice.Amount, MaxCompletionAmountBytes);
            writer.WriteByte(notice.Penalty ? (byte)1 : (byte)0);
            if (writer.Position - start > MaxCompletionBytes) throw new InvalidDataException("Completion notice exceeds its wire limit");
        }
        /// <summary>
        /// Reads every field, accepts only 0 or 1 for the penalty flag, then checks the consumed
        /// size and the full notice validity before returning.
        /// </summary>
        static CompletionMessage ReadCompletion(NetworkReader reader)
        {
            int start = reader.Position;
            var notice = new CompletionNotice { Session = ReadText(reader, 32), Sequence = reader.ReadLong(), Task = ReadText(reader, MaxCompletionTaskBytes), Actor = ReadText(reader, MaxCompletionActorBytes), Amount = ReadText(reader, MaxCompletionAmountBytes) };
            byte penalty = reader.ReadByte();
            if (penalty > 1) throw new InvalidDataException("Invalid Chaos Night completion flag");
            notice.Penalty = penalty == 1;
            if (reader.Position - start > MaxCompletionBytes || !ValidCompletion(notice)) throw new InvalidDataException("Invalid Chaos Night completion notice");
            return new CompletionMessage { Notice = notice };
        }

        /// <summary>
        /// No byte-order mark, and throwOnInvalidBytes makes both encoding and decoding throw on
        /// invalid input instead of substituting characters.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Host-side event for validated bail acknowledgements, using the same lock-free
        /// subscription loop.
        /// </summary>
        internal event Action<NetworkConnectionToClient, BailContinue> BailContinueRequested { add { Action<NetworkConnectionToClient, BailContinue> current, next; do { current = _bailContinueRequested; next = (Action<NetworkConnectionToClient, BailContinue>)Delegate.Combine(current, value); } while (System.Threading.Interlocked.CompareExchange(ref _bailContinueRequested, next, current) != current); } remove { Action<NetworkConnectionToClient, BailContinue> current, next; do { current = _bailContinueRequested; next = (Action<NetworkConnectionToClient, BailContinue>)Delegate.Remove(current, value); } while (System.Threading.Interlocked.CompareExchange(ref _bailContinueRequested, next, current) != current); } }
        /// <summary>
        /// Server-only handler; guests send but never receive this message.
        /// </summary>
        void InitializeBailChannel()
        {
            _serializers.Add(new OwnedSerializer<BailContinue>(WriteBailContinue, ReadBailContinue));
            _bailContinueHandler = new OwnedHandler<BailContinue>(OnBailContinue, null);
        }
        void DisposeBailChannel()
        {
            if (_bailContinueHandler != null) _bailContinueHandler.Dispose();
            _bailContinueRequested = null;
        }
        /// <summary>
        /// Sent through NetworkClient on both roles; on the host it travels over the local
        /// connection, which GunPeerAllowed admits.
        /// </summary>
        internal bool RequestBailContinue(long requestId, long revision)
        {
            if (!ReadyForChaos || requestId <= 0 || revision <= 0) return false;
            var r = new BailContinue { HostNonce = NetworkServer.active ? _hostNonce : _acceptedHostNonce, RequestId = requestId, Revision = revision };
            try { NetworkClient.Send(r); return true; }
            catch (Exception e) { Log("bail-send", "Bail acknowledgement delayed: " + e.GetType().Name); return false; }
        }
        /// <summary>
        /// Requires an allowed peer, the current host nonce and valid ids before raising the event.
        /// </summary>
        void OnBailContinue(NetworkConnectionToClient connection, BailContinue request)
        {
            if (!GunPeerAllowed(connection) || request.HostNonce != _hostNonce || !ValidBailContinue(request)) return;
            var h = _bailContinueRequested; if (h != null) h(connection, request);
        }
        /// <summary>
        /// Ids must lie strictly between 0 and long.MaxValue.
        /// </summary>
        static bool ValidBailContinue(BailContinue request) { return ValidNonce(request.HostNonce) && request.RequestId > 0 && request.Revision > 0 && request.RequestId < long.MaxValue && request.Revision < long.MaxValue; }
        static void WriteBailContinue(NetworkWriter writer, BailContinue value) { if (!ValidBailContinue(value)) throw new InvalidDataException("Invalid bail acknowledgement."); WriteText(writer, value.HostNonce, 32); writer.WriteLong(value.RequestId); writer.WriteLong(value.Revision); }
        static BailContinue ReadBailContinue(NetworkReader reader) { var v = new BailContinue { HostNonce = ReadText(reader, 32), RequestId = reader.ReadLong(), Revision = reader.ReadLong() }; if (!ValidBailContinue(v)) throw new InvalidDataException("Invalid bail acknowledgement."); return v; }

        /// <summary>
        /// Statistics events: queries on the host, views and settlements on guests.
        /// </summary>
        public event Action<StatsQuery, NetworkConnectionToClient> StatsQueryReceived { add { Action<StatsQuery, NetworkConnectionToClient> c, n; do { c = _statsQueryReceived; n = (Action<StatsQuery, NetworkConnectionToClient>)Delegate.Combine(c, value); } while (System.Threading.Interlocked.CompareExchange(ref _statsQueryReceived, n, c) != c); } remove { Action<StatsQuery, NetworkConnectionToClient> c, n; do { c = _statsQueryReceived; n = (Action<StatsQuery, NetworkConnectionToClient>)Delegate.Remove(c, value); } while (System.Threading.Interlocked.CompareExchange(ref _statsQueryReceived, n, c) != c); } }
        public event Action<StatsView> StatsViewReceived { add { Action<StatsView> c, n; do { c = _statsViewReceived; n = (Action<StatsView>)Delegate.Combine(c, value); } while (System.Threading.Interlocked.CompareExchange(ref _statsViewReceived, n, c) != c); } remove { Action<StatsView> c, n; do { c = _statsViewReceived; n = (Action<StatsView>)Delegate.Remove(c, value); } while (System.Threading.Interlocked.CompareExchange(ref _statsViewReceived, n, c) != c); } }
        public event Action<StatsSettlement> StatsPaidReceived { add { Action<StatsSettlement> c, n; do { c = _statsPaidReceived; n = (Action<StatsSettlement>)Delegate.Combine(c, value); } while (System.Threading.Interlocked.CompareExchange(ref _statsPaidReceived, n, c) != c); } remove { Action<StatsSettlement> c, n; do { c = _statsPaidReceived; n = (Action<StatsSettlement>)Delegate.Remove(c, value); } while (System.Threading.Interlocked.CompareExchange(ref _statsPaidReceived, n, c) != c); } }
        /// <summary>
        /// The nonce that scopes statistics: the host's own session nonce or the guest's accepted
        /// host nonce.
        /// </summary>
        public string StatsStream { get { return NetworkServer.active ? _hostNonce : _acceptedHostNonce; } }

        /// <summary>
        /// Query handling is server-only; reply and paid handling are client-only.
        /// </summary>
        void InitializeStatsChannel()
        {
            _serializers.Add(new OwnedSerializer<StatsQueryMessage>(WriteStatsQuery, ReadStatsQuery));
            _serializers.Add(new OwnedSerializer<StatsReplyMessage>(WriteStatsReply, ReadStatsReply));
            _serializers.Add(new OwnedSerializer<StatsPaidMessage>(WriteStatsPaid, ReadStatsPaid));
            _statsQueryHandler = new OwnedHandler<StatsQueryMessage>(OnStatsQuery, null);
            _statsReplyHandler = new OwnedHandler<StatsReplyMessage>(null, OnStatsReply);
            _statsPaidHandler = new OwnedHandler<StatsPaidMessage>(null, OnStatsPaid);
        }
        /// <summary>
        /// Also drops all rate entries and statistics subscribers.
        /// </summary>
        void DisposeStatsChannel()
        {
            if (_statsQueryHandler != null) _statsQueryHandler.Dispose();
            if (_statsReplyHandler != null) _statsReplyHandler.Dispose();
            if (_statsPaidHandler != null) _statsPaidHandler.Dispose();
            _statsQueryRates.Clear();
            _statsQueryReceived = null; _statsViewReceived = null; _statsPaidReceived = null;
        }
        /// <summary>
        /// Remote peers only: the local connection is refused, unlike GunPeerAllowed.
        /// </summary>
        bool AcceptedStatsPeer(NetworkConnectionToClient connection)
        {
            Peer p;
            return !_disposed && NetworkServer.active && ReadyForChaos && connection != null && !IsLocal(connection) && connection.isAuthenticated && connection.isReady && IsLiveConnection(connection) && _peers.TryGetValue(connection.connectionId, out p) && p.Accepted && ReferenceEquals(p.Connection, connection);
        }
        /// <summary>
        /// Guest-side gate shared by statistics and gun state: the message must carry the accepted
        /// host nonce and arrive while this guest is ready on its current authenticated connection.
        /// </summary>
        bool AcceptedStatsHost(string nonce)
        {
            return !_disposed && !NetworkServer.active && ReadyForChaos && ValidNonce(nonce) && nonce == _acceptedHostNonce && _clientConnection != null && _clientConnection.isAuthenticated && ReferenceEquals(_clientConnection, NetworkClient.connection);
        }
        /// <summary>
        /// Guests may request only host-scope statistics with a positive request id.
        /// </summary>
        public bool RequestStats(StatsQuery query)
        {
            if (query == null || query.Scope != StatsQueryScope.Host || query.RequestId <= 0 || NetworkServer.active || !ReadyForChaos) return false;
            try { NetworkClient.Send(new StatsQueryMessage { HostNonce = _acceptedHostNonce, RequestId = query.RequestId, Player = query.PlayerId }); return true; }
            catch (Exception error) { Log("stats-query", "Statistics request failed: " + error.GetType().Name); return false; }
        }
        /// <summary>
        /// Emits the first query at once and then at most one query per 0.25 seconds per
        /// connection; queries inside the window overwrite one held query, which FlushStatsQueries
        /// later emits.
        /// </summary>
        void OnStatsQuery(NetworkConnectionToClient connection, StatsQueryMessage message)
        {
            if (!AcceptedStatsPeer(connection) || message.HostNonce != _hostNonce || message.RequestId <= 0) return;
            StatsQueryRate rate;
            if (!_statsQueryRates.TryGetValue(connection.connectionId, out rate))
            {
                // At the cap, queries from connections without an entry are dropped.
                if (_statsQueryRates.Count >= MaxPeers) return;
                rate = new StatsQueryRate(); _statsQueryRates[connection.connectionId] = rate;
            }
            double now = Now;
            // The rate window applies only when the entry belongs to this same connection object;
            // a reused id starts fresh.
            if (ReferenceEquals(rate.Connection, connection) && HoldLatestStatsQuery(rate, message, now)) return;
            rate.Connection = connection; rate.Next = now + 0.25; rate.Pending = false; rate.Latest = default(StatsQueryMessage);
            EmitStatsQuery(connection, message);
        }
        /// <summary>
        /// Example: emitted at t=0 sets Next to 0.25; queries at t=0.1 and t=0.2 are held, and only
        /// the t=0.2 one survives.
        /// </summary>
        static bool HoldLatestStatsQuery(StatsQueryRate rate, StatsQueryMessage message, double now)
        {
            if (now >= rate.Next) return false;
            rate.Latest = message; rate.Pending = true;
            return true;
        }
        /// <summary>
        /// Releases the held query once its window has passed and opens the next 0.25 second window
        /// from now.
        /// </summary>
        static bool TakePendingStatsQuery(StatsQueryRate rate, double now, out StatsQueryMessage message)
        {
            message = default(StatsQueryMessage);
            if (!rate.Pending || now < rate.Next) return false;
            message = rate.Latest; rate.Pending = false;
            rate.Latest = default(StatsQueryMessage); rate.Next = now + 0.25;
            return true;
        }
        /// <summary>
        /// Called from Tick, so held queries are released at most once per second; dead connections
        /// are pruned and released queries are emitted after enumeration ends, so the dictionary is
        /// not modified while it is enumerated.
        /// </summary>
        public void FlushStatsQueries()
        {
            if (_disposed || !NetworkServer.active || _statsQueryRates.Count == 0) return;
            double now = Now; List<int> removed = null; List<StatsQueryDelivery> deliveries = null;
            foreach (var entry in _statsQueryRates)
            {
                var rate = entry.Value;
                // Entries whose connection is no longer live are collected for removal.
                if (!IsLiveConnection(rate.Connection)) { if (removed == null) removed = new List<int>(); removed.Add(entry.Key); continue; }
                StatsQueryMessage held;
                if (rate.Pending && now >= rate.Next && AcceptedStatsPeer(rate.Connection) && TakePendingStatsQuery(rate, now, out held))
                {
                    if (deliveries == null) deliveries = new List<StatsQueryDelivery>();
                    deliveries.Add(new StatsQueryDelivery { Connection = rate.Connection, Message = held });
                }
            }
            if (removed != null) foreach (int id in removed) _statsQueryRates.Remove(id);
            if (deliveries != null) foreach (var delivery in deliveries) EmitStatsQuery(delivery.Connection, delivery.Message);
        }
        /// <summary>
        /// Rechecks the peer and nonce because a held query may be emitted after the peer or
        /// session has changed.
        /// </summary>
        void EmitStatsQuery(NetworkConnectionToClient connection, StatsQueryMessage message)
        {
            if (!AcceptedStatsPeer(connection) || message.HostNonce != _hostNonce || message.RequestId <= 0) return;
            var h = _statsQueryReceived; if (h != null) try { h(new StatsQuery { RequestId = message.RequestId, Scope = StatsQueryScope.Host, PlayerId = message.Player }, connection); }
            catch (Exception error) { Log("stats-query-handler", "Statistics query held: " + error.GetType().Name); }
        }
        /// <summary>
        /// The view is validated before sending and encoded as text by ChaosJson.
        /// </summary>
        public void ReplyStats(NetworkConnectionToClient connection, StatsView view)
        {
            if (!AcceptedStatsPeer(connection) || !ValidStatsView(view)) return;
            try { connection.Send(new StatsReplyMessage { HostNonce = _hostNonce, Payload = ChaosJson.Write(view) }); }
            catch (Exception error) { Log("stats-reply-send", "Statistics reply failed: " + error.GetType().Name); }
        }
        /// <summary>
        /// A settlement must belong to the current host stream, or it is not sent.
        /// </summary>
        public void SendStatsPaid(NetworkConnectionToClient connection, StatsSettlement paid)
        {
            if (!AcceptedStatsPeer(connection) || !ValidStatsSettlement(paid) || paid.Stream != _hostNonce) return;
            try { connection.Send(new StatsPaidMessage { HostNonce = _hostNonce, Payload = ChaosJson.Write(paid) }); }
            catch (Exception error) { Log("stats-paid-send", "Paid statistics delivery failed: " + error.GetType().Name); }
        }
        /// <summary>
        /// Bad JSON or an invalid view is logged and ignored; only host-scope views reach
        /// subscribers.
        /// </summary>
        void OnStatsReply(StatsReplyMessage message)
        {
            if (!AcceptedStatsHost(message.HostNonce)) return;
            try { var view = ChaosJson.Read<StatsView>(message.Payload); if (!ValidStatsView(view) || view.Scope != StatsQueryScope.Host) return; var h = _statsViewReceived; if (h != null) h(view); }
            catch (Exception error) { Log("stats-reply-read", "Invalid statistics reply ignored: " + error.GetType().Name); }
        }
        /// <summary>
        /// The settlement's stream must equal the message's host nonce, tying it to this session.
        /// </summary>
        void OnStatsPaid(StatsPaidMessage message)
        {
            if (!AcceptedStatsHost(message.HostNonce)) return;
            try { var paid = ChaosJson.Read<StatsSettlement>(message.Payload); if (!ValidStatsSettlement(paid) || paid.Stream != message.HostNonce) return; var h = _statsPaidReceived; if (h != null) h(paid); }
            catch (Exception error) { Log("stats-paid-read", "Invalid paid statistics ignored: " + error.GetType().Name); }
        }
        /// <summary>
        /// The receipt id must equal the stream, a colon and the sequence in invariant digits, for
        /// example the stream nonce followed by :5 when the sequence is 5. The game must be from 0
        /// to 16, the player name must already be in cleaned form, the bet positive and the payout
        /// non-negative.
        /// </summary>
        internal static bool ValidStatsSettlement(StatsSettlement paid)
        {
            return paid != null && ValidNonce(paid.Stream) && ValidNonce(paid.RunId) && StatsLedger.ValidId(paid.ReceiptId) && paid.ReceiptId == paid.Stream + ":" + paid.Sequence.ToString(CultureInfo.InvariantCulture) && paid.Sequence > 0 && paid.Player != 0 && paid.Game >= 0 && paid.Game < 17 && paid.PlayerName != null && paid.PlayerName == StatsLedger.CleanName(paid.PlayerName) && StatsAmount.IsValid(paid.Bet) && paid.Bet.Mantissa > 0 && StatsAmount.IsValid(paid.Payout) && paid.Payout.Mantissa >= 0;
        }
        /// <summary>
        /// At most 32 players with distinct nonzero ids, one entry per native game type with
        /// distinct ids from 0 to 16, valid totals everywhere, and bounded texts without NUL
        /// characters.
        /// </summary>
        internal static bool ValidStatsView(StatsView view)
        {
            if (view == null || view.RequestId <= 0 || view.Scope < 0 || view.Scope > StatsQueryScope.Player || view.LocalPlayerId == 0 || !StatsText(view.Status, 256) || !StatsText(view.PeriodLabel, 128) || !StatsText(view.PrivacyHint, 256) || view.Players == null || view.Players.Length > 32 || view.Games == null || view.Games.Length != StatsLedger.NativeGameTypes || !ValidStatsTotals(view.Summary)) return false;
            var players = new HashSet<ulong>(); var games = new HashSet<int>();
            // Only the local player's own entry may expose lifetime data.
            foreach (var player in view.Players) { if (player == null || player.Id == 0 || !players.Add(player.Id) || !StatsText(player.Name, MaxCompletionAmountBytes) || (player.LifetimeAvailable && player.Id != view.LocalPlayerId)) return false; }
            foreach (var game in view.Games) { if (game == null || game.GameId < 0 || game.GameId >= 17 || !games.Add(game.GameId) || !StatsText(game.Name, MaxCompletionAmountBytes) || !ValidStatsTotals(game.Totals)) return false; }
            // Player-scoped views may only describe the local player.
            return view.Scope != StatsQueryScope.Player || view.PlayerId == view.LocalPlayerId;
        }
        /// <summary>
        /// Limits characters, not UTF-8 bytes, and refuses embedded NULs; null fails.
        /// </summary>
        static bool StatsText(string value, int max) { return value != null && value.Length <= max && value.IndexOf('\0') < 0; }
        /// <summary>
        /// Counts must add up: with Played 10, Wins 4 and Losses 5, Ties must be 1; BigWins cannot
        /// exceed Wins.
        /// </summary>
        static bool ValidStatsTotals(StatsTotals totals)
        {
            return totals != null && totals.Played >= 0 && totals.Wins >= 0 && totals.Losses >= 0 && totals.Ties >= 0 && totals.Wins <= totals.Played && totals.Losses <= totals.Played - totals.Wins && totals.Ties == totals.Played - totals.Wins - totals.Losses && totals.BigWins >= 0 && totals.BigWins <= totals.Wins && StatsText(totals.Net, MaxCompletionAmountBytes) && StatsText(totals.PositiveNet, MaxCompletionAmountBytes) && StatsText(totals.NegativeNet, MaxCompletionAmountBytes) && StatsText(totals.Wagered, MaxCompletionAmountBytes) && StatsText(totals.Payout, MaxCompletionAmountBytes) && StatsText(totals.BestNetWin, MaxCompletionAmountBytes) && StatsText(totals.LargestBet, MaxCompletionAmountBytes) && StatsText(totals.WinRate, 32) && StatsText(totals.BigWinRate, 32);
        }
        /// <summary>
        /// Statistics messages only bound their text here; receivers validate the decoded content.
        /// </summary>
        static void WriteStatsQuery(NetworkWriter w, StatsQueryMessage m) { WriteText(w, m.HostNonce, 32); w.WriteInt(m.RequestId); w.WriteULong(m.Player); }
        static StatsQueryMessage ReadStatsQuery(NetworkReader r) { return new StatsQueryMessage { HostNonce = ReadText(r, 32), RequestId = r.ReadInt(), Player = r.ReadULong() }; }
        static void WriteStatsReply(NetworkWriter w, StatsReplyMessage m) { WriteText(w, m.HostNonce, 32); WriteText(w, m.Payload, MaxStatsReplyBytes); }
        static StatsReplyMessage ReadStatsReply(NetworkReader r) { return new StatsReplyMessage { HostNonce = ReadText(r, 32), Payload = ReadText(r, MaxStatsReplyBytes) }; }
        static void WriteStatsPaid(NetworkWriter w, StatsPaidMessage m) { WriteText(w, m.HostNonce, 32); WriteText(w, m.Payload, MaxStatsPaidBytes); }
        static StatsPaidMessage ReadStatsPaid(NetworkReader r) { return new StatsPaidMessage { HostNonce = ReadText(r, 32), Payload = ReadText(r, MaxStatsPaidBytes) }; }
        /// <summary>
        /// Byte limits for the JSON payloads of replies and paid notices.
        /// </summary>
        internal const int MaxStatsReplyBytes = 32 * 1024;
        internal const int MaxStatsPaidBytes = 1024;

        /// <summary>
        /// Host's per-guest handshake and rate state, bound to one connection object;
        /// RefreshHostPeers replaces it when the id is reused.
        /// </summary>
        sealed class Peer
        {
            public readonly NetworkConnectionToClient Connection;
            public bool Accepted, Rejected;
            public double NextHello;
            public int LastActionSequence;
            /// <summary>
            /// The bucket starts full, so a new guest may send two requests at once.
            /// </summary>
            public double ActionTokens = 2.0;
            public double LastActionRefill;
            public bool NeedsSnapshot;
            public double NextSnapshot;
            public string ClientNonce = "";
            public Peer(NetworkConnectionToClient connection) { Connection = connection; }
        }

        /// <summary>
        /// Temporarily replaces Mirror's static serializer pair for T and, on Dispose, restores the
        /// previous pair only where this instance's delegates are still installed.
        /// </summary>
        sealed class OwnedSerializer<T> : IDisposable where T : struct, NetworkMessage
        {
            readonly Action<NetworkWriter, T> _oldWriter;
            readonly Func<NetworkReader, T> _oldReader;
            readonly Action<NetworkWriter, T> _writer;
            readonly Func<NetworkReader, T> _reader;

            /// <summary>
            /// The previous delegates are captured before installing, so Dispose can put them back.
            /// </summary>
            public OwnedSerializer(Action<NetworkWriter, T> writer, Func<NetworkReader, T> reader)
            {
                _oldWriter = Writer<T>.write;
                _oldReader = Reader<T>.read;
                _writer = writer;
                _reader = reader;
                Writer<T>.write = writer;
                Reader<T>.read = reader;
            }

            /// <summary>
            /// A slot replaced by other code after installation is left untouched.
            /// </summary>
            public void Dispose()
            {
                if (ReferenceEquals(Writer<T>.write, _writer)) Writer<T>.write = _oldWriter;
                if (ReferenceEquals(Reader<T>.read, _reader)) Reader<T>.read = _oldReader;
            }
        }

        /// <summary>
        /// Rate window for one connection; Latest is meaningful only while Pending is true.
        /// </summary>
        sealed class StatsQueryRate
        {
            public NetworkConnectionToClient Connection;
            public double Next;
            public bool Pending;
            public StatsQueryMessage Latest;
        }
        /// <summary>
        /// Buffers a query collected during enumeration until the loop ends.
        /// </summary>
        sealed class StatsQueryDelivery
        {
            public NetworkConnectionToClient Connection;
            public StatsQueryMessage Message;
        }
        /// <summary>
        /// Handshake reply; ClientNonce echoes the guest's session and HostNonce names the host
        /// session the guest must tag later messages with.
        /// </summary>
        struct AckMessage : NetworkMessage
        {
            public bool Accepted;
            public int Protocol;
            public string Catalog;
            public string Version;
            public string ClientNonce;
            public string HostNonce;
            public string Reason;
        }
        /// <summary>
        /// Guest request; Sequence must increase for each accepted message per client nonce.
        /// </summary>
        struct ActionMessage : NetworkMessage
        {
            public string HostNonce;
            public int Sequence;
            public int Action;
            public int Index;
            public int VoteId;
            public string VoteEpoch;
        }
        /// <summary>
        /// Wraps the notice object; ReadCompletion always creates a new notice.
        /// </summary>
        struct CompletionMessage : NetworkMessage { public CompletionNotice Notice; }
        /// <summary>
        /// First guest message; the host compares all three identity fields exactly.
        /// </summary>
        struct HelloMessage : NetworkMessage
        {
            public int Protocol;
            public string Catalog;
            public string Version;
            public string ClientNonce;
        }
        /// <summary>
        /// Host state push; RoomReady tells the guest whether every ready guest is accepted.
        /// </summary>
        struct SnapshotMessage : NetworkMessage
        {
            public string HostNonce;
            public bool RoomReady;
            public string Payload;
        }
        /// <summary>
        /// Every gun, bail and statistics message carries the session nonce it belongs to.
        /// </summary>
        internal struct GunRequest : NetworkMessage { public string HostNonce; public uint Gun; public int Sequence; public byte Action; }
        internal struct GunState : NetworkMessage { public string HostNonce; public uint Gun; public uint Owner; public int Sequence; public int AcceptedShot; public byte Ammo; public float Reload; }
        internal struct BailContinue : NetworkMessage { public string HostNonce; public long RequestId; public long Revision; }
        internal struct StatsQueryMessage : NetworkMessage { public string HostNonce; public int RequestId; public ulong Player; }
        internal struct StatsReplyMessage : NetworkMessage { public string HostNonce; public string Payload; }
        internal struct StatsPaidMessage : NetworkMessage { public string HostNonce; public string Payload; }

        /// <summary>
        /// Registers one handler for T in Mirror's client or server table and tracks the exact
        /// delegate Mirror stored, so it never reports or removes another owner's handler as its
        /// own.
        /// </summary>
        sealed class OwnedHandler<T> : IDisposable where T : struct, NetworkMessage
        {
            /// <summary>
            /// Mirror's handler dictionaries are read through reflection; if the field is missing,
            /// Ensure reports failure.
            /// </summary>
            static readonly FieldInfo ServerTableField = typeof(NetworkServer).GetField("handlers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            static readonly FieldInfo ClientTableField = typeof(NetworkClient).GetField("handlers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            readonly Action<NetworkConnectionToClient, T> _serverHandler;
            readonly Action<T> _clientHandler;
            readonly ushort _id;
            NetworkMessageDelegate _owned;
            public OwnedHandler(Action<NetworkConnectionToClient, T> serverHandler, Action<T> clientHandler)
            {
                _serverHandler = serverHandler;
                _clientHandler = clientHandler;
                _id = NetworkMessages.GetId<T>();
            }

            /// <summary>
            /// Returns true only when the table entry for this message id is the delegate this
            /// wrapper registered; an entry owned by anything else counts as a conflict and is left
            /// in place.
            /// </summary>
            public bool Ensure()
            {
                try
                {
                    var table = GetTable();
                    if (table == null) return false;
                    NetworkMessageDelegate existing;
                    // Once registered, later calls only confirm that the stored delegate is
                    // unchanged.
                    if (table.TryGetValue(_id, out existing)) return ReferenceEquals(existing, _owned);
                    Type mapped;
                    // Refuses to register when the id is already mapped to a different message
                    // type.
                    if (NetworkMessages.Lookup.TryGetValue(_id, out mapped) && mapped != typeof(T)) return false;
                    // The true argument is Mirror's requireAuthentication flag, so unauthenticated
                    // connections cannot reach these handlers.
                    if (_serverHandler != null) NetworkServer.RegisterHandler(_serverHandler, true);
                    else NetworkClient.RegisterHandler(_clientHandler, true);
                    // The wrapper Mirror stored, not the handler passed in, is what later
                    // ownership checks compare against.
                    if (!table.TryGetValue(_id, out _owned)) return false;
                    return true;
                }
                catch { return false; }
            }

            /// <summary>
            /// Unregisters only if the table still holds this wrapper's delegate.
            /// </summary>
            public void Dispose()
            {
                var table = GetTable();
                RemoveIfOwned(table, _id, _owned, delegate {
                    if (_serverHandler != null) NetworkServer.UnregisterHandler<T>();
                    else NetworkClient.UnregisterHandler<T>();
                });
            }

            internal bool HasServerHandler { get { return _serverHandler != null; } }
            /// <summary>
            /// Calls unregister only when the table exists, this wrapper registered something, and
            /// the current entry is that same delegate.
            /// </summary>
            internal static void RemoveIfOwned(Dictionary<ushort, NetworkMessageDelegate> table, ushort id, NetworkMessageDelegate owned, Action unregister)
            {
                NetworkMessageDelegate current;
                if (table != null && owned != null && table.TryGetValue(id, out current) && ReferenceEquals(current, owned)) unregister();
            }

            /// <summary>
            /// Chooses the server table when a server handler was given, otherwise the client
            /// table.
            /// </summary>
            Dictionary<ushort, NetworkMessageDelegate> GetTable()
            {
                FieldInfo field = _serverHandler != null ? ServerTableField : ClientTableField;
                return field == null ? null : field.GetValue(null) as Dictionary<ushort, NetworkMessageDelegate>;
            }
        }
    }
}
