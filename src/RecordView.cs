/*
 * Styles the columns of a DataGridView from a semicolon-separated spec of pipe-separated entries,
 * whose first part is a data key. Grid column i is matched to spec entry i by position. The keys
 * choose date and number formats, widths, visibility and a fill-width "value" column. A "field"
 * key anywhere in the spec switches the grid to padded, auto-height rows.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using System.Linq;

namespace JalvaRio
{
    public static class RecordView
    {
        /// <summary>
        /// Date-only keys get day.month.year. Four timestamp keys add time, and every other key
        /// returns an empty format.
        /// </summary>
        public static string DateFormat(string key)
        {
            if (key == "date" || key.EndsWith("_date") || key == "valid_until") return "dd.MM.yyyy";
            return new[] { "created_at", "updated_at", "requested_at", "reviewed_at" }.Contains(key) ? "dd.MM.yyyy HH:mm:ss" : "";
        }
        public static bool TryDate(object value, out DateTime date)
        {
            // Parsing uses the invariant culture, so the tr-TR thread culture cannot change how
            // these patterns are read.
            return DateTime.TryParseExact(Convert.ToString(value), new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "dd.MM.yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }
        public static string NumberFormat(string key)
        {
            // Count keys show whole numbers. Quantity-like keys get three decimals unless the key
            // also contains "price": "stock_qty" gives N3, "price_per_ton" gives N2. Everything
            // else gets N2.
            if (new[] { "records", "count", "trips", "unknown_cost_trips", "total_trips", "item_count", "customer_count" }.Contains(key)) return "N0";
            if (key == "qty" || key.Contains("quantity") || key.Contains("stock") || key.EndsWith("_kg") || key.Contains("ton")) return key.Contains("price") ? "N2" : "N3";
            return "N2";
        }
        public static void Configure(DataGridView grid, string specification, bool stableOrder = false)
        {
            // Empty segments are dropped, so a trailing ';' adds no entry.
            string[][] columns = specification.Split(';').Where(s => s.Length > 0).Select(s => s.Split('|')).ToArray();
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // The loop stops at the shorter of the grid columns and the spec entries; extra grid
            // columns keep their defaults.
            for (int index = 0; index < grid.Columns.Count && index < columns.Length; index++)
            {
                DataGridViewColumn column = grid.Columns[index];
                string key = columns[index][0];
                column.MinimumWidth = 70;
                column.SortMode = stableOrder ? DataGridViewColumnSortMode.NotSortable : DataGridViewColumnSortMode.Automatic;
                column.Width = key == "id" ? 70 : key.Contains("date") ? 116 : column.ValueType == typeof(decimal) ? 132 : 165;
                // The base width grows to fit the header text plus a 34px margin. The fixed widths
                // set just below replace it whatever the header length.
                column.Width = Math.Max(column.Width, TextRenderer.MeasureText(column.HeaderText, grid.ColumnHeadersDefaultCellStyle.Font).Width + 34);
                if (key.Contains("description") || key == "notes" || key == "reason" || key == "detail" || key == "value") column.Width = 320;
                if (key == "unit" || key == "currency") column.Width = 100;
                if (key == "product_name" || key == "contact_name") column.Width = 250;
                if (key == "field") column.Width = 220;
                if (key == "name") column.Width = 280;
                if (key == "id") column.Visible = false;
                if (column.ValueType == typeof(decimal))
                {
                    column.DefaultCellStyle.Format = NumberFormat(key);
                    column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    // Each decimal column widens to its widest formatted cell plus 38px, so rows
                    // must already be bound. With no rows, no column widens.
                    foreach (DataGridViewRow viewedRow in grid.Rows)
                        if (decimal.TryParse(Convert.ToString(viewedRow.Cells[index].Value), out decimal amount))
                            column.Width = Math.Max(column.Width, TextRenderer.MeasureText(amount.ToString(NumberFormat(key)), grid.DefaultCellStyle.Font ?? grid.Font).Width + 38);
                }
                if (column.ValueType == typeof(DateTime))
                {
                    column.DefaultCellStyle.Format = DateFormat(key);
                    column.DefaultCellStyle.NullValue = "—";
                    // Timestamp columns get 180px regardless of the earlier width.
                    if (DateFormat(key).Contains("HH")) column.Width = 180;
                }
                if (key == "value")
                {
                    column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    column.MinimumWidth = 300;
                    column.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                }
            }
            // Otherwise, rows keep a fixed height and cells get only horizontal padding.
            if (columns.Any(s => s[0] == "field"))
            {
                grid.AutoSizeRowsMode = Type.GetType("Mono.Runtime") == null ? DataGridViewAutoSizeRowsMode.AllCells : DataGridViewAutoSizeRowsMode.None; // mono's auto-sized rows draw no text
                grid.DefaultCellStyle.Padding = new Padding(12, 9, 12, 9);
            }
            else
            {
                grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                grid.DefaultCellStyle.Padding = new Padding(12, 0, 12, 0);
            }
        }
    }
}
