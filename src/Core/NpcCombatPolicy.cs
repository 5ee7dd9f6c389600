/*
 * Server-side checks for NPC shooting, kept free of Unity types. NpcShotEvidence gathers yes/no
 * facts about a shot, and Eligible requires all of them to be true. TryCameraLine checks that a
 * reported hit point lies close to the aimed ray. StableKey and ValidKey build and check death
 * keys such as "n1/f3/s0", and TryMapSlots assigns those keys to NPC slots. NpcShotGate limits how
 * often each gun may fire.
 */
using System;
using System.Collections.Generic;

namespace ChaosNight.Core
{
    public sealed class NpcShotEvidence
    {
        public bool HostActive, CompatibleRoom, CasinoDay, CurrentConnection, Authenticated, Ready;
        public bool OwnedSpawnedCharacter, HeldSpawnedGun, RegisteredCasinoNpc;
        public bool ValidDirection, ServerRayHitsNpc, WithinRange, ReportedPointMatches;
    }

    public static class NpcCombatPolicy
    {
        public const int MaximumNpcs = 512;
        public const int MaximumFloors = 64;
        public const int MaximumNpcAncestorDepth = 32;
        public const double MaximumCameraOffset = .4d;
        public const double MaximumHitPointError = 1d;

        /// <summary>
        /// A candidate must have a collider not owned by the shooter and a finite, non-negative
        /// distance. An infinite closest distance means nothing was found yet, so any valid
        /// candidate wins. Otherwise a candidate wins if it is closer by more than 0.001, or if it
        /// ties within 0.001 and replaces an NPC with a non-NPC. Example: candidate 5.0005 against
        /// an NPC at 5.0 wins only when the candidate is not an NPC.
        /// </summary>
        public static bool PreferObstruction(bool colliderPresent, bool ownedCollider, double candidateDistance, double closestDistance, bool candidateNpc, bool closestNpc)
        {
            if (!colliderPresent || ownedCollider || !Finite(candidateDistance) || candidateDistance < 0 || double.IsNaN(closestDistance) || closestDistance < 0)
                return false;
            if (double.IsPositiveInfinity(closestDistance)) return true;
            return candidateDistance < closestDistance - .001d || Math.Abs(candidateDistance - closestDistance) <= .001d && closestNpc && !candidateNpc;
        }

        /// <summary>
        /// Checks that a reported point lies along the aimed ray and returns its perpendicular
        /// offset and its distance along the ray. Example: head at the origin, direction (0,0,1),
        /// point (0.3,0,10), range 20 gives a projection of 10 and an offset of 0.3, within 0.4, so
        /// it returns true with distance 10.
        /// </summary>
        public static bool TryCameraLine(double headX, double headY, double headZ, double pointX, double pointY, double pointZ, double dirX, double dirY, double dirZ, double range, out double offsetX, out double offsetY, out double offsetZ, out double distance)
        {
            offsetX = offsetY = offsetZ = distance = 0;
            if (!Finite(headX) || !Finite(headY) || !Finite(headZ) || !Finite(pointX) || !Finite(pointY) || !Finite(pointZ) || !Finite(dirX) || !Finite(dirY) || !Finite(dirZ) || !Finite(range) || range <= 0 || range > 250)
                return false;
            double length = dirX * dirX + dirY * dirY + dirZ * dirZ;
            // The squared length must be 0.81 to 1.21, so the direction's length lies between 0.9
            // and 1.1 before it is normalized.
            if (length < .81d || length > 1.21d) return false;
            length = Math.Sqrt(length);
            dirX /= length; dirY /= length; dirZ /= length;
            double relativeX = pointX - headX, relativeY = pointY - headY, relativeZ = pointZ - headZ;
            double projection = relativeX * dirX + relativeY * dirY + relativeZ * dirZ;
            // The point must lie at least 0.02 in front of the head and no farther than the range
            // plus the allowed offset.
            if (!Finite(projection) || projection < .02d || projection > range + MaximumCameraOffset) return false;
            double offX = relativeX - projection * dirX, offY = relativeY - projection * dirY, offZ = relativeZ - projection * dirZ;
            double offset = offX * offX + offY * offY + offZ * offZ;
            double originDistance = relativeX * relativeX + relativeY * relativeY + relativeZ * relativeZ;
            // Squared values are compared, so no square root is needed for the offset or the
            // distance from the head.
            if (!Finite(offset) || offset > MaximumCameraOffset * MaximumCameraOffset || originDistance > (range + MaximumCameraOffset) * (range + MaximumCameraOffset)) return false;
            offsetX = offX; offsetY = offY; offsetZ = offZ; distance = projection;
            return true;
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        public static bool SuppressNativeQuotaCash(bool ownerPresent, bool disposed, bool nativeSupported, bool serverActive, bool compatible)
        {
            return ownerPresent && !disposed && nativeSupported && serverActive && compatible;
        }

        /// <summary>
        /// Null evidence, or any single false fact, rejects the shot.
        /// </summary>
        public static bool Eligible(NpcShotEvidence proof)
        {
            return proof != null && proof.HostActive && proof.CompatibleRoom && proof.CasinoDay && proof.CurrentConnection && proof.Authenticated && proof.Ready && proof.OwnedSpawnedCharacter && proof.HeldSpawnedGun && proof.RegisteredCasinoNpc && proof.ValidDirection && proof.ServerRayHitsNpc && proof.WithinRange && proof.ReportedPointMatches;
        }

        public static bool ConfirmDeath(bool validatedAttempt, bool serverActive, bool nativeRagdoll, bool alreadyKilled)
        {
            return validatedAttempt && serverActive && nativeRagdoll && !alreadyKilled;
        }

        public static bool ClearDeathEpoch(string token, int deathCount, bool enabled)
        {
            return token != null && token.Length == 0 && deathCount == 0 && !enabled;
        }

        public static bool SameDeathEpoch(string previous, string next)
        {
            // Ordinal comparison; next must be non-empty and at most 128 characters, so two nulls
            // never match.
            return !string.IsNullOrEmpty(next) && next.Length <= 128 && string.Equals(previous, next, StringComparison.Ordinal);
        }

        public static string StableKey(int physicalFloor, int holderNpcOrdinal)
        {
            // Floors run from 1 to 64 and ordinals from 0 to 511; (3, 0) gives "n1/f3/s0", and
            // anything out of range gives null.
            if (physicalFloor < 1 || physicalFloor > MaximumFloors || holderNpcOrdinal < 0 || holderNpcOrdinal >= MaximumNpcs) return null;
            return "n1/f" + physicalFloor.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/s" + holderNpcOrdinal.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool ValidKey(string key)
        {
            // The longest key StableKey can build, "n1/f64/s511", is 11 characters, well inside
            // the 16-character limit.
            if (string.IsNullOrEmpty(key) || key.Length > 16 || !key.StartsWith("n1/f", StringComparison.Ordinal)) return false;
            int separator = key.IndexOf("/s", 4, StringComparison.Ordinal);
            int floor, holder;
            // NumberStyles.None rejects signs and spaces; separator of at least 5 requires at
            // least one floor digit.
            if (separator < 5 || !int.TryParse(key.Substring(4, separator - 4), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out floor) || !int.TryParse(key.Substring(separator + 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out holder)) return false;
            // Rebuilding the key rejects non-canonical forms: "n1/f03/s0" parses as floor 3 but
            // rebuilds as "n1/f3/s0", so it fails.
            return key == StableKey(floor, holder);
        }

        /// <summary>
        /// Each slot's ordinal counts earlier slots with the same holder id, so repeated holders
        /// get 0, 1, 2, and so on. Keys must be unique, and a slot with a previous key must get the
        /// same key again. Example: floors {2,2,2} with holders {7,7,9} give f2/s0 and f2/s1, then
        /// holder 9 gets f2/s0 again, so the call fails. Any failure leaves keys null.
        /// </summary>
        public static bool TryMapSlots(int[] floors, int[] holders, bool[] configured, string[] previous, out string[] keys)
        {
            keys = null;
            if (floors == null || holders == null || configured == null || previous == null || floors.Length > MaximumNpcs || holders.Length != floors.Length || configured.Length != floors.Length || previous.Length != floors.Length) return false;
            string[] result = new string[floors.Length];
            Dictionary<int, int> ordinals = new Dictionary<int, int>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int slot = 0; slot < floors.Length; slot++)
            {
                if (!configured[slot] || holders[slot] == 0) return false;
                int ordinal;
                ordinals.TryGetValue(holders[slot], out ordinal);
                ordinals[holders[slot]] = ordinal + 1;
                string key = StableKey(floors[slot], ordinal);
                if (key == null || !seen.Add(key) || (previous[slot] != null && previous[slot] != key)) return false;
                result[slot] = key;
            }
            keys = result;
            return true;
        }
    }

    public sealed class NpcShotGate
    {
        /// <summary>
        /// Host time of the last accepted shot for each gun id.
        /// </summary>
        private readonly Dictionary<int, double> lastShot = new Dictionary<int, double>();

        public bool TryAccept(int gunId, double hostTime, double nativeCooldown)
        {
            if (gunId == 0 || double.IsNaN(hostTime) || double.IsInfinity(hostTime) || hostTime < 0 || double.IsNaN(nativeCooldown) || double.IsInfinity(nativeCooldown) || nativeCooldown < 0 || nativeCooldown > 60) return false;
            double previous;
            if (lastShot.TryGetValue(gunId, out previous))
            {
                // Time must move forward by at least the larger of 0.05 and the cooldown; with a
                // cooldown of 0.2, a shot at 10.0 blocks 10.1 but allows 10.25, and rejected shots
                // do not update the time.
                if (hostTime <= previous || hostTime - previous < Math.Max(.05d, nativeCooldown)) return false;
            }
            else if (lastShot.Count >= 512)
            {
                // Once 512 guns are tracked, guns not yet tracked are refused until Remove or
                // Clear frees room.
                return false;
            }
            lastShot[gunId] = hostTime;
            return true;
        }

        public void Remove(int gunId)
        {
            lastShot.Remove(gunId);
        }

        public void Clear()
        {
            lastShot.Clear();
        }
    }
}
