using System;
using System.Reflection;
using System.Windows.Forms;
namespace JalvaRio;
/// <summary>
/// DoubleBuffered is protected on Control, so only a subclass can turn it on to cut repaint
/// flicker.
/// </summary>
public sealed class SmoothGrid : DataGridView { public SmoothGrid() { DoubleBuffered = true; }
 // mono keeps its sideways-scroll column index (first_col_index) when a rebind drops the columns and then paints past their end (ArgumentOutOfRangeException, red X for good); start at the first column again (.NET has no such field)
 protected override void OnDataSourceChanged(EventArgs e) { var first = typeof(DataGridView).GetField("first_col_index", BindingFlags.NonPublic | BindingFlags.Instance); if (first != null) { first.SetValue(this, 0); HorizontalScrollingOffset = 0; HorizontalScrollBar.Value = 0; } base.OnDataSourceChanged(e); } }
