/*
 * Converts a DataTable to semicolon-separated CSV text, header row first, then one line per row,
 * sending every value through Cell for formatting and quoting; Write saves that text to a file.
 */
#nullable disable
using System;
using System.Linq;

namespace JalvaRio;

public static class TableExport
{
    public static string Cell(object value)
    {
        if (value is null || value == DBNull.Value)
        {
            return "\"\"";
        }

        // Numbers use tr-TR formatting (1.5 gives 1,5) and skip the prefix below, so -3 stays -3.
        var numeric = value is decimal or double or float or int or long;
        var text = numeric
            ? Convert.ToString(value, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))!
            : Convert.ToString(value)!;
        var trimmed = text.TrimStart();
        // Text starting with = + - or @ after leading whitespace, or with a tab or line break,
        // gets an apostrophe: =A1 becomes '=A1.
        if (!numeric && trimmed.Length > 0 &&
            ("=+-@".IndexOf(trimmed[0]) >= 0 || text[0] == '\t' || text[0] == '\r' || text[0] == '\n'))
        {
            text = "'" + text;
        }
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    public static string Csv(System.Data.DataTable data)
    {
        var output = new System.Text.StringBuilder();
        output.AppendLine(string.Join(";", data.Columns.Cast<System.Data.DataColumn>().Select(c => Cell(c.ColumnName))));
        foreach (System.Data.DataRow row in data.Rows)
        {
            output.AppendLine(string.Join(";", data.Columns.Cast<System.Data.DataColumn>().Select(c =>
            {
                object value = row[c];
                if (value is DateTime dt)
                {
                    // A missing DateFormat converts to an empty string, which selects the default
                    // format.
                    value = dt.ToString(Convert.ToString(c.ExtendedProperties["DateFormat"]) == ""
                        ? "dd.MM.yyyy HH:mm:ss" : Convert.ToString(c.ExtendedProperties["DateFormat"])!,
                        System.Globalization.CultureInfo.InvariantCulture);
                }
                return Cell(value);
            })));
        }
        return output.ToString();
    }

    /// <summary>
    /// Passing true makes the encoding write a UTF-8 byte-order mark.
    /// </summary>
    public static void Write(string path, System.Data.DataTable data) =>
        System.IO.File.WriteAllText(path, Csv(data), new System.Text.UTF8Encoding(true));
}
