using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ChaosNight
{
    /// <summary>
    /// The host's Chaos state for one native save. It pairs with exactly the native save text it
    /// was written beside: NativeHash is the hash of NativeJson, the native file at that time.
    /// </summary>
    [Serializable]
    public sealed class ChaosCheckpoint
    {
        public int Schema = 1;
        public string NativeSaveName, NativeJson, NativeHash, EngineJson, RulesJson;
        public double QuotaMantissa, CashDeliveryMantissa, AdjustedQuotaMantissa, NativeStartBalanceMantissa;
        public long QuotaExponent, CashDeliveryExponent, AdjustedQuotaExponent, NativeStartBalanceExponent;
        public bool HasCashDeliveryBasis, QuotaAdjusted, DaySuspended, HasNativeBaseline;
        public string DayStartNativeJson, PoliceBailJson, PreDayEngineJson;
        public int DayStartNativeDay, SkippedNativeDay = -1, NativeDays, NativeQuotas;
        public float OriginalDuration;
        public long DayStartTickets = 1, StagedShopSpend, PreDayShopSpend, Revision, NativeStartTickets;
    }

    [Serializable]
    public sealed class ChaosSaveFile { public int Schema = 1; public string Payload, Sha256; }

    /// <summary>
    /// Everything needed to put a save back by hand after a failed reset: the native file as it was
    /// on disk, the live game state and the Chaos checkpoint file's text.
    /// </summary>
    [Serializable]
    public sealed class ChaosRecoveryBackup
    {
        public int Schema = 1;
        public string SaveName, NativePath, NativeJson, LiveNativeJson, CheckpointText;
        public long CreatedUnixSeconds;
    }

    /// <summary>
    /// One checksummed checkpoint file per native save under the config folder, written like the
    /// bail journal: staged, read back, then swapped in with the old file kept as ".previous".
    /// </summary>
    public sealed class ChaosSave
    {
        public const int MaximumBytes = 2 * 1024 * 1024;
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        private readonly string directory;
        public ChaosSave(string configRoot) { directory = Path.Combine(configRoot, "ChaosNight", "saves"); }

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text (64 characters).
        /// </summary>
        public static string Hash(string text) { return HashBytes(Utf8.GetBytes(text)); }
        public static string HashBytes(byte[] bytes)
        {
            byte[] hash; using (SHA256 algorithm = SHA256.Create()) hash = algorithm.ComputeHash(bytes);
            var output = new StringBuilder(64);
            foreach (byte value in hash) output.Append(value.ToString("x2", CultureInfo.InvariantCulture));
            return output.ToString();
        }

        private string PathFor(string saveName)
        {
            // Same rule as the bail journal: a bare file name, so the identity cannot point
            // elsewhere.
            if (string.IsNullOrWhiteSpace(saveName) || saveName != Path.GetFileName(saveName) || saveName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("Invalid Chaos save identity.");
            return Path.Combine(directory, Hash(saveName) + ".json");
        }

        /// <summary>
        /// Returns the checkpoint that pairs with exactly this native save text, the current file
        /// first, then ".previous". Null with a null hold when there is no checkpoint at all; null
        /// with a hold when one exists but none pairs or the file is damaged.
        /// </summary>
        public ChaosCheckpoint Load(string saveName, string nativeJson, out string hold)
        {
            hold = null;
            string path = PathFor(saveName), nativeHash = Hash(nativeJson);
            foreach (string candidate in new[] { path, path + ".previous" })
            {
                if (!File.Exists(candidate)) continue;
                ChaosCheckpoint checkpoint = Read(candidate, saveName);
                if (checkpoint != null && checkpoint.NativeHash == nativeHash) { hold = null; return checkpoint; }
                // The hold names what is wrong with the newest file that exists.
                if (hold == null) hold = checkpoint == null ? "The Chaos checkpoint for this save is damaged, so Chaos stays paused."
                    : "The Chaos checkpoint does not match this save's current file, so Chaos stays paused.";
            }
            return null;
        }

        /// <summary>
        /// Null when the file is oversized, fails its checksum, belongs to another save or does not
        /// agree with its own native text.
        /// </summary>
        private static ChaosCheckpoint Read(string path, string saveName)
        {
            try
            {
                if (new FileInfo(path).Length > MaximumBytes) return null;
                ChaosSaveFile file = ChaosJson.Read<ChaosSaveFile>(File.ReadAllText(path));
                if (file == null || file.Schema != 1 || string.IsNullOrEmpty(file.Payload) || file.Sha256 != Hash(file.Payload)) return null;
                ChaosCheckpoint checkpoint = ChaosJson.Read<ChaosCheckpoint>(file.Payload);
                if (checkpoint == null || checkpoint.Schema != 1 || checkpoint.NativeSaveName != saveName || string.IsNullOrEmpty(checkpoint.NativeJson)
                    || checkpoint.NativeHash != Hash(checkpoint.NativeJson) || string.IsNullOrEmpty(checkpoint.EngineJson)) return null;
                return checkpoint;
            }
            catch (Exception) { return null; }
        }

        public void Write(ChaosCheckpoint checkpoint)
        {
            if (checkpoint == null || checkpoint.Schema != 1 || string.IsNullOrEmpty(checkpoint.NativeJson) || checkpoint.NativeHash != Hash(checkpoint.NativeJson) || string.IsNullOrEmpty(checkpoint.EngineJson))
                throw new InvalidDataException("Invalid Chaos checkpoint.");
            string path = PathFor(checkpoint.NativeSaveName), payload = ChaosJson.Write(checkpoint);
            byte[] bytes = Utf8.GetBytes(ChaosJson.Write(new ChaosSaveFile { Payload = payload, Sha256 = Hash(payload) }));
            if (bytes.Length > MaximumBytes) throw new InvalidDataException("Chaos checkpoint exceeds its limit.");
            Commit(path, bytes);
        }

        /// <summary>
        /// Writes one new backup file into directory before a reset changes anything and returns
        /// its path; any failure throws, so no reset starts without it.
        /// </summary>
        public string CreateRecoveryBackup(string saveName, string nativePath, string liveNativeJson, string directory)
        {
            if (string.IsNullOrEmpty(nativePath) || string.IsNullOrEmpty(liveNativeJson) || string.IsNullOrEmpty(directory)) throw new InvalidDataException("The recovery backup has nothing to keep.");
            string checkpointPath = PathFor(saveName);
            var backup = new ChaosRecoveryBackup
            {
                SaveName = saveName, NativePath = nativePath, LiveNativeJson = liveNativeJson,
                NativeJson = File.Exists(nativePath) ? File.ReadAllText(nativePath) : null,
                CheckpointText = File.Exists(checkpointPath) ? File.ReadAllText(checkpointPath) : null,
                CreatedUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            string payload = ChaosJson.Write(backup);
            byte[] bytes = Utf8.GetBytes(ChaosJson.Write(new ChaosSaveFile { Payload = payload, Sha256 = Hash(payload) }));
            // The name carries the save and time for a person looking for it; the random part
            // keeps two backups in the same second apart.
            string path = Path.Combine(directory, saveName + "-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture) + "-" + System.Guid.NewGuid().ToString("N").Substring(0, 8) + ".json");
            Commit(path, bytes);
            return path;
        }

        /// <summary>
        /// Stages the bytes in a new file, reads them back, then replaces the target (old contents
        /// kept as ".previous") or moves the staged file in, and reads the target back.
        /// </summary>
        private static void Commit(string path, byte[] bytes)
        {
            string folder = Path.GetDirectoryName(path); Directory.CreateDirectory(folder);
            string staging = Path.Combine(folder, System.Guid.NewGuid().ToString("N") + ".pending");
            try
            {
                using (FileStream stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                if (HashBytes(File.ReadAllBytes(staging)) != HashBytes(bytes)) throw new IOException("Chaos save staging readback failed.");
                if (File.Exists(path)) File.Replace(staging, path, path + ".previous"); else File.Move(staging, path);
                if (HashBytes(File.ReadAllBytes(path)) != HashBytes(bytes)) throw new IOException("Chaos save readback failed.");
            }
            finally { if (File.Exists(staging)) File.Delete(staging); }
        }
    }
}
