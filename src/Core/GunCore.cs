/*
 * Keeps a gun's magazine authoritative for one bound owner, and mirrors it on the client with
 * prediction. Reserve spends a round and opens a short window in which TakeRoute may claim route
 * flags. Binding a new owner, beginning a reload or completing one discards that open shot.
 * GunClientMagazine subtracts predicted shots from the last accepted snapshot count and times the
 * icon animation of each confirmed spend.
 */
namespace ChaosNight.Core;

using System;
using System.Collections.Generic;

public sealed class GunMagazine
{
  public const int Capacity = 10;
  public const double ReloadSeconds = 1.5;
  public const double ReservationSeconds = 0.45;

  uint shotOwner;
  double shotUntil, nextShot;
  int routes;

  public GunMagazine(int ammo)
  {
    if (ammo < 0 || ammo > Capacity) throw new ArgumentOutOfRangeException(nameof(ammo));
    Ammo = ammo;
  }

  public int Ammo { get; private set; }
  public bool Reloading { get; private set; }
  public double ReloadUntil { get; private set; }
  public double NextShot => nextShot;
  public uint Owner { get; private set; }

  public void Bind(uint owner)
  {
    if (owner == Owner) return;
    CancelReload();
    InvalidateShot();
    Owner = owner;
  }

  public bool Reserve(uint owner, double now, double cooldown)
  {
    if (owner == 0 || owner != Owner || !Finite(now) || !Finite(cooldown) ||
        cooldown < .05 || cooldown > 10 || Reloading || Ammo <= 0 || now < nextShot) return false;
    --Ammo;
    nextShot = now + cooldown;
    shotOwner = owner;
    // The route window is the shorter of 0.45 s and 90% of the cooldown, so it closes before the
    // next shot can be reserved; a cooldown of 0.3 gives a 0.27 s window.
    shotUntil = now + Math.Min(ReservationSeconds, cooldown * .9);
    routes = 0;
    return true;
  }

  public bool TakeRoute(uint owner, double now, int route)
  {
    if (owner == 0 || owner != Owner || owner != shotOwner || !Finite(now) || now > shotUntil ||
        Reloading || (route != 1 && route != 2 && route != 4) || (routes & route) != 0) return false;
    // Once route 4 is held nothing more can be added, so 4 may follow 1 or 2 but never precede
    // them.
    if ((routes & 4) != 0) return false;
    routes |= route;
    return true;
  }

  public bool BeginReload(uint owner, double now)
  {
    if (owner == 0 || owner != Owner || !Finite(now) || Reloading || Ammo >= Capacity) return false;
    Reloading = true;
    ReloadUntil = now + ReloadSeconds;
    InvalidateShot();
    return true;
  }

  public bool CompleteReload(uint owner, double now)
  {
    if (!Reloading || owner == 0 || owner != Owner || !Finite(now) || now < ReloadUntil) return false;
    Ammo = Capacity;
    Reloading = false;
    ReloadUntil = 0;
    InvalidateShot();
    return true;
  }

  public void CancelReload() { Reloading = false; ReloadUntil = 0; }
  public void InvalidateShot() { shotOwner = 0; shotUntil = 0; routes = 0; }
  public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
  public static bool AcceptSequence(int sequence, int previous) => sequence > 0 && sequence > previous;
  /// <summary>
  /// With no pending reload every snapshot passes; otherwise only snapshots at or after the
  /// reload's sequence are accepted.
  /// </summary>
  public static bool AcceptReloadSnapshot(int sequence, int pendingReload) => pendingReload <= 0 || sequence >= pendingReload;

  public static double Motion(double progress, bool reduced) =>
    reduced || !Finite(progress) || progress <= 0 || progress >= 1 ? 0 : Math.Sin(progress * Math.PI);

  /// <summary>
  /// Scale is the screen height over 900, clamped to 0.7..1.5; at 1080 it is 1.2, which gives an
  /// ammo font of round(32.4)=32 and a small font of round(15.6)=16.
  /// </summary>
  public static double HudScale(int height) => Math.Max(.7, Math.Min(1.5, height / 900.0));
  public static int AmmoFont(double scale) => Math.Max(18, (int)Math.Round(27 * scale));
  public static int SmallFont(double scale) => Math.Max(11, (int)Math.Round(13 * scale));
}

public sealed class GunClientMagazine
{
  const int Size = GunMagazine.Capacity;
  public const double SpendSeconds = .34;
  public int Ammo { get; private set; }
  public int AuthoritativeAmmo { get; private set; }
  public int Acknowledged { get; private set; }
  public bool Synced { get; private set; }
  public int PendingCount => pending.Count;
  readonly List<int> pending = new List<int>();
  int minimumSequence;
  readonly double[] spent = new double[Size];

  public GunClientMagazine() { Reset(1); }
  public void Reset(int firstSequence)
  {
    pending.Clear(); ClearSpend(); Ammo = AuthoritativeAmmo = 0; Synced = false; minimumSequence = firstSequence;
  }
  void ClearSpend()
  {
    for (int index = 0; index < spent.Length; ++index) spent[index] = double.NegativeInfinity;
  }
  public bool Predict(int sequence)
  {
    // Prediction needs a first snapshot, a round left, a sequence above the last acknowledged one,
    // and fewer than Capacity outstanding shots.
    if (!Synced || Ammo <= 0 || sequence <= Acknowledged || sequence < minimumSequence ||
        pending.Count >= Size || pending.Contains(sequence)) return false;
    pending.Add(sequence); --Ammo; return true;
  }
  public void CancelPrediction(int sequence) { pending.Remove(sequence); Ammo = Math.Max(0, AuthoritativeAmmo - pending.Count); }
  public bool Snapshot(int sequence, int authoritativeAmmo, int acceptedShot, double now)
  {
    if (sequence <= 0 || sequence < minimumSequence || sequence < Acknowledged ||
        authoritativeAmmo < 0 || authoritativeAmmo > Size || !GunMagazine.Finite(now) ||
        (acceptedShot != 0 && acceptedShot != sequence)) return false;
    bool predictedShotAccepted = acceptedShot != 0 && pending.Contains(acceptedShot);
    // A rise in ammo means a reload, so spend animations are cleared. A drop confirmed for one of
    // our own predicted shots stamps the icon at the new count, so going from 10 to 9 marks icon
    // 9.
    if (authoritativeAmmo > AuthoritativeAmmo) ClearSpend();
    else if (predictedShotAccepted && authoritativeAmmo < AuthoritativeAmmo) spent[authoritativeAmmo] = now;
    Acknowledged = sequence; AuthoritativeAmmo = authoritativeAmmo;
    // Shots at or below the acknowledged sequence are settled; the rest stay predicted and are
    // subtracted again.
    pending.RemoveAll(s => s <= sequence);
    Ammo = Math.Max(0, authoritativeAmmo - pending.Count);
    Synced = true;
    return true;
  }
  public double SpendProgress(int icon, double now)
  {
    if (icon < 0 || icon >= spent.Length || !GunMagazine.Finite(now)) return -1;
    // Unspent icons hold negative infinity, which makes q infinite and returns -1; otherwise q is
    // the 0..1 fraction of the 0.34 s animation.
    double q = (now - spent[icon]) / SpendSeconds;
    return q >= 0 && q < 1 ? q : -1;
  }
}
