using System;
using System.Globalization;
using System.Text;

namespace ChaosNight
{
    /// <summary>
    /// Reads the fresh-run form's text. Every method returns false instead of throwing, and the
    /// out values stay zero or null on false.
    /// </summary>
    public static class SessionInput
    {
        private const int MaximumDay = 9999;
        /// <summary>
        /// K, M, B and T multiply by 10^3, 10^6, 10^9 and 10^12, in either case.
        /// </summary>
        private const string Suffixes = "KMBT";

        /// <summary>
        /// Digits only, 1 to 9999, surrounding spaces allowed: "12" is day 12; "0", "1.5", "-3"
        /// and "1e3" are refused.
        /// </summary>
        public static bool TryDay(string text, out int day)
        {
            day = 0;
            int value;
            if (text == null || !int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) || value < 1 || value > MaximumDay) return false;
            day = value;
            return true;
        }

        /// <summary>
        /// Digits with at most one decimal point and an optional suffix, read exactly as decimal
        /// text into a mantissa in [1, 10) and a power of ten: "1.5K" is 1.5 and 3, "0" is 0 and
        /// 0. Signs, separators, exponents and spaces inside are refused.
        /// </summary>
        public static bool TryCash(string text, out double mantissa, out long exponent)
        {
            mantissa = 0; exponent = 0;
            string value = text == null ? "" : text.Trim();
            if (value.Length == 0) return false;
            long shift = 0;
            int suffix = Suffixes.IndexOf(char.ToUpperInvariant(value[value.Length - 1]));
            if (suffix >= 0) { shift = 3L * (suffix + 1); value = value.Substring(0, value.Length - 1); }
            int point = value.IndexOf('.');
            string whole = point < 0 ? value : value.Substring(0, point);
            string digits = whole + (point < 0 ? "" : value.Substring(point + 1));
            if (digits.Length == 0) return false;
            foreach (char symbol in digits) if (symbol < '0' || symbol > '9') return false;
            int first = 0;
            while (first < digits.Length && digits[first] == '0') first++;
            if (first == digits.Length) return true;
            // The first significant digit's place is 10^(whole digits - 1 - leading zeros), so
            // "0.05" gives 5 and -2.
            double read = double.Parse(digits[first] + "." + digits.Substring(first + 1), CultureInfo.InvariantCulture);
            long place = whole.Length - 1L - first + shift;
            // Rounding many nines can carry to 10, for example 9.99999999999999999.
            if (read >= 10) { read /= 10; place++; }
            mantissa = read; exponent = place;
            return true;
        }

        /// <summary>
        /// The quota step in force on the day before day, by the same rule the fresh save uses
        /// (step = (day - 1) / daysBeforeQuota): with 3 days per quota, day 8 gives step 2 for day
        /// 7. Day 1 has no previous day and returns false.
        /// </summary>
        public static bool TryPreviousDayQuotaStep(int day, int daysBeforeQuota, out int completed)
        {
            completed = 0;
            if (day < 2 || day > MaximumDay || daysBeforeQuota <= 0) return false;
            completed = (day - 2) / daysBeforeQuota;
            return true;
        }

        /// <summary>
        /// Writes a non-negative finite amount as text TryCash reads back to the same value, with
        /// the largest suffix that keeps a whole part: 1.5 and 6 give "1.5M", 2 and 13 give
        /// "20T". Powers of ten beyond +-400 lie outside every double and are refused.
        /// </summary>
        public static bool TryCashText(double mantissa, long exponent, out string text)
        {
            text = null;
            if (double.IsNaN(mantissa) || double.IsInfinity(mantissa) || mantissa < 0 || exponent < -400 || exponent > 400) return false;
            if (mantissa == 0) { text = "0"; return true; }
            // The round-trip form gives the shortest digits that read back to this exact double.
            string round = mantissa.ToString("R", CultureInfo.InvariantCulture).ToUpperInvariant();
            int e = round.IndexOf('E');
            long place = exponent + (e < 0 ? 0 : long.Parse(round.Substring(e + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture));
            string body = e < 0 ? round : round.Substring(0, e);
            int point = body.IndexOf('.');
            string digits = body.Replace(".", "");
            // place becomes the count of digits before the decimal point.
            place += point < 0 ? body.Length : point;
            int first = 0;
            while (first < digits.Length - 1 && digits[first] == '0') { first++; place--; }
            digits = digits.Substring(first).TrimEnd('0');
            int suffix = (int)Math.Min(Suffixes.Length, Math.Max(0, (place - 1) / 3));
            place -= 3L * suffix;
            var output = new StringBuilder();
            if (place <= 0) output.Append("0.").Append('0', (int)-place).Append(digits);
            else if (place >= digits.Length) output.Append(digits).Append('0', (int)(place - digits.Length));
            else output.Append(digits, 0, (int)place).Append('.').Append(digits, (int)place, digits.Length - (int)place);
            if (suffix > 0) output.Append(Suffixes[suffix - 1]);
            text = output.ToString();
            return true;
        }
    }
}
