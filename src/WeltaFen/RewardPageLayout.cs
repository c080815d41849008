/*
 * Computes pixel sizes for a seven-column reward grid from the available width, height and item
 * count. In non-calendar mode a 150-unit details panel follows the grid.
 */
using System;

namespace WeltaFen;

internal sealed class RewardPageLayout
{
    internal const float Intro = 44f, Gap = 8f, Padding = 8f, Bottom = 8f, DetailsGap = 12f;
    internal float CellWidth, CellHeight, GridHeight, DetailsTop, DetailsHeight, TotalHeight;
    internal int Rows;

    internal static RewardPageLayout Calculate(float width, float height, int count, bool calendar)
    {
        const float iconRailWidth = 48f;
        var layout = new RewardPageLayout();
        // Ceiling of count/7 with at least one row: 0 to 7 items give 1 row, 8 items give 2.
        layout.Rows = Math.Max(1, (count + 6) / 7);
        layout.DetailsHeight = calendar ? 0 : 150;
        float reservedHeight = 60f + (layout.Rows - 1) * Gap + Bottom +
                                (calendar ? 0f : DetailsGap + layout.DetailsHeight);
        layout.CellWidth = Math.Max(60f, (width - 32f - iconRailWidth) / 7f);
        // Row height is clamped to 80–126 in calendar mode and 72–104 otherwise, however much
        // space remains.
        layout.CellHeight = Math.Max(calendar ? 80 : 72, Math.Min(calendar ? 126 : 104, (height - reservedHeight) / layout.Rows));
        layout.GridHeight = 16f + layout.Rows * layout.CellHeight + (layout.Rows - 1) * Gap;
        layout.DetailsTop = Intro + layout.GridHeight + DetailsGap;
        layout.TotalHeight = Intro + layout.GridHeight + Bottom + (calendar ? 0f : DetailsGap + layout.DetailsHeight);
        return layout;
    }
}
