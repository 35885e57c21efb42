using System.Windows.Forms;
namespace JalvaRio;
public sealed class SmoothGrid : DataGridView { public SmoothGrid() { DoubleBuffered = true; }
    // mono keeps its first painted column (first_col_index) across a rebind: a sideways-scrolled grid bound to fewer columns throws in OnPaint.
    protected override void OnDataSourceChanged(System.EventArgs e) { var f = typeof(DataGridView).GetField("first_col_index", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance); if (f != null) { f.SetValue(this, 0); HorizontalScrollingOffset = 0; HorizontalScrollBar.Value = 0; } base.OnDataSourceChanged(e); } }
