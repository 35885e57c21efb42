/*
 * Draws a horizontal bar chart of shipment tonnage per product. SetRows groups rows by trimmed,
 * Turkish-uppercased product name, sums tonnage, sorts the totals in descending order, folds
 * everything past the top three into one extra entry and requests a repaint. OnPaint then draws
 * from the cached totals and row count, scaling each bar against the largest total.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace JalvaRio;

public sealed class ShipmentChart : Control
{
    /// <summary>
    /// Holds at most four entries after SetRows, which are drawn top to bottom in this order.
    /// </summary>
    private List<KeyValuePair<string, decimal>> values = new();
    /// <summary>
    /// Counts raw rows before grouping, for the subtitle.
    /// </summary>
    private int count;
    public ShipmentChart()
    {
        BackColor = Theme.Paper;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        AccessibleName = "Son sevkiyatlarda kömür dağılımı";
    }
    public void SetRows(List<Dictionary<string, object?>> rows)
    {
        count = rows.Count;
        // Turkish casing makes "ist" and "İST" fall into the same group; blank names share one
        // labelled group.
        values = rows.GroupBy(r => Json.Text(r, "product_name").Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR")))
            .Select(g => new KeyValuePair<string, decimal>(g.Key.Length == 0 ? "Ürün belirtilmemiş" : g.Key, g.Sum(r => Json.Number(r, "quantity_ton"))))
            .OrderByDescending(p => p.Value).ToList();
        // For example, totals 10, 8, 5, 3, 2 become 10, 8, 5 plus 5, so there are never more rows
        // than OnPaint's four colours.
        if (values.Count > 3)
        {
            var other = values.Skip(3).Sum(v => v.Value);
            values = values.Take(3).ToList(); values.Add(new KeyValuePair<string, decimal>("DİĞER", other));
        }
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        PaintKit.Box(g, new Rectangle(0, 0, Width - 1, Height - 1), Color.White, 12, Theme.Line);
        using var title = new Font("Segoe UI Semibold", 11F, FontStyle.Bold); using var sub = new Font("Segoe UI", 9F);
        PaintKit.Text(g, "Sevkiyat dağılımı", title, Theme.Ink, new Rectangle(20, 12, Width - 40, 26));
        PaintKit.Text(g, $"Son {count} sevkiyat kaydı • Tonaj bazında", sub, Theme.Muted, new Rectangle(20, 39, Width - 40, 20));
        if (!values.Any()) { PaintKit.Text(g, "Dağılım için henüz sevkiyat bulunmuyor.", sub, Theme.Muted, new Rectangle(20, 85, Width - 40, 40)); return; }
        // The floor of 1 keeps zero totals from dividing by zero; rows share the height below the
        // 74px header, capped at 31px each.
        decimal max = Math.Max(1, values.Max(v => v.Value)); int rowHeight = Math.Min(31, (Height - 74) / Math.Max(1, values.Count));
        var colors = new[] { Theme.Amber, Color.FromArgb(59, 123, 137), Color.FromArgb(109, 123, 149), Color.FromArgb(156, 165, 180) };
        for (int i = 0; i < values.Count; i++)
        {
            int y = 69 + i * rowHeight; int labelw = Math.Min(125, Width / 4); int barw = Math.Max(20, Width - labelw - 133);
            PaintKit.Text(g, values[i].Key, sub, Theme.Ink, new Rectangle(20, y, labelw, 23));
            PaintKit.Box(g, new Rectangle(labelw + 30, y + 7, barw, 9), Color.FromArgb(240, 243, 246), 4);
            // With barw 200, value 5 and max 10, w is 100.
            int w = (int)(barw * values[i].Value / max);
            if (w > 0) PaintKit.Box(g, new Rectangle(labelw + 30, y + 7, w, 9), colors[i], 4);
            PaintKit.Text(g, values[i].Value.ToString("N2") + " t", sub, Theme.Ink, new Rectangle(Width - 95, y, 75, 23), TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }
}
