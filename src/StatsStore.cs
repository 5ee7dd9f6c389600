/*
 * Persists StatsState snapshots as a checksummed JSON envelope with a ".previous" backup file. It
 * also defines the data shapes for statistics views, a matcher for pending wager charges, and a
 * background write queue. Write validates and serializes the state, writes a uniquely named
 * pending file, reads it back, then swaps it in with File.Replace or moves an unreadable current
 * file aside. Load tries the main file, then the backup. StatsWriter coalesces snapshots per path,
 * writes them on a thread-pool worker and queues failure messages for the caller to poll.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Mirror;
using Newtonsoft.Json;

namespace ChaosNight
{
    public sealed class StatsStore
    {
        public const int MaximumFileBytes = 2 * 1024 * 1024;
        public const int MaximumPayloadCharacters = 1024 * 1024;
        /// <summary>
        /// No byte-order mark is written, and invalid byte sequences throw during decoding, so a
        /// damaged file fails to load instead of being read with replacement characters.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
        /// <summary>
        /// Types are never taken from the file, nesting is capped at 32 levels, trailing text after
        /// the JSON is an error, and unknown members are ignored.
        /// </summary>
        private static readonly Newtonsoft.Json.JsonSerializerSettings Settings = new Newtonsoft.Json.JsonSerializerSettings
        {
            TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None, MaxDepth = 32, CheckAdditionalContent = true,
            MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore
        };
        private readonly string path;
        public StatsStore(string absolutePath)
        {
            // Requires a rooted path. The check on the next lines then rejects a path that ends in
            // a separator or names only a root.
            if (string.IsNullOrWhiteSpace(absolutePath) || !System.IO.Path.IsPathRooted(absolutePath)) throw new ArgumentException("Statistics store needs an absolute file path.");
            path = System.IO.Path.GetFullPath(absolutePath);
            if (string.IsNullOrEmpty(System.IO.Path.GetFileName(path)) || string.IsNullOrEmpty(System.IO.Path.GetDirectoryName(path))) throw new ArgumentException("Statistics store needs a file, not a directory.");
        }

        public string FilePath { get { return path; } }

        /// <summary>
        /// Returns null only when neither the main file nor the backup exists. If files exist but
        /// neither loads, it throws InvalidDataException carrying both failure reasons.
        /// </summary>
        public StatsState Load(out string reason)
        {
            StatsState state;
            string first;
            if (TryLoad(path, out state, out first)) { reason = "Statistics loaded."; return state; }
            string second;
            if (TryLoad(path + ".previous", out state, out second))
            {
                reason = "Recovered the previous statistics checkpoint; the newest uncommitted settlements may be absent.";
                return state;
            }
            // Existence is checked only after both loads fail, so a damaged main file with no
            // backup still throws instead of looking empty.
            if (!System.IO.File.Exists(path) && !System.IO.File.Exists(path + ".previous")) { reason = "No recorded statistics yet."; return null; }
            reason = "Statistics could not be recovered: " + first + " / " + second;
            throw new System.IO.InvalidDataException(reason);
        }

        /// <summary>
        /// Runs the steps in a fixed order: validate, size-check, write the pending file, verify
        /// it, commit, then verify again. Any failure throws, and the finally block removes the
        /// pending file.
        /// </summary>
        public void Write(StatsState state)
        {
            StatsLedger.Validate(state);
            var payload = Newtonsoft.Json.JsonConvert.SerializeObject(state, Newtonsoft.Json.Formatting.None, Settings);
            if (payload.Length > MaximumPayloadCharacters) throw new System.IO.InvalidDataException("Statistics payload bound reached.");
            var envelope = new StatsFileEnvelope { Payload = payload, Sha256 = Hash(payload) };
            var text = Newtonsoft.Json.JsonConvert.SerializeObject(envelope, Newtonsoft.Json.Formatting.None, Settings);
            var bytes = Utf8.GetBytes(text); if (bytes.Length > MaximumFileBytes) throw new System.IO.InvalidDataException("Statistics file bound reached.");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // A random token combined with FileMode.CreateNew keeps two writers from ever sharing
            // a pending file.
            var token = Guid.NewGuid().ToString("N"); var temp = path + ".pending-" + token;
            var backup = path + ".previous";
            try
            {
                // Flush(true) asks the operating system to push the bytes to disk before the file
                // is renamed into place.
                using (var stream = new System.IO.FileStream(temp, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
                { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                StatsState verified; string verifyReason;
                // The pending file goes through the same parser and Validate call as Load, and its
                // owner, run and revision must match the state being written.
                if (!TryLoad(temp, out verified, out verifyReason) || verified.Owner != state.Owner || verified.RunId != state.RunId || verified.Revision != state.Revision)
                    throw new System.IO.IOException("Statistics write failed readback verification: " + verifyReason);
                if (System.IO.File.Exists(path))
                {
                    StatsState current; string currentReason;
                    if (TryLoad(path, out current, out currentReason))
                    {
                        // A current file that is valid but belongs to another owner is never
                        // overwritten.
                        if (current.Owner != state.Owner) throw new System.IO.InvalidDataException("Statistics store belongs to another local owner.");
                        // Moves the pending file over the main file and keeps the old main file as
                        // the ".previous" backup.
                        System.IO.File.Replace(temp, path, backup, true);
                    }
                    else
                    {
                        // An unreadable main file is renamed with a UTC timestamp and a random
                        // suffix instead of becoming the backup. The existing ".previous" file
                        // therefore stays the last valid checkpoint.
                        var corrupt = path + ".corrupt-" + System.DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff", System.Globalization.CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N");
                        System.IO.File.Move(path, corrupt); System.IO.File.Move(temp, path);
                    }
                }
                else System.IO.File.Move(temp, path);
                // Verifies the committed file itself, not only the pending copy.
                if (!TryLoad(path, out verified, out verifyReason) || verified.Owner != state.Owner || verified.RunId != state.RunId || verified.Revision != state.Revision)
                    throw new System.IO.IOException("Statistics atomic commit could not be verified: " + verifyReason);
            }
            finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
        }

        public void Flush(StatsState state)
        {
            Write(state);
        }

        /// <summary>
        /// Never throws. It reports the innermost exception's message instead.
        /// </summary>
        public bool TryWrite(StatsState state, out string reason)
        {
            try { Write(state); reason = "Statistics saved."; return true; }
            catch (Exception problem) { reason = "Statistics were not saved: " + problem.GetBaseException().Message; return false; }
        }

        /// <summary>
        /// Reads the whole file into one buffer. Empty files and files over 2 MiB are rejected, and
        /// a byte remaining after the expected length means the file grew during the read.
        /// </summary>
        private static bool TryLoad(string candidate, out StatsState state, out string reason)
        {
            state = null; reason = "File is absent.";
            if (!System.IO.File.Exists(candidate)) return false;
            try
            {
                byte[] bytes;
                using (var stream = new System.IO.FileStream(candidate, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    if (stream.Length <= 0 || stream.Length > MaximumFileBytes) throw new System.IO.InvalidDataException("Invalid statistics file size.");
                    bytes = new byte[(int)stream.Length]; int done = 0;
                    while (done < bytes.Length) { var n = stream.Read(bytes, done, bytes.Length - done); if (n == 0) throw new System.IO.EndOfStreamException(); done += n; }
                    if (stream.ReadByte() != -1) throw new System.IO.InvalidDataException("Statistics file changed while being read.");
                }
                var envelope = Newtonsoft.Json.JsonConvert.DeserializeObject<StatsFileEnvelope>(Utf8.GetString(bytes), Settings);
                // ValidHash already demands lowercase hex, so the case-insensitive comparison only
                // has to match the digest recomputed from the payload.
                if (envelope == null || envelope.Schema != 1 || string.IsNullOrEmpty(envelope.Payload) || envelope.Payload.Length > MaximumPayloadCharacters || !ValidHash(envelope.Sha256) || !string.Equals(envelope.Sha256, Hash(envelope.Payload), System.StringComparison.OrdinalIgnoreCase))
                    throw new System.IO.InvalidDataException("Statistics checksum or schema is invalid.");
                var loaded = Newtonsoft.Json.JsonConvert.DeserializeObject<StatsState>(envelope.Payload, Settings);
                // A Validate failure is caught below and becomes the reason, so Load can fall back
                // to the backup.
                StatsLedger.Validate(loaded); state = loaded; reason = "Valid statistics."; return true;
            }
            catch (Exception problem) { reason = problem.GetBaseException().Message; return false; }
        }

        /// <summary>
        /// Produces 64 lowercase hex characters from the SHA-256 digest of the text's UTF-8 bytes.
        /// </summary>
        private static string Hash(string text)
        {
            byte[] hash;
            using (var algorithm = System.Security.Cryptography.SHA256.Create()) hash = algorithm.ComputeHash(Utf8.GetBytes(text));
            var output = new System.Text.StringBuilder(64);
            foreach (var value in hash) output.Append(value.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            return output.ToString();
        }

        private static bool ValidHash(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (var symbol in value)
            {
                if (!((symbol >= '0' && symbol <= '9') || (symbol >= 'a' && symbol <= 'f'))) return false;
            }
            return true;
        }
    }

    [Serializable]
    public sealed class StatsQuery
    {
        public int RequestId;
        public int Scope;
        public ulong PlayerId;
    }

    [Serializable]
    public sealed class StatsPlayerOption
    {
        public ulong Id;
        public string Name;
        public bool LifetimeAvailable;
        public bool CurrentRunAvailable = true;
    }

    [Serializable]
    public sealed class StatsTotals
    {
        public long Played;
        public long Wins;
        public long Losses;
        public long Ties;
        public long BigWins;
        public string Net;
        public string PositiveNet;
        public string NegativeNet;
        public string Wagered;
        public string Payout;
        public string BestNetWin;
        public string LargestBet;
        public string WinRate;
        public string BigWinRate;
    }

    [Serializable]
    public sealed class StatsGameView
    {
        public int GameId;
        public string Name;
        public StatsTotals Totals;
    }

    [Serializable]
    public sealed class StatsView
    {
        public int RequestId;
        public int Scope;
        public ulong PlayerId;
        public ulong LocalPlayerId;
        public string Status;
        public string PeriodLabel;
        public string PrivacyHint;
        public StatsPlayerOption[] Players;
        public StatsTotals Summary;
        public StatsGameView[] Games;
    }

    /// <summary>
    /// Holds bets charged before a result arrives, grouped per player: at most 32 players with at
    /// most 32 charges each.
    /// </summary>
    public sealed class StatsWagers
    {
        private sealed class Charge
        {
            public int Source;
            public int Game;
            public StatsAmount Bet;
        }

        private readonly System.Collections.Generic.Dictionary<ulong, System.Collections.Generic.List<Charge>> charges =
            new System.Collections.Generic.Dictionary<ulong, System.Collections.Generic.List<Charge>>();

        /// <summary>
        /// Returns false without storing anything when the player or source is 0, the game is out
        /// of range, the bet is not positive, or a bound is full.
        /// </summary>
        public bool Add(ulong player, int source, int game, StatsAmount bet)
        {
            if (player == 0 || source == 0 || game < 0 || game >= StatsLedger.NativeGameTypes || !StatsAmount.IsValid(bet) || bet.Mantissa <= 0) return false;
            System.Collections.Generic.List<Charge> list;
            if (!charges.TryGetValue(player, out list))
            {
                if (charges.Count >= StatsLedger.MaximumPlayers) return false;
                list = new System.Collections.Generic.List<Charge>(); charges.Add(player, list);
            }
            if (list.Count >= 32) return false;
            list.Add(new Charge { Source = source, Game = game, Bet = bet }); return true;
        }

        /// <summary>
        /// Sums the matching charges in insertion order and succeeds at the first exact match,
        /// removing only those charges. For example, with charges of 10, 20 and 5, a bet of 30
        /// takes 10 and 20 and leaves 5. A bet of 15 overshoots at 30 and removes nothing.
        /// </summary>
        public bool Consume(ulong player, int source, int game, StatsAmount bet)
        {
            System.Collections.Generic.List<Charge> list;
            if (!StatsAmount.IsValid(bet) || bet.Mantissa <= 0 || !charges.TryGetValue(player, out list)) return false;
            var total = StatsAmount.Zero; var taken = new System.Collections.Generic.List<Charge>();
            for (var index = 0; index < list.Count; index++)
            {
                var charge = list[index];
                if (charge.Source != source || charge.Game != game) continue;
                total = StatsAmount.Add(total, charge.Bet); taken.Add(charge);
                var compare = StatsAmount.Compare(total, bet);
                if (compare > 0) return false;
                if (compare == 0)
                {
                    foreach (var used in taken) list.Remove(used);
                    if (list.Count == 0) charges.Remove(player);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Key removal is deferred because a dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        public void Cancel(int source)
        {
            var removeKeys = new System.Collections.Generic.List<ulong>();
            foreach (var entry in charges)
            {
                entry.Value.RemoveAll(delegate(Charge value) { return value.Source == source; });
                if (entry.Value.Count == 0) removeKeys.Add(entry.Key);
            }
            foreach (var key in removeKeys) charges.Remove(key);
        }

        public void Clear() { charges.Clear(); }
    }

    /// <summary>Serializes bounded statistics snapshots off Unity's main thread while keeping the newest state per store.</summary>
    internal sealed class StatsWriter
    {
        private sealed class Job { public StatsStore Store; public StatsState Snapshot; }
        private readonly object gate = new object();
        /// <summary>
        /// pending keeps only the newest snapshot per path, and order keeps each path's first
        /// enqueue position. Enqueuing a path that is already waiting replaces its snapshot without
        /// adding a second slot.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Job> pending =
            new System.Collections.Generic.Dictionary<string, Job>(System.StringComparer.Ordinal);
        private readonly System.Collections.Generic.Queue<string> order = new System.Collections.Generic.Queue<string>();
        private readonly System.Collections.Generic.Queue<string> errors = new System.Collections.Generic.Queue<string>();
        private readonly System.Threading.ManualResetEvent drained = new System.Threading.ManualResetEvent(true);
        private bool running;

        public bool Enqueue(string path, StatsStore store, StatsState snapshot)
        {
            lock (gate)
            {
                if (!pending.ContainsKey(path))
                {
                    // At most 8 distinct paths may wait. Beyond that the snapshot is refused and
                    // false is returned.
                    if (pending.Count >= 8) return false;
                    order.Enqueue(path);
                }
                pending[path] = new Job { Store = store, Snapshot = snapshot };
                // Only one worker runs at a time. drained stays reset while that worker has work.
                if (!running) { running = true; drained.Reset(); System.Threading.ThreadPool.QueueUserWorkItem(Work); }
                return true;
            }
        }

        /// <summary>
        /// Each job is taken under the lock but written outside it, so Enqueue never waits on disk
        /// I/O. running is cleared under the same lock that Enqueue checks, so a late job either
        /// reaches this worker or starts a new one.
        /// </summary>
        private void Work(object unused)
        {
            while (true)
            {
                Job job;
                string path;
                lock (gate)
                {
                    if (order.Count == 0) { running = false; drained.Set(); return; }
                    path = order.Dequeue(); job = pending[path]; pending.Remove(path);
                }
                string reason;
                if (!job.Store.TryWrite(job.Snapshot, out reason))
                {
                    // Keeps at most 8 failure messages; later ones are dropped until TakeError
                    // drains some.
                    lock (gate) { if (errors.Count < 8) errors.Enqueue(reason); }
                }
            }
        }

        /// <summary>
        /// Returns null when no failure is waiting.
        /// </summary>
        public string TakeError()
        {
            lock (gate) return errors.Count == 0 ? null : errors.Dequeue();
        }

        /// <summary>
        /// Returns true once the worker has emptied the queue within the timeout. It returns
        /// immediately when nothing was ever queued, because the event starts set.
        /// </summary>
        public bool Finish(int milliseconds)
        {
            return drained.WaitOne(milliseconds);
        }
    }
}
