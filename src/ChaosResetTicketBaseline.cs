/*
 * Checks whether a pending save belongs to the current save by name, seed and day count, and
 * computes the ticket total a save should hold on a given day.
 */
using System;

namespace ChaosNight
{
    internal static class ChaosResetTicketBaseline
    {
        internal static bool MatchesPendingRestore(SaveData current, SaveData pending)
        {
            return current != null && pending != null && current.saveName == pending.saveName &&
                current.seed == pending.seed && current.daysPassed == pending.daysPassed;
        }

        /// <summary>
        /// Adds startingTickets, plus dailyTicketReward times day, plus GetTicketReward(i) for i
        /// from 0 to day-2. For example, day 3 with 10 starting tickets, a daily reward of 5 and
        /// rewards of 2 and 4 gives 10+15+6 = 31. Negative grants or missing settings throw, and
        /// the checked sums throw OverflowException instead of wrapping.
        /// </summary>
        internal static long ForDay(GameSettings settings, SaveGameRules rules, int day)
        {
            if (settings == null || rules == null || settings.floorData == null || settings.floorData.Count == 0)
                throw new InvalidOperationException("The native ticket schedule is unavailable.");
            if (day < 1 || day > NativeSessionReset.MaximumDay)
                throw new ArgumentOutOfRangeException("day");
            if (rules.startingTickets < 0 || settings.dailyTicketReward < 0)
                throw new InvalidOperationException("The native ticket schedule contains a negative grant.");
            long value = rules.startingTickets;
            value = checked(value + (long)settings.dailyTicketReward * day);
            for (int index = 0; index < day - 1; index = checked(index + 1))
            {
                int reward = settings.GetTicketReward(index);
                if (reward < 0) throw new InvalidOperationException(
                    "The native ticket schedule contains a negative grant.");
                value = checked(value + reward);
            }
            return value;
        }
    }
}
