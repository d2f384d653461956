/*
 * Draws a layout thumbnail by splitting the panel count into rows of at most Columns cells and
 * filling each cell as a rounded rectangle. The drawn size depends only on the control's current
 * Bounds, so the preview scales to whatever size layout gives it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;

namespace PelriZa.App.Views
{
    /// <summary>
    /// Lightweight grid preview for the layout picker.
    /// Renders a grid from Columns × PanelCount,
    /// one filled cell per panel.
    /// </summary>
    public class LayoutPreviewControl : Control
    {
        public static readonly StyledProperty<int> ColumnsProperty;
        public static readonly StyledProperty<int> PanelCountProperty;
        public static readonly StyledProperty<IBrush?> FillProperty;
        public static readonly StyledProperty<IBrush?> EmptyFillProperty;

        public int Columns
        {
            get => GetValue(ColumnsProperty);
            set => SetValue(ColumnsProperty, value);
        }

        public int PanelCount
        {
            get => GetValue(PanelCountProperty);
            set => SetValue(PanelCountProperty, value);
        }

        public IBrush? Fill
        {
            get => GetValue(FillProperty);
            set => SetValue(FillProperty, value);
        }

        public IBrush? EmptyFill
        {
            get => GetValue(EmptyFillProperty);
            set => SetValue(EmptyFillProperty, value);
        }

        static LayoutPreviewControl()
        {
            ColumnsProperty = AvaloniaProperty.Register<LayoutPreviewControl, int>(nameof(Columns), 1);
            PanelCountProperty = AvaloniaProperty.Register<LayoutPreviewControl, int>(nameof(PanelCount), 8);
            FillProperty = AvaloniaProperty.Register<LayoutPreviewControl, IBrush?>(nameof(Fill));
            EmptyFillProperty = AvaloniaProperty.Register<LayoutPreviewControl, IBrush?>(nameof(EmptyFill));

            // Changing any of these properties invalidates the visual so Render runs again.
            Visual.AffectsRender<LayoutPreviewControl>(ColumnsProperty, PanelCountProperty, FillProperty, EmptyFillProperty);
        }

        public override void Render(DrawingContext context)
        {
            // Columns is clamped to 1..8 and PanelCount to at least 1, so the divisions below
            // never divide by zero.
            int cols = Math.Clamp(Columns, 1, 8);
            int total = Math.Max(1, PanelCount);
            // For example, 8 panels in 3 columns gives ceil(8/3) = 3 rows of 3, 3 and 2 cells.
            int rows = (int)Math.Ceiling((double)total / cols);

            IBrush fill = Fill ?? Brushes.Gray;

            // Gaps sit only between rows, so there are rows-1 of them, at 2 units each; a height
            // of 100 with 3 rows gives a cell height of (100-4)/3 = 32.
            double totalGap = (rows - 1) * 2;
            double cellH = (Bounds.Height - totalGap) / rows;

            int remaining = total;

            for (int r = 0; r < rows; r++)
            {
                int cellsInRow = Math.Min(remaining, cols);

                double gap = 2;
                // Width is worked out per row, so a shorter last row stretches its cells to fill
                // the full width.
                double cellW = (Bounds.Width - (cellsInRow - 1) * gap) / cellsInRow;

                double cellY = r * (cellH + gap);

                for (int c = 0; c < cellsInRow; c++)
                {
                    var rect = new Rect(c * (cellW + gap), cellY, cellW, cellH);
                    // Each cell is drawn with corner radius 2 and no outline pen.
                    context.DrawRectangle(fill, null, rect, 2, 2);
                }

                remaining -= cellsInRow;
            }
        }
    }
}
