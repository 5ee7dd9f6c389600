/*
 * Holds the fixed numbers and pure checks for placing and using an item-shop gun purchase point.
 * The placement helpers test ground samples for flatness and run a one-axis box overlap against
 * the sign. The purchase helpers gate a buy and confirm its exact effects, and the pruning helper
 * drops dead entries from a list.
 */
namespace ChaosNight;

using System;
using System.Collections.Generic;
using UnityEngine;

public static class GunShopPolicy
{
  public const long Price = 1;
  public const int MaximumParty = 32;
  public const float MinimumInterval = .3f;
  public const float PurchasePopupSeconds = 3f;
  public const float MaximumDistance = 3.5f;
  public const int MaximumAnchorDepth = 16;
  public const float PlacementRetrySeconds = 2f;
  public const string SignPath = "Model/Signs/SM_Misfortune";
  public const string BusPath = "Model/Base/SM_ItemStoreTruck";
  public const int MaximumBusColliders = 64;
  public const int SupportPoints = 5;
  public const double MinimumGroundNormal = .995;
  public const double MaximumGroundSpread = .04;
  public const float GroundLift = .03f;
  public const float ClearancePadding = .04f;
  public const float BusGap = .08f;

  public static bool TrySupportHeight(IList<double> heights, IList<double> normals, out double highest)
  {
    highest = 0;
    if (heights == null || normals == null || heights.Count != SupportPoints || normals.Count != SupportPoints) return false;
    double low = double.PositiveInfinity, high = double.NegativeInfinity;
    for (int a = 0; a < SupportPoints; ++a)
    {
      // All five normals must lie in 0.995..1, with a small float allowance, and the heights may
      // differ by at most 0.04. Heights of 1.00 and 1.03 pass and return 1.03, while 1.00 and 1.05
      // fail.
      if (!Finite(heights[a]) || !Finite(normals[a]) ||
          normals[a] < MinimumGroundNormal || normals[a] > 1.000001) return false;
      low = Math.Min(low, heights[a]);
      high = Math.Max(high, heights[a]);
    }
    if (high - low > MaximumGroundSpread) return false;
    highest = high;
    return true;
  }

  public static double ProjectedExtent(double axisX, double axisZ, double extentX, double extentZ)
  {
    if (!Finite(axisX) || !Finite(axisZ) || !Finite(extentX) || !Finite(extentZ) ||
        extentX < 0 || extentZ < 0) return double.NaN;
    // Projects the box's extents onto the axis; an axis of (0.6, 0.8) with extents 2 and 1 gives
    // 1.2+0.8=2.0.
    return Math.Abs(axisX) * extentX + Math.Abs(axisZ) * extentZ;
  }

  public static bool OverlapsSignSlice(double lateralCentre, double projectedExtent, double halfWidth)
  {
    // The shapes overlap along this axis when the centre offset is no more than the two widths
    // combined; invalid input counts as no overlap.
    return Finite(lateralCentre) && Finite(projectedExtent) && Finite(halfWidth) &&
      projectedExtent >= 0 && halfWidth > 0 &&
      Math.Abs(lateralCentre) <= projectedExtent + halfWidth;
  }

  public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

  public static bool IsItemShopHierarchy(IList<string> ancestors)
  {
    if (ancestors == null) return false;
    // Only the nearest 16 ancestors are examined.
    for (int a = 0; a < ancestors.Count && a < MaximumAnchorDepth; ++a)
      if (string.Equals(ancestors[a], "ItemShop", System.StringComparison.Ordinal) ||
          string.Equals(ancestors[a], "ItemShop(Clone)", System.StringComparison.Ordinal)) return true;
    return false;
  }

  public static bool CanBuy(
    bool enabled, bool server, bool homeReady, bool senderOwned, bool unlocked,
    long tickets, double distance, float now, float nextAllowed)
  {
    // Every condition must hold: at least Price in tickets, a distance within 3.5 units, and the
    // interval since the last buy elapsed.
    return enabled && server && homeReady && senderOwned && unlocked && tickets >= Price &&
      !double.IsNaN(distance) && !double.IsInfinity(distance) &&
      distance >= 0 && distance <= MaximumDistance &&
      Finite(now) && Finite(nextAllowed) && now >= 0 && nextAllowed >= 0 && now >= nextAllowed;
  }
  /// <summary>
  /// Confirms that the ticket balance dropped by exactly Price, no more and no less.
  /// </summary>
  public static bool ExactCharge(long before, long after) => before >= Price && after >= 0 && before - after == Price;
  public static bool ExactAppend<T>(IList<T> list, int index, T value) where T : class =>
    list != null && index >= 0 && index < list.Count && object.ReferenceEquals(list[index], value);

  public static bool CanPruneCasinoInstances(
    bool enabled, bool server, bool game, bool casino, bool currentItems, bool currentElevator, bool listAvailable)
  {
    return enabled && server && game && casino && currentItems && currentElevator && listAvailable;
  }

  public static int PruneDestroyedInstances<T>(IList<T> list, System.Func<T, bool> isAlive) where T : class
  {
    if (list == null || isAlive == null) return 0;
    int removed = 0;
    // Walking backwards keeps RemoveAt from shifting entries not yet visited; null entries are
    // removed without calling isAlive.
    for (int a = list.Count - 1; a >= 0; --a)
      if (object.ReferenceEquals(list[a], null) || !isAlive(list[a])) { list.RemoveAt(a); ++removed; }
    return removed;
  }

  public static bool Finite(float value)
  {
    return !float.IsNaN(value) && !float.IsInfinity(value);
  }
}
public sealed class ChaosGunShopMarker : MonoBehaviour {}
