/*
 * Shows a read-only detail window with a caption and description header, a scrolling grid of value
 * cards, and a footer holding a close button. Each item in data supplies a field label and a value
 * through Json.Text. Items fill the two-column grid left to right, then top to bottom.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace JalvaRio;

public sealed class DetailForm : Form
{
    public DetailForm(string caption, string description, List<Dictionary<string, object>> data)
    {
        Icon = Brand.AppIcon;
        Text = caption;
        Width = 900;
        Height = 740;
        MinimumSize = new Size(680, 480);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10);
        BackColor = Theme.Paper;
        ForeColor = Theme.Ink;
        MinimizeBox = false;

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 68, BackColor = Color.White, Padding = new Padding(24, 12, 24, 12) };
        var close = Theme.Button("Kapat", false);
        close.Dock = DockStyle.Right;
        close.Click += (_, _) => Close();
        footer.Controls.Add(close);
        Controls.Add(footer);
        // Pressing Escape closes the window through this button.
        CancelButton = close;

        var header = new Panel { Dock = DockStyle.Top, Height = 110, Padding = new Padding(26, 16, 26, 12) };
        header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = description, ForeColor = Theme.Muted, Font = new Font("Segoe UI", 10) });
        // The caption label is added after the fill description, so it docks first and claims the
        // top 47 pixels.
        header.Controls.Add(new Label { Dock = DockStyle.Top, Height = 47, Text = caption, Font = new Font("Segoe UI Semibold", 23, FontStyle.Bold), AutoEllipsis = true });
        Controls.Add(header);

        var content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(26, 0, 16, 20) };
        Controls.Add(content);
        // Docking is laid out from the back of the z-order, and Controls.Add places each new
        // control at the back. Bringing content to the front makes it dock last, so it fills only
        // the space left between header and footer.
        content.BringToFront();

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(0, 0, 10, 16)
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        content.Controls.Add(grid);

        for (var i = 0; i < data.Count; i++)
        {
            // Items are placed two per row. With five items the indices map to rows 0,0,1,1,2 and
            // columns 0,1,0,1,0, so RowCount grows to 3, each row fixed at 100 pixels.
            var row = i / 2;
            if (grid.RowCount <= row)
            {
                grid.RowCount = row + 1;
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            }

            // Only left-column cards get a right margin, which forms the gap between the two
            // columns.
            var panel = new SurfacePanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16, 12, 16, 10),
                Margin = new Padding(0, 0, i % 2 == 0 ? 12 : 0, 12)
            };
            var label = new Label { Dock = DockStyle.Top, Height = 24, Text = Json.Text(data[i], "field"), Font = new Font("Segoe UI", 9), ForeColor = Theme.Muted, BackColor = Color.White, AutoEllipsis = true };
            var rawValue = Json.Text(data[i], "value");
            // A read-only TextBox keeps the value selectable and copyable. An empty value shows a
            // dash, and text over 80 characters gets a vertical scroll bar inside the fixed-height
            // card.
            var value = new TextBox
            {
                Dock = DockStyle.Fill,
                Text = rawValue.Length > 0 ? rawValue : "—",
                ReadOnly = true,
                Multiline = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ForeColor = Theme.Ink,
                Font = new Font("Segoe UI Semibold", 11),
                ScrollBars = rawValue.Length > 80 ? ScrollBars.Vertical : ScrollBars.None,
                AccessibleName = label.Text
            };
            // The fill value is added before the top label so the label docks first and the value
            // takes the remaining space.
            panel.Controls.Add(value);
            panel.Controls.Add(label);
            grid.Controls.Add(panel, i % 2, row);
        }
    }
}
