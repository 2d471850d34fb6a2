using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace BravaRex.Common
{
    /// <summary>
    /// Reads and writes the rows of one table of the dump and simulation files: a header row of the
    /// public property names of T, then a row an item, each cell between bars: |Id|Value|.
    /// </summary>
    public static class TableReader<T> where T : new()
    {
        private static readonly PropertyInfo[] Columns = typeof(T)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite)
            .ToArray();

        public static string WriteItems(IList<T> items)
        {
            var text = new StringBuilder();
            text.Append("|" + string.Join("|", Columns.Select(c => c.Name)) + "|");
            foreach (var item in items)
            {
                text.Append("\r\n|" + string.Join("|", Columns.Select(c => Convert.ToString(c.GetValue(item, null), CultureInfo.InvariantCulture))) + "|");
            }

            return text.ToString();
        }

        /// <summary>
        /// The items of the first table in the text; lines that are not rows are passed over.
        /// Integer cells may be written in hex with a 0x prefix.
        /// </summary>
        public static List<T> ReadItems(string text)
        {
            var items = new List<T>();
            PropertyInfo[] header = null;
            foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(l => l.Trim()))
            {
                if (line.Length < 2 || line[0] != '|' || line[line.Length - 1] != '|')
                {
                    if (header != null && line.Length > 0)
                    {
                        break;
                    }

                    continue;
                }

                var cells = line.Substring(1, line.Length - 2).Split('|').Select(c => c.Trim()).ToArray();
                if (header == null)
                {
                    header = cells.Select(name => Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))).ToArray();
                    continue;
                }

                var item = new T();
                for (int i = 0; i < header.Length && i < cells.Length; i++)
                {
                    if (header[i] != null)
                    {
                        header[i].SetValue(item, Parse(header[i].PropertyType, cells[i]), null);
                    }
                }

                items.Add(item);
            }

            return items;
        }

        private static object Parse(Type type, string cell)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
            {
                return cell;
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, cell, true);
            }

            if (cell.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && type != typeof(decimal))
            {
                return Convert.ChangeType(ulong.Parse(cell.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
            }

            return Convert.ChangeType(cell, type, CultureInfo.InvariantCulture);
        }
    }
}
