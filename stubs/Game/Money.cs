// Stand-in for the host game's money types: BigNumber, MoneyManager, ChangeType, MoneyFormatter, MoneyDisplayAndFeedbacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Mirror;

[Serializable]
public struct BigNumber : IEquatable<BigNumber>, IComparable<BigNumber>
{
    public double Mantissa;
    public long Exponent;

    public static readonly BigNumber Zero = new BigNumber(0, 0);
    public static readonly BigNumber MaxValue = new BigNumber(double.MaxValue);

    /// <summary>Value is mantissa * 10^exponent, kept with 1 &lt;= |mantissa| &lt; 10 (or 0).</summary>
    public BigNumber(double mantissa, long exponent)
    {
        Mantissa = mantissa; Exponent = exponent;
        if (mantissa == 0 || double.IsNaN(mantissa) || double.IsInfinity(mantissa)) { if (mantissa == 0) Exponent = 0; return; }
        int shift = (int)Math.Floor(Math.Log10(Math.Abs(mantissa)));
        Mantissa = shift >= 0 ? mantissa / Math.Pow(10, shift) : mantissa * Math.Pow(10, -shift); Exponent = exponent + shift;
        if (Math.Abs(Mantissa) >= 10) { Mantissa /= 10; Exponent++; }
        else if (Math.Abs(Mantissa) < 1) { Mantissa *= 10; Exponent--; }
    }
    public BigNumber(double value) : this(value, 0) { }

    public static BigNumber FromDouble(double value) { return new BigNumber(value); }
    public static implicit operator BigNumber(long value) { return new BigNumber(value); }
    public static implicit operator BigNumber(double value) { return new BigNumber(value); }

    public double ToDouble() { return Mantissa * Math.Pow(10, Exponent); }
    public long ToLong()
    {
        double value = ToDouble();
        if (double.IsNaN(value)) return 0;
        if (value >= long.MaxValue) return long.MaxValue;
        if (value <= long.MinValue) return long.MinValue;
        return (long)Math.Round(value);
    }

    /// <summary>Writes the save triple: the whole value as a long, the mantissa and the exponent.</summary>
    public void WriteSave(out long value, out double mantissa, out long exponent)
    {
        value = ToLong(); mantissa = Mantissa; exponent = Exponent;
    }

    public static BigNumber Parse(string text)
    {
        double value;
        return double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value) ? new BigNumber(value) : Zero;
    }

    public static BigNumber Max(BigNumber a, BigNumber b) { return a >= b ? a : b; }
    public static BigNumber Min(BigNumber a, BigNumber b) { return a <= b ? a : b; }

    public static BigNumber operator +(BigNumber a, BigNumber b)
    {
        if (a.Mantissa == 0) return b;
        if (b.Mantissa == 0) return a;
        if (a.Exponent < b.Exponent) { BigNumber t = a; a = b; b = t; }
        long gap = a.Exponent - b.Exponent;
        if (gap > 17) return a;
        return new BigNumber(a.Mantissa * Math.Pow(10, gap) + b.Mantissa, b.Exponent);
    }
    public static BigNumber operator -(BigNumber a) { return new BigNumber(-a.Mantissa, a.Exponent); }
    public static BigNumber operator -(BigNumber a, BigNumber b) { return a + -b; }
    public static BigNumber operator *(BigNumber a, BigNumber b) { return a.Mantissa == 0 || b.Mantissa == 0 ? Zero : new BigNumber(a.Mantissa * b.Mantissa, a.Exponent + b.Exponent); }
    public static BigNumber operator /(BigNumber a, BigNumber b)
    {
        if (b.Mantissa == 0) throw new DivideByZeroException();
        return a.Mantissa == 0 ? Zero : new BigNumber(a.Mantissa / b.Mantissa, a.Exponent - b.Exponent);
    }

    public int CompareTo(BigNumber other)
    {
        int sign = Math.Sign(Mantissa), otherSign = Math.Sign(other.Mantissa);
        if (sign != otherSign) return sign.CompareTo(otherSign);
        if (sign == 0) return 0;
        if (Exponent != other.Exponent) return sign * Exponent.CompareTo(other.Exponent);
        return Mantissa.CompareTo(other.Mantissa);
    }
    public static bool operator <(BigNumber a, BigNumber b) { return a.CompareTo(b) < 0; }
    public static bool operator >(BigNumber a, BigNumber b) { return a.CompareTo(b) > 0; }
    public static bool operator <=(BigNumber a, BigNumber b) { return a.CompareTo(b) <= 0; }
    public static bool operator >=(BigNumber a, BigNumber b) { return a.CompareTo(b) >= 0; }
    public static bool operator ==(BigNumber a, BigNumber b) { return a.Equals(b); }
    public static bool operator !=(BigNumber a, BigNumber b) { return !a.Equals(b); }
    public bool Equals(BigNumber other) { return Mantissa == other.Mantissa && (Mantissa == 0 || Exponent == other.Exponent); }
    public override bool Equals(object obj) { return obj is BigNumber && Equals((BigNumber)obj); }
    public override int GetHashCode() { return Mantissa == 0 ? 0 : Mantissa.GetHashCode() ^ Exponent.GetHashCode(); }
    public override string ToString()
    {
        return Exponent < 15 && Exponent > -15 ? ToDouble().ToString("0.##", CultureInfo.InvariantCulture)
            : Mantissa.ToString("0.###", CultureInfo.InvariantCulture) + "e" + Exponent.ToString(CultureInfo.InvariantCulture);
    }
}

public enum ChangeType { GAMBLE, CHEAT, LOSS }

public static class MoneyFormatter
{
    private static readonly string[] Suffixes = { "", "K", "M", "B", "T" };

    /// <summary>"$" and the amount; amounts of a thousand and more are shortened with K/M/B/T or an exponent.</summary>
    public static string FormatWithDollar(BigNumber amount, bool showDecimals)
    {
        string sign = amount < BigNumber.Zero ? "-" : "";
        BigNumber value = amount < BigNumber.Zero ? -amount : amount;
        if (value.Exponent < 3) return sign + "$" + value.ToDouble().ToString(showDecimals ? "#,0.00" : "#,0", CultureInfo.InvariantCulture);
        long group = value.Exponent / 3;
        double shown = value.Mantissa * Math.Pow(10, value.Exponent % 3);
        string text = shown.ToString("0.##", CultureInfo.InvariantCulture);
        return sign + "$" + (group < Suffixes.Length ? text + Suffixes[group] : value.Mantissa.ToString("0.##", CultureInfo.InvariantCulture) + "e" + value.Exponent);
    }
}

/// <summary>The shared team balance and tickets, with the day-start copies used by a retry.</summary>
public class MoneyManager : Extensions.NetworkSingleton<MoneyManager>
{
    [SyncVar] public double _balanceM;
    [SyncVar] public long _balanceE;
    [SyncVar] public long ticketBalance;
    [SyncVar] public double _dayStartBalanceM;
    [SyncVar] public long _dayStartBalanceE;
    [SyncVar] public long dayStartTicketBalance;

    public BigNumber balance { get { return new BigNumber(_balanceM, _balanceE); } }
    public BigNumber dayStartBalance { get { return new BigNumber(_dayStartBalanceM, _dayStartBalanceE); } }

    /// <summary>
    /// Setting one of these only assigns the field. A Mirror-woven Network property for a [SyncVar]
    /// would also mark the variable dirty, so that clients get the new value.
    /// </summary>
    public double Network_balanceM { get { return _balanceM; } set { _balanceM = value; } }
    public long Network_balanceE { get { return _balanceE; } set { _balanceE = value; } }
    public long NetworkticketBalance { get { return ticketBalance; } set { ticketBalance = value; } }
    public double Network_dayStartBalanceM { get { return _dayStartBalanceM; } set { _dayStartBalanceM = value; } }
    public long Network_dayStartBalanceE { get { return _dayStartBalanceE; } set { _dayStartBalanceE = value; } }
    public long NetworkdayStartTicketBalance { get { return dayStartTicketBalance; } set { dayStartTicketBalance = value; } }

    public void ServerSetBalance(BigNumber value) { Network_balanceM = value.Mantissa; Network_balanceE = value.Exponent; }

    /// <summary>Adds amount to the balance; a change that would leave it below zero is refused.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryChangeBalance(BigNumber amount, PlayerProfile changer, ChangeType changeType)
    {
        BigNumber next = balance + amount;
        if (next < BigNumber.Zero) return false;
        ServerSetBalance(next);
        return true;
    }

    /// <summary>Adds amount to the tickets; a change that would leave them below zero is refused.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryChangeTicketBalance(long amount)
    {
        if (amount < 0 && ticketBalance + amount < 0) return false;
        NetworkticketBalance = ticketBalance + amount;
        return true;
    }

    public void SetDayStartBalance()
    {
        Network_dayStartBalanceM = _balanceM; Network_dayStartBalanceE = _balanceE;
        NetworkdayStartTicketBalance = ticketBalance;
    }
}

/// <summary>Per-player profit of the run, shown by the money display.</summary>
public class MoneyDisplayAndFeedbacks : Extensions.NetworkSingleton<MoneyDisplayAndFeedbacks>
{
    private readonly Dictionary<ulong, BigNumber> profitHistory = new Dictionary<ulong, BigNumber>();

    public Dictionary<ulong, BigNumber> GetProfitHistorySnapshot() { return new Dictionary<ulong, BigNumber>(profitHistory); }
    public void AddProfit(ulong steamId, BigNumber amount)
    {
        BigNumber current;
        profitHistory.TryGetValue(steamId, out current);
        profitHistory[steamId] = current + amount;
    }
    public void ClearProfitHistory() { profitHistory.Clear(); }
}
