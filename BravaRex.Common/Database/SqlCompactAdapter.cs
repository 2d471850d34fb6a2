/*
 * Maps plain objects onto SQLite tables through Mono.Data.Sqlite, over one connection that stays
 * open until Dispose. Columns picks the public, non-indexed read/write properties of storable
 * types, and every public method that touches a table first runs EnsureTable, which creates the
 * table from those properties if it is absent. Values go through Command, which binds them as @p0,
 * @p1 and so on after ToColumn has turned decimals, Guids and DateTimes into invariant text and
 * enums into integers; Select turns them back with FromColumn. Table and column names are
 * double-quoted by Quote. The schema version is kept in SQLite's user_version and set when a file
 * is first created.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Data.Sqlite;

namespace BravaRex.Common.Database
{
    /// <summary>
    /// Stores objects in tables of a SQLite database file: a table's columns are the public
    /// read/write properties of the stored type, and a table is created the first time it is used.
    /// Every value is passed as a parameter.
    /// </summary>
    public sealed class SqlCompactAdapter : IDisposable
    {
        /// <summary>
        /// IsOldDatabase compares the stored user_version with this, and a newly created file is
        /// stamped with it in the constructor.
        /// </summary>
        private const int SchemaVersion = 1;

        private readonly SqliteConnection connection;

        public SqlCompactAdapter(string path, bool createIfMissing = false)
        {
            // Existence is taken before the connection opens, so it tells whether this call made a
            // new database.
            bool existed = File.Exists(path);
            if (!existed && !createIfMissing)
            {
                // With createIfMissing false, a missing file is an error and no connection is
                // opened.
                throw new FileNotFoundException("The database does not exist", path);
            }

            // GetFullPath first, so a bare file name still yields its folder; the folder must
            // exist before SQLite can create the file in it.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            this.connection = new SqliteConnection("Data Source=" + path);
            this.connection.Open();
            if (!existed)
            {
                // A new file gets the current version, so IsOldDatabase is false for it.
                this.Execute("PRAGMA user_version = " + SchemaVersion);
            }
        }

        /// <summary>
        /// Whether the database was written before the schema had a version, and must be made anew.
        /// </summary>
        public bool IsOldDatabase => Convert.ToInt32(this.Scalar("PRAGMA user_version")) < SchemaVersion;

        /// <summary>
        /// Makes the database anew: every table is dropped.
        /// </summary>
        public bool CreateDatabase(string path)
        {
            foreach (var table in this.Tables())
            {
                // Every table that sqlite_master lists is dropped; EnsureTable creates each one
                // again the next time it is used.
                this.Execute("DROP TABLE " + Quote(table));
            }

            // The version is reset to the current one, so IsOldDatabase turns false.
            this.Execute("PRAGMA user_version = " + SchemaVersion);
            return true;
        }

        public List<T> Retrieve<T>(string table) where T : new()
        {
            // No columns means no WHERE clause, so every row is returned.
            return this.Select<T>(table, new string[0], new object[0]);
        }

        /// <summary>
        /// The rows whose columns equal the values given.
        /// </summary>
        public List<T> Select<T>(string table, string[] columns, object[] values) where T : new()
        {
            this.EnsureTable<T>(table);
            // For example, columns {"Id", "Name"} give WHERE "Id" = @p0 AND "Name" = @p1; Command
            // binds values[i] to @pi, so the two arrays pair by position.
            var where = columns.Length == 0 ? string.Empty : " WHERE " + string.Join(" AND ", columns.Select((c, i) => Quote(c) + " = @p" + i));
            using (var command = this.Command("SELECT * FROM " + Quote(table) + where, values))
            using (var reader = command.ExecuteReader())
            {
                var items = new List<T>();
                // Names are matched case-insensitively, so a column whose case differs from its
                // property's still fills that property.
                var properties = Columns<T>().ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
                while (reader.Read())
                {
                    var item = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        PropertyInfo property;
                        // Columns with no matching property and NULL values are skipped, leaving
                        // the value that new T() gave.
                        if (properties.TryGetValue(reader.GetName(i), out property) && !reader.IsDBNull(i))
                        {
                            property.SetValue(item, FromColumn(property.PropertyType, reader.GetValue(i)), null);
                        }
                    }

                    items.Add(item);
                }

                return items;
            }
        }

        /// <summary>
        /// Inserts the item, or each item of a collection, as a row.
        /// </summary>
        public void Insert<T>(T item, string table)
        {
            // A collection is stored as one row per element, while string, itself a collection of
            // chars, is stored as a single value.
            var items = item as System.Collections.IEnumerable;
            if (items != null && !(item is string))
            {
                // The element type comes from the IEnumerable<> among T's interfaces, or from T
                // itself, so T = List<Foo> gives Foo. A T with no IEnumerable<> makes First throw
                // InvalidOperationException.
                var elementType = typeof(T).GetInterfaces().Concat(new[] { typeof(T) })
                    .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
                this.InsertRows(elementType, items.Cast<object>(), table);
            }
            else
            {
                this.InsertRows(typeof(T), new object[] { item }, table);
            }
        }

        /// <summary>
        /// Writes each item over the row whose key column holds the item's key.
        /// </summary>
        public void Update<T>(IEnumerable<T> items, string table, string keyColumn)
        {
            this.EnsureTable<T>(table);
            var columns = Columns<T>();
            // Single throws unless exactly one property matches keyColumn, ignoring case.
            var key = columns.Single(c => string.Equals(c.Name, keyColumn, StringComparison.OrdinalIgnoreCase));
            // For properties Id and Name keyed on Id, this gives SET "Id" = @p0, "Name" = @p1
            // WHERE "Id" = @p2, with the key's value bound last.
            var sql = "UPDATE " + Quote(table) + " SET " + string.Join(", ", columns.Select((c, i) => Quote(c.Name) + " = @p" + i)) + " WHERE " + Quote(key.Name) + " = @p" + columns.Length;
            // Each item runs as its own statement with no transaction, and an item whose key has
            // no row changes nothing.
            foreach (var item in items)
            {
                using (var command = this.Command(sql, columns.Select(c => c.GetValue(item, null)).Concat(new[] { key.GetValue(item, null) }).ToArray()))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Replaces every row of the table with the items.
        /// </summary>
        public void Store<T>(IEnumerable<T> items, string table)
        {
            this.EnsureTable<T>(table);
            // The delete runs before the insert; with null items the table is left empty.
            this.Execute("DELETE FROM " + Quote(table));
            if (items != null)
            {
                // The insert runs in its own transaction, which does not include the delete above.
                this.InsertRows(typeof(T), items.Cast<object>(), table);
            }
        }

        public void Delete<T>(string table, string column, object value)
        {
            this.EnsureTable<T>(table);
            using (var command = this.Command("DELETE FROM " + Quote(table) + " WHERE " + Quote(column) + " = @p0", new[] { value }))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds a column for each property of T that the table lacks.
        /// </summary>
        public void AddMissingColumnsInTable<T>(string table)
        {
            this.EnsureTable<T>(table);
            var existing = this.TableColumns(table);
            // The names already present are compared ignoring case, so only the properties that
            // are really new get a column.
            foreach (var column in Columns<T>().Where(c => !existing.Contains(c.Name, StringComparer.OrdinalIgnoreCase)))
            {
                // The type comes from ColumnType, the same rule that EnsureTable uses.
                this.Execute("ALTER TABLE " + Quote(table) + " ADD COLUMN " + Quote(column.Name) + " " + ColumnType(column.PropertyType));
            }
        }

        /// <summary>
        /// Drops the columns of the named properties of T from the table that stores T: the one
        /// that has a column for each of T's other properties.
        /// </summary>
        public void RemoveProperties<T>(IEnumerable<string> properties)
        {
            var columns = Columns<T>().Select(c => c.Name).ToList();
            // Only names that are storable properties of T are dropped; other names are ignored.
            var names = columns.Intersect(properties, StringComparer.OrdinalIgnoreCase).ToList();
            var kept = columns.Except(names, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var table in this.Tables())
            {
                var tableColumns = this.TableColumns(table);
                // A table counts as T's when it has a column for every property that is kept. For
                // example, T with A, B and C and properties {C} needs A and B in the table.
                if (kept.Except(tableColumns, StringComparer.OrdinalIgnoreCase).Any())
                {
                    continue;
                }

                // Each such table loses those of the named columns that it has.
                foreach (var column in tableColumns.Intersect(names, StringComparer.OrdinalIgnoreCase))
                {
                    this.Execute("ALTER TABLE " + Quote(table) + " DROP COLUMN " + Quote(column));
                }
            }
        }

        public void Dispose()
        {
            this.connection.Dispose();
        }

        private void InsertRows(Type type, IEnumerable<object> items, string table)
        {
            this.EnsureTable(type, table);
            var columns = Columns(type);
            // For columns A and B this gives INSERT INTO "t" ("A", "B") VALUES (@p0, @p1); each
            // item's property values are bound in the same order.
            var sql = "INSERT INTO " + Quote(table) + " (" + string.Join(", ", columns.Select(c => Quote(c.Name))) + ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
            // All the rows go in one transaction; an exception disposes it before Commit, which
            // rolls back the rows of this call.
            using (var transaction = this.connection.BeginTransaction())
            {
                foreach (var item in items)
                {
                    using (var command = this.Command(sql, columns.Select(c => c.GetValue(item, null)).ToArray()))
                    {
                        command.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        private static PropertyInfo[] Columns<T>()
        {
            return Columns(typeof(T));
        }

        private static PropertyInfo[] Columns(Type type)
        {
            // Properties that cannot be both read and written, indexers, and properties of other
            // types get no column.
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && IsStorable(p.PropertyType))
                .ToArray();
        }

        private static bool IsStorable(Type type)
        {
            // Nullable types are unwrapped, so int? is stored like int.
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid) || type == typeof(DateTime);
        }

        private static string ColumnType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(float) || type == typeof(double))
            {
                return "REAL";
            }

            // Every other primitive (bool and char included) and every enum is INTEGER; string,
            // decimal, Guid and DateTime are TEXT.
            return type.IsPrimitive || type.IsEnum ? "INTEGER" : "TEXT";
        }

        private static object ToColumn(object value)
        {
            if (value == null)
            {
                // Null is stored as SQL NULL, which Select then skips.
                return DBNull.Value;
            }

            if (value is decimal || value is Guid)
            {
                // A decimal is stored as invariant text so that its exact digits are kept; 1.10m
                // is stored as "1.10".
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            if (value is DateTime)
            {
                // The "o" round-trip format, which FromColumn parses with RoundtripKind, so the
                // DateTime keeps its Kind.
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }

            // An enum is stored as its integer value.
            return value.GetType().IsEnum ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : value;
        }

        private static object FromColumn(Type type, object value)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(Guid))
            {
                return Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            }

            if (type == typeof(DateTime))
            {
                return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }

            if (type.IsEnum)
            {
                return Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }

            // For other types the stored value is converted to the property's type; a stored long
            // becomes int for an int property, and decimal text is parsed invariantly.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static string Quote(string name)
        {
            // Embedded quotes are doubled, so my"t becomes "my""t".
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private void EnsureTable<T>(string table)
        {
            this.EnsureTable(typeof(T), table);
        }

        private void EnsureTable(Type type, string table)
        {
            // A type with int Id and string Name gives CREATE TABLE IF NOT EXISTS "t" ("Id"
            // INTEGER, "Name" TEXT). An existing table is left as it is, even if the type has
            // gained properties; AddMissingColumnsInTable adds those.
            this.Execute("CREATE TABLE IF NOT EXISTS " + Quote(table) + " (" + string.Join(", ", Columns(type).Select(c => Quote(c.Name) + " " + ColumnType(c.PropertyType))) + ")");
        }

        private List<string> Tables()
        {
            using (var command = this.Command("SELECT name FROM sqlite_master WHERE type = 'table'", new object[0]))
            using (var reader = command.ExecuteReader())
            {
                var tables = new List<string>();
                while (reader.Read())
                {
                    tables.Add(reader.GetString(0));
                }

                return tables;
            }
        }

        private List<string> TableColumns(string table)
        {
            using (var command = this.Command("PRAGMA table_info(" + Quote(table) + ")", new object[0]))
            using (var reader = command.ExecuteReader())
            {
                var columns = new List<string>();
                while (reader.Read())
                {
                    columns.Add(Convert.ToString(reader["name"], CultureInfo.InvariantCulture));
                }

                return columns;
            }
        }

        private SqliteCommand Command(string sql, object[] values)
        {
            // The callers dispose the command; the parameter names @p0, @p1 and so on match the
            // SQL that the callers build.
            var command = new SqliteCommand(sql, this.connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.Add(new SqliteParameter("@p" + i, ToColumn(values[i])));
            }

            return command;
        }

        private void Execute(string sql)
        {
            using (var command = this.Command(sql, new object[0]))
            {
                command.ExecuteNonQuery();
            }
        }

        private object Scalar(string sql)
        {
            using (var command = this.Command(sql, new object[0]))
            {
                // Returns the first column of the first row, which is how IsOldDatabase reads
                // user_version.
                return command.ExecuteScalar();
            }
        }
    }
}
