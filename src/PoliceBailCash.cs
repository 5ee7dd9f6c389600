/*
 * Covers police bail. Fee takes one tenth of the starting cash, and Prepare loads the saved JSON,
 * checks that it is the same save for the day before, and sets its money to what remains. The
 * Harmony patch drops interact input while the plugin's block flag is set.
 */
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace ChaosNight
{
    internal static class PoliceBailCash
    {
        internal static bool Usable(BigNumber value)
        {
            return value >= BigNumber.Zero && value <= BigNumber.MaxValue && !double.IsNaN(value.Mantissa) && !double.IsInfinity(value.Mantissa);
        }

        internal static BigNumber Fee(BigNumber original)
        {
            // Example: 500 gives a fee of 50 and a remainder of 450.
            return original / 10;
        }

        internal static BigNumber Remaining(BigNumber original)
        {
            return original - Fee(original);
        }

        internal static SaveData Prepare(string json, SaveData current, int day, BigNumber original)
        {
            // A save from another name, another seed or a day other than the previous one throws
            // instead of being used.
            SaveData next = JsonUtility.FromJson<SaveData>(json);
            if (next == null || current == null || next.saveName != current.saveName ||
                next.seed != current.seed || next.daysPassed + 1 != day || !Usable(original))
                throw new InvalidDataException("Bail starting progress does not match this saved day.");
            next.SetMoney(Remaining(original));
            // The money is read back so that a value SetMoney does not keep exactly is refused.
            if (next.GetMoney() != Remaining(original))
                throw new InvalidDataException("Native bail cash did not retain its exact value.");
            return next;
        }
    }

    [HarmonyPatch(typeof(InputEvents), "UpdateInteract")]
    internal static class PoliceBailInteractPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(bool __0)
        {
            return !__0 || Plugin.Instance == null || !Plugin.Instance.PoliceBailBlocksInput;
        }
    }
}
