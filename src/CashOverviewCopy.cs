/*
 * Turns a multi-line cash summary into labelled display fields. Parse normalises line endings,
 * matches each line against fixed prefixes and keeps the text after the prefix. Non-empty lines
 * that match no prefix are gathered into the note. Every field starts with placeholder text, so a
 * line missing from the source leaves its default. HasTotals is set only by the target line, and
 * it decides which fallback note is shown.
 */
using System;
using System.Text;

namespace ChaosNight
{
    // Splits the cash summary text into labelled display fields.
    internal sealed class CashOverviewCopy
    {
        /// <summary>
        /// Becomes true only when a "Today's target" line is seen.
        /// </summary>
        internal bool HasTotals;
        internal string Target = "Shown in the casino";
        internal string Cap = "Shown in the casino";
        internal string ChangeLabel = "Chaos cash change";
        internal string Change = "—";
        internal string Penalties = "—";
        internal string NpcCash = "—";
        internal string Note = "Cash totals appear when you enter the casino.";

        internal static CashOverviewCopy Parse(string source)
        {
            CashOverviewCopy result = new CashOverviewCopy();
            // Null or empty input returns all defaults, with HasTotals false.
            if (string.IsNullOrEmpty(source)) return result;

            // Converting "\r\n" before lone '\r' keeps each Windows line break from turning into
            // two.
            string[] lines = source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            StringBuilder rest = new StringBuilder();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // Prefixes match ordinally and case-sensitively, and a later line with the same
                // prefix overwrites the earlier value.
                if (line.StartsWith("Today's target: ", StringComparison.Ordinal))
                {
                    result.Target = line.Substring("Today's target: ".Length);
                    result.HasTotals = true;
                }
                else if (line.StartsWith("Daily casino-bonus cap: ", StringComparison.Ordinal))
                {
                    result.Cap = line.Substring("Daily casino-bonus cap: ".Length);
                }
                else if (line.StartsWith("Chaos cash change: ", StringComparison.Ordinal))
                {
                    result.Change = line.Substring("Chaos cash change: ".Length);
                }
                else if (line.StartsWith("Earlier bonuses: ", StringComparison.Ordinal))
                {
                    // Earlier bonuses take the place of the cash change, under their own label.
                    result.ChangeLabel = "Earlier bonuses";
                    result.Change = line.Substring("Earlier bonuses: ".Length);
                }
                else if (line.StartsWith("Risk penalties paid: ", StringComparison.Ordinal))
                {
                    result.Penalties = line.Substring("Risk penalties paid: ".Length);
                }
                else if (line.StartsWith("NPC cash earned: ", StringComparison.Ordinal))
                {
                    result.NpcCash = line.Substring("NPC cash earned: ".Length);
                }
                else if (line.Length > 0)
                {
                    // Unmatched lines are joined by single newlines and blank lines are dropped,
                    // so "A\n\nB" gives the note "A\nB".
                    if (rest.Length > 0) rest.Append('\n');
                    rest.Append(line);
                }
            }

            // Leftover text takes priority over both fixed notes. The bonus-cap note appears only
            // when totals exist and no leftover text remains.
            if (rest.Length > 0)
            {
                result.Note = rest.ToString();
            }
            else if (result.HasTotals)
            {
                result.Note = "Casino winnings and NPC cash are outside the bonus cap.";
            }
            return result;
        }
    }
}
