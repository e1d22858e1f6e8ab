using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using VistaDB;

namespace SyveNia.Tests
{
    /// <summary>
    /// Writes small database files in the engine stand-in's format, and reads their rows back.
    /// </summary>
    internal sealed class TestDb
    {
        private readonly StringBuilder tables = new StringBuilder();

        /// <param name="columns">"Name:Type:width:attributes" items joined by ','; the type defaults to Int32</param>
        /// <param name="extra">index, foreignKey and constraint elements</param>
        /// <param name="rows">values joined by '|'; an empty value is null</param>
        public TestDb Table(string name, string columns, string extra, params string[] rows)
        {
            tables.AppendFormat("<table name=\"{0}\">", name);
            foreach (string column in columns.Split(','))
            {
                string[] parts = column.Split(':');
                tables.AppendFormat("<column name=\"{0}\" type=\"{1}\" width=\"{2}\" {3}/>", parts[0],
                    parts.Length > 1 ? parts[1] : "Int32", parts.Length > 2 ? parts[2] : "0", parts.Length > 3 ? parts[3] : "");
            }
            tables.Append(extra);
            foreach (string row in rows)
            {
                tables.Append("<row>");
                foreach (string value in row.Split('|')) tables.AppendFormat("<v>{0}</v>", SecurityElement.Escape(value));
                tables.Append("</row>");
            }
            tables.Append("</table>");
            return this;
        }

        public string Save(string attributes = "")
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ftm");
            File.WriteAllText(file, "<database " + attributes + ">" + tables + "</database>");
            return file;
        }

        /// <summary>
        /// The column names of a table in a database file, then its rows, each value as text, null when empty
        /// </summary>
        public static List<string[]> Rows(string file, string tableName)
        {
            VistaDBDatabase db = new VistaDBDatabase(file);
            db.Connect();
            VistaDBTable table = new VistaDBTable(db, tableName);
            table.Open();
            List<string[]> rows = new List<string[]>();
            rows.Add(new List<VistaDBColumn>(table.Columns).ConvertAll(c => c.Name).ToArray());
            for (table.First(); !table.EndOfSet(); table.Next())
            {
                string[] row = new string[table.ColumnCount()];
                for (int i = 0; i < row.Length; i++) row[i] = table.GetString(i);
                rows.Add(row);
            }
            db.Close();
            return rows;
        }

        public static string[] Indexes(string file, string tableName)
        {
            VistaDBDatabase db = new VistaDBDatabase(file);
            db.Connect();
            string[] indexes;
            new VistaDBTable(db, tableName).EnumIndexes(out indexes);
            db.Close();
            return indexes;
        }
    }
}
