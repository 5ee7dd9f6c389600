/*
 * Defines the panic event and the fixed rules for it, so every machine computes the same bubble
 * timing and text from the sequence, the victim and the NPC id alone. Mix scrambles the bits of
 * these inputs, BubbleLine and BubbleStartedAt turn the result into bubble slots, and
 * SafeDestination tests flee points.
 */
using System;

namespace ChaosNight.Core
{
    public sealed class NpcPanicEvent
    {
        public long Sequence;
        public uint Victim;
        public string DeathKey;
        public double StartedAt;
        public double EndsAt;
    }

    public static class NpcPanicPolicy
    {
        public const double Duration = 12d;
        public const double BubbleDuration = 2.35d;
        public const double BubbleInterval = 4.8d;
        public const int MaximumVisibleBubbles = 24;
        public static readonly string[] Lines = { "HE'S GOT A GUN!", "RUN", "PLEASE SAVE ME", "IM TOO YOUNG TO DIE", "PLEASE HELP ME", "I JUST WANT TO LOSE ALL MY MONEY" };

        public static bool ValidEvent(NpcPanicEvent value)
        {
            // Null counts as valid so that it can signal clearing; otherwise the event may last at
            // most Duration.
            return value == null || value.Sequence > 0 && value.Victim != 0 && NpcCombatPolicy.ValidKey(value.DeathKey) && Finite(value.StartedAt) && Finite(value.EndsAt) && value.StartedAt >= 0 && value.EndsAt > value.StartedAt && value.EndsAt - value.StartedAt <= Duration;
        }

        public static bool Active(NpcPanicEvent value, double now)
        {
            // The window opens 2 s before StartedAt and ends just before EndsAt.
            return value != null && ValidEvent(value) && Finite(now) && now >= value.StartedAt - 2d && now < value.EndsAt;
        }

        public static bool RetainsControl(bool disposed, bool npcPresent, bool reactionRecorded)
        {
            return !disposed && npcPresent && reactionRecorded;
        }

        /// <summary>
        /// Each NPC's first bubble comes 0.25 to 3.049 s after the start. Slots then repeat every
        /// 4.8 s, with a bubble in the first 2.35 s of a slot. Each slot has a 55 % chance of
        /// speech, and the line is chosen from the higher digits of the same hash. Example: start
        /// 100 and phase % 2800 = 1000 give a first slot at 101.25, so at now = 106.5 the NPC is in
        /// slot 1, 0.45 s in, and may speak.
        /// </summary>
        public static int BubbleLine(NpcPanicEvent value, uint npcId, double now)
        {
            if (!Active(value, now) || npcId == 0 || npcId == value.Victim) return -1;
            uint phase = Mix((uint)value.Sequence ^ npcId * 2654435761U);
            double first = value.StartedAt + .25d + phase % 2800U / 1000d;
            double local = now - first;
            if (local < 0d) return -1;
            int slot = (int)(local / BubbleInterval);
            if (local - slot * BubbleInterval >= BubbleDuration) return -1;
            uint random = Mix(phase ^ (uint)((slot + 1) * -2048144777));
            if (random % 100U >= 55U) return -1;
            return (int)(random / 100U % (uint)Lines.Length);
        }

        public static double BubbleStartedAt(NpcPanicEvent value, uint npcId, double now)
        {
            if (BubbleLine(value, npcId, now) < 0) return -1d;
            uint phase = Mix((uint)value.Sequence ^ npcId * 2654435761U);
            double first = value.StartedAt + .25d + phase % 2800U / 1000d;
            // Gives the start of the current slot: in the example above, 101.25 + 4.8 = 106.05.
            return first + Math.Floor((now - first) / BubbleInterval) * BubbleInterval;
        }

        public static bool CanSpeak(double started, double previous)
        {
            // A start of -1 from BubbleStartedAt is refused; the tiny tolerance keeps slots
            // exactly 4.8 s apart from failing through rounding.
            return Finite(started) && started >= 0 && (previous < 0 || Finite(previous) && started - previous + .000001d >= BubbleInterval);
        }

        public static double FirstMoveDelay(long sequence, uint npcId)
        {
            // Gives a delay from 0.1 to 1.499 s.
            return .1d + Mix((uint)sequence ^ npcId) % 1400U / 1000d;
        }

        public static bool SafeDestination(double sourceY, double targetY, double sourceThreatDistance, double targetThreatDistance, double travelDistance, bool completePath, bool sameHeightPath)
        {
            // The target must be no more than 1.25 m higher or lower, 2 to 16 m away and at least
            // 1 m farther from the threat than the start.
            return Finite(sourceY) && Finite(targetY) && Finite(sourceThreatDistance) && Finite(targetThreatDistance) && Finite(travelDistance) && completePath && sameHeightPath && Math.Abs(targetY - sourceY) <= 1.25d && travelDistance >= 2d && travelDistance <= 16d && targetThreatDistance >= sourceThreatDistance + 1d;
        }

        private static uint Mix(uint value)
        {
            value ^= value >> 16;
            value *= 0x85ebca6bU;
            value ^= value >> 13;
            value *= 0xc2b2ae35U;
            return value ^ value >> 16;
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
