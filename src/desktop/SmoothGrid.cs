using System.Windows.Forms;
namespace JalvaRio;
public sealed class SmoothGrid : DataGridView { public SmoothGrid() { DoubleBuffered = true; } }
