/*
 * Fixed grid sizes and pure arithmetic for the five-column wardrobe: mapping expanded slots to
 * native walls and cosmetics, page counts, and the shrink factor for previews.
 */
using System;

namespace ChaosNight
{
    public static class WardrobePolicy
    {
        public const int Rows = 4, Columns = 5, OriginalColumns = 3;
        /// <summary>
        /// 12 native slots, 20 expanded slots and 19 cosmetics per page, since one slot holds
        /// Reset.
        /// </summary>
        public const int NativeSlots = Rows * OriginalColumns, ExpandedSlots = Rows * Columns, CosmeticSlots = ExpandedSlots - 1;
        public const double PreviewScale = .72, HorizontalSpacing = 1.06, VerticalSpacing = 1.04;

        // Columns 0, 2 and 4 are the original walls; columns 1 and 3 are the only additions.
        public static int OriginalIndex(int row, int column)
        {
            // Row 2, column 4 maps to native wall 2 × 3 + 2 = 8.
            if (row < 0 || row >= Rows || column < 0 || column >= Columns || column % 2 != 0) return -1;
            return row * OriginalColumns + column / 2;
        }

        // Native Reset occupies page 0 slot 0; subsequent pages pack wardrobe indices.
        public static int CosmeticIndex(int page, int slot)
        {
            if (page < 0 || slot < 1 || slot >= ExpandedSlots || page > int.MaxValue / CosmeticSlots) return -1;
            // Page 0, slot 1 gives cosmetic 0; page 1, slot 1 gives 19.
            long index = page * (long)CosmeticSlots + slot - 1;
            return index > int.MaxValue ? -1 : (int)index;
        }

        /// <summary>
        /// 19 cosmetics fit one page and 20 need two; zero or fewer still count as one page.
        /// </summary>
        public static int PageCount(int cosmetics) => cosmetics <= 0 ? 1 :
            1 + (cosmetics - 1) / CosmeticSlots;

        public static int ClampPage(int page, int cosmetics) => Math.Max(0, Math.Min(PageCount(cosmetics) - 1, page));

        public static double FitScale(double width, double height, double allowedWidth, double allowedHeight)
        {
            if (!Finite(width) || !Finite(height) || !Finite(allowedWidth) || !Finite(allowedHeight) || width < 0 || height < 0 ||
                allowedWidth <= 0 || allowedHeight <= 0) return 0;
            // Invalid input gives 0, otherwise at most 1; a zero size puts no limit on that axis.
            return Math.Min(1, Math.Min(width > 0 ? allowedWidth / width : 1, height > 0 ? allowedHeight / height : 1));
        }

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
