/*
 * Holds one table's columns, indexes, foreign keys and check constraints as read from a source
 * database, and turns them into SQL statements for the newer format. Convert makes a copy whose
 * names pass through ConvertTblName, yet the copy keeps the source name, so AddDataScript can
 * still open the original table through IMigrationDatabaseReader and write one INSERT per record.
 * GenerateSqlScript builds the CREATE TABLE statement, then adds the data statements and the
 * AddConstraintScript statements in the order its flag picks; GenerateFKSqlScript writes the
 * foreign keys separately. The Checked flags of columns and keys decide what reaches the script,
 * and Save and Load carry those flags and the table's own flag to and from XML, matching items by
 * position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using VDB3DBStructure;

namespace DBStructure
{
    /// <summary>
    /// Represents the information about a table structure
    /// </summary>
    public class TableStructure
    {
        /// <summary>
        /// Must not be null: Convert, both script builders, Save and Load read its Length or loop
        /// over it with no null check.
        /// </summary>
        private ColumnStructure[] columns;
        /// <summary>
        /// Indexes and constraints may be null and are tested before each loop; foreign keys may be
        /// null too, and Save and Load then loop zero times because they run by
        /// foreignKeyCollection.Count.
        /// </summary>
        private IndexStructure[] indexes;
        private ForeignKeyStructure[] foreignKeys;
        private ConstraintStructure[] constraints;
        /// <summary>
        /// The name written into every statement and into the saved selection; in a converted copy
        /// it has already been through ConvertTblName.
        /// </summary>
        private string name;
        // name of the table the rows are read from; a converted copy keeps the original one
        private string sourceName;
        private string description;
        private bool isChecked;
        /// <summary>
        /// Both collections wrap the arrays this object holds, without copying them, so an item
        /// reached through the indexer is the same object the scripts read.
        /// </summary>
        private ItemCollection<ColumnStructure> columnCollection;
        private ItemCollection<ForeignKeyStructure> foreignKeyCollection;

        /// <summary>
        /// Initializes a new instance of the TableStructure class
        /// </summary>
        /// <param name="indexes">Indexes, or null when there are none</param>
        /// <param name="foreignKeys">Foreign keys, or null when there are none</param>
        /// <param name="constraints">Check constraints, or null when there are none</param>
        public TableStructure(ColumnStructure[] columns, IndexStructure[] indexes,
            ForeignKeyStructure[] foreignKeys, ConstraintStructure[] constraints,
            string name, string description)
        {
            this.columns = columns;
            this.indexes = indexes;
            this.foreignKeys = foreignKeys;
            this.constraints = constraints;
            this.name = name;
            this.sourceName = name;
            this.description = description;
            // A new table starts selected; Convert and Load overwrite this flag afterwards.
            this.isChecked = true;
            this.columnCollection = new ItemCollection<ColumnStructure>(columns, column => column.Checked);
            this.foreignKeyCollection = new ItemCollection<ForeignKeyStructure>(foreignKeys, key => key.Checked);
        }

        /// <summary>
        /// Gets or sets whether the table is migrated
        /// </summary>
        public bool Checked
        {
            get { return isChecked; }
            set { isChecked = value; }
        }

        /// <summary>
        /// Gets the columns
        /// </summary>
        public ItemCollection<ColumnStructure> Columns
        {
            get { return columnCollection; }
        }

        /// <summary>
        /// Gets the foreign keys
        /// </summary>
        public ItemCollection<ForeignKeyStructure> ForeignKeys
        {
            get { return foreignKeyCollection; }
        }

        /// <summary>
        /// Makes a name valid for the new format: each character other than a letter, a digit
        /// or '_' becomes '_'
        /// </summary>
        public static string ConvertTblName(string name)
        {
            // A null name gives null, and an empty one gives an empty string.
            if (name == null) return null;
            StringBuilder ret = new StringBuilder(name.Length);
            foreach (char ch in name)
            {
                // Example: "Order Details-2" becomes "Order_Details_2"; char.IsLetterOrDigit also
                // keeps non-ASCII letters such as 'é', and the length never changes.
                ret.Append(char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_');
            }
            return ret.ToString();
        }

        /// <summary>
        /// Makes a converted copy of this table structure, which reads its rows from this table
        /// </summary>
        public TableStructure Convert()
        {
            ColumnStructure[] newColumns = new ColumnStructure[columns.Length];
            for (int i = 0, count = columns.Length; i < count; i++)
            {
                newColumns[i] = columns[i].Convert();
            }

            ForeignKeyStructure[] newKeys = null;
            if (foreignKeys != null)
            {
                newKeys = new ForeignKeyStructure[foreignKeys.Length];
                for (int i = 0, count = foreignKeys.Length; i < count; i++)
                {
                    ForeignKeyStructure key = foreignKeys[i];
                    // Only the referenced table's name goes through ConvertTblName, so the
                    // REFERENCES part written by GenerateFKSqlScript matches the name that table's
                    // converted copy uses in its own CREATE TABLE; ForeignTable, the key name and
                    // its columns are copied unchanged.
                    newKeys[i] = new ForeignKeyStructure(key.Name, ConvertTblName(key.PrimaryTable),
                        key.ForeignTable, key.IndexName, key.OnDelete, key.OnUpdate);
                    // The constructor sets Checked to true, so the selection is copied over
                    // afterwards.
                    newKeys[i].Checked = key.Checked;
                }
            }

            // Indexes and constraints are passed as the same arrays, so the original and the copy
            // share them.
            TableStructure table = new TableStructure(newColumns, indexes, newKeys, constraints,
                ConvertTblName(name), description);
            // The constructor set sourceName to the converted name; restoring it makes
            // AddDataScript open the table in the source database, and a copy of a copy still
            // reads from the first table.
            table.sourceName = sourceName;
            table.isChecked = isChecked;
            return table;
        }

        /// <summary>
        /// Generates a SQL script for this table: its columns, its rows and its identity, index
        /// and check constraint statements
        /// </summary>
        /// <param name="insertDataBeforeConstraints">flag specifying to insert data before or after constraints</param>
        /// <param name="dbReader">Reader of the rows, the database opened</param>
        /// <param name="cultureInfo">Culture of the date values</param>
        public string GenerateSqlScript(bool insertDataBeforeConstraints,
            IMigrationDatabaseReader dbReader, CultureInfo cultureInfo)
        {
            List<string> statements = new List<string>();
            StringBuilder ret = new StringBuilder();
            // First statement: the CREATE TABLE header with the bracketed name, then the
            // description as a text value when there is one, then the checked column definitions
            // inside brackets.
            ret.Append(SqlExpressions.Create).Append(SqlExpressions.Space);
            ret.Append(SqlExpressions.Table).Append(SqlExpressions.Space).Append(Bracket(name));
            if (string.IsNullOrEmpty(description) == false)
            {
                ret.Append(SqlExpressions.Space).Append(SqlExpressions.Description);
                ret.Append(SqlExpressions.Space).Append(SqlExpressions.ValidateNCharValue(description));
            }
            ret.Append(Environment.NewLine).Append(SqlExpressions.OpenBracket).Append(Environment.NewLine);
            List<string> columnScripts = new List<string>();
            foreach (ColumnStructure column in columns)
            {
                // Unchecked columns are left out; the argument false is the form used inside
                // CREATE TABLE, while AddConstraintScript uses true for the identity statements.
                if (column.Checked) columnScripts.Add(column.GenerateSQLScript(false));
            }
            ret.Append(string.Join(SqlExpressions.Comma + Environment.NewLine, columnScripts));
            ret.Append(Environment.NewLine).Append(SqlExpressions.CloseBracket).Append(SqlExpressions.Divider);
            statements.Add(ret.ToString());

            // Exactly one AddDataScript call runs: true gives CREATE, the INSERTs, then the
            // identity, key, index and check statements; false gives CREATE, those statements,
            // then the INSERTs.
            if (insertDataBeforeConstraints) AddDataScript(statements, dbReader, cultureInfo);
            AddConstraintScript(statements);
            if (insertDataBeforeConstraints == false) AddDataScript(statements, dbReader, cultureInfo);

            // Every statement already ends with SqlExpressions.Divider, so the join only puts each
            // one on its own line.
            return string.Join(Environment.NewLine, statements);
        }

        /// <summary>
        /// Adds an INSERT statement for each row of the table
        /// </summary>
        private void AddDataScript(List<string> statements, IMigrationDatabaseReader dbReader, CultureInfo cultureInfo)
        {
            // Names are gathered with the same Checked test and in the same order as the values
            // below, so each INSERT lists its columns and values in step.
            List<string> columnNames = new List<string>();
            foreach (ColumnStructure column in columns)
            {
                if (column.Checked) columnNames.Add(Bracket(column.ColumnName));
            }
            string header = string.Concat(SqlExpressions.Insert, SqlExpressions.Space, SqlExpressions.Into,
                SqlExpressions.Space, Bracket(name), SqlExpressions.Space, SqlExpressions.OpenBracket,
                string.Join(SqlExpressions.Comma + " ", columnNames), SqlExpressions.CloseBracket,
                SqlExpressions.Space, SqlExpressions.Values, SqlExpressions.Space, SqlExpressions.OpenBracket);

            // Rows are read by sourceName, the table's name in the source database, not by the
            // converted name used in the INSERT header.
            IMigrationTableReader tableReader = dbReader.OpenTable(sourceName);
            object[] record;
            // GetRecord gives null after the last row, which ends the loop; each record yields one
            // INSERT statement, so an empty table adds none.
            while ((record = tableReader.GetRecord(this)) != null)
            {
                string[] values = new string[record.Length];
                // i walks all columns while j counts only the checked ones. Example: columns A
                // (checked), B (unchecked) and C (checked) give a record [a, c]; A takes
                // record[0], B is skipped and C takes record[1].
                for (int i = 0, j = 0, count = columns.Length; i < count; i++)
                {
                    // record holds the values of the checked columns only
                    if (columns[i].Checked)
                    {
                        values[j] = GetValueScript(columns[i].Type, record[j], cultureInfo);
                        j++;
                    }
                }
                statements.Add(string.Concat(header, string.Join(SqlExpressions.Comma + " ", values),
                    SqlExpressions.CloseBracket, SqlExpressions.Divider));
            }
        }

        /// <summary>
        /// Writes a value by the data type code of its column
        /// </summary>
        private static string GetValueScript(int type, object value, CultureInfo cultureInfo)
        {
            // Null and DBNull are tested before the type, so a missing value of any type becomes
            // the Null keyword.
            if (value == null || value is DBNull) return SqlExpressions.Null;
            switch (type)
            {
                // Bit
                case 17:
                    // Convert.ToBoolean accepts a bool, any number (nonzero is true) and the
                    // strings True and False in any case.
                    return System.Convert.ToBoolean(value) ? SqlExpressions.True : SqlExpressions.False;
                // DateTime, SmallDateTime
                case 19:
                case 23:
                    return SqlExpressions.ValidateDateTimeValue(value, cultureInfo);
                // Image, VarBinary, Timestamp
                case 20:
                case 21:
                case 24:
                    return SqlExpressions.ValidateBlobValue(value);
                // TinyInt to SmallMoney
                case 8: case 9: case 10: case 11: case 12: case 13: case 14: case 15: case 16:
                    // The invariant culture keeps '.' as the decimal separator: 1234.5 is written
                    // as 1234.5 even where the current culture would write 1234,5.
                    return System.Convert.ToString(value, CultureInfo.InvariantCulture);
                // character types, UniqueIdentifier
                default:
                    // Also reached by any code not listed, such as 31 (Unknown): the value's
                    // ToString goes out through ValidateNCharValue, the same path as descriptions.
                    return SqlExpressions.ValidateNCharValue(value.ToString());
            }
        }

        /// <summary>
        /// Adds the identity, primary key, index and check constraint statements
        /// </summary>
        private void AddConstraintScript(List<string> statements)
        {
            string alterTable = string.Concat(SqlExpressions.Alter, SqlExpressions.Space, SqlExpressions.Table,
                SqlExpressions.Space, Bracket(name), SqlExpressions.Space);
            // addConstraint extends alterTable and is shared by the primary key and check
            // constraint statements.
            string addConstraint = string.Concat(alterTable, SqlExpressions.Add, SqlExpressions.Space,
                SqlExpressions.Constraint, SqlExpressions.Space);

            foreach (ColumnStructure column in columns)
            {
                // Only checked identity columns get an ALTER COLUMN statement, which repeats the
                // column definition through GenerateSQLScript(true).
                if (column.Checked && column.Identity)
                {
                    statements.Add(string.Concat(alterTable, SqlExpressions.Alter, SqlExpressions.Space,
                        SqlExpressions.Column, SqlExpressions.Space, column.GenerateSQLScript(true), SqlExpressions.Divider));
                }
            }

            if (indexes != null)
            {
                foreach (IndexStructure index in indexes)
                {
                    // A primary index becomes an ADD CONSTRAINT ... PRIMARY KEY statement with no
                    // sort order per column, and continue keeps it from also being written as
                    // CREATE INDEX.
                    if (index.Primary)
                    {
                        statements.Add(string.Concat(addConstraint, Bracket(index.Name), SqlExpressions.Space,
                            SqlExpressions.PrimaryKey, SqlExpressions.Space, SqlExpressions.OpenBracket,
                            ColumnList(index.Expression, null), SqlExpressions.CloseBracket, SqlExpressions.Divider));
                        continue;
                    }
                    StringBuilder ret = new StringBuilder(SqlExpressions.Create);
                    ret.Append(SqlExpressions.Space);
                    if (index.Unique) ret.Append(SqlExpressions.Unique).Append(SqlExpressions.Space);
                    if (index.Clustered) ret.Append(SqlExpressions.Clustered).Append(SqlExpressions.Space);
                    ret.Append(SqlExpressions.Index).Append(SqlExpressions.Space).Append(Bracket(index.Name));
                    ret.Append(SqlExpressions.Space).Append(SqlExpressions.On).Append(SqlExpressions.Space);
                    ret.Append(Bracket(name)).Append(SqlExpressions.Space).Append(SqlExpressions.OpenBracket);
                    // Every column of the index takes the same order word from index.Ascending.
                    // Example: "LastName;FirstName" descending gives [LastName] and [FirstName],
                    // each followed by the Descending word and joined by a comma.
                    ret.Append(ColumnList(index.Expression, index.Ascending ? SqlExpressions.Ascending : SqlExpressions.Descending));
                    ret.Append(SqlExpressions.CloseBracket).Append(SqlExpressions.Divider);
                    statements.Add(ret.ToString());
                }
            }

            if (constraints != null)
            {
                foreach (ConstraintStructure constraint in constraints)
                {
                    StringBuilder ret = new StringBuilder(addConstraint);
                    ret.Append(Bracket(constraint.Name)).Append(SqlExpressions.Space).Append(SqlExpressions.Check);
                    // The check expression is copied as read from the source, without brackets or
                    // escaping; only the description goes through ValidateNCharValue.
                    ret.Append(SqlExpressions.Space).Append(SqlExpressions.OpenBracket).Append(constraint.Expression);
                    ret.Append(SqlExpressions.CloseBracket);
                    if (string.IsNullOrEmpty(constraint.Description) == false)
                    {
                        ret.Append(SqlExpressions.Space).Append(SqlExpressions.Description).Append(SqlExpressions.Space);
                        ret.Append(SqlExpressions.ValidateNCharValue(constraint.Description));
                    }
                    ret.Append(SqlExpressions.Divider);
                    statements.Add(ret.ToString());
                }
            }
        }

        /// <summary>
        /// Generates a SQL script for the checked foreign keys of this table
        /// </summary>
        /// <param name="fkCount">Number of the checked foreign keys</param>
        public string GenerateFKSqlScript(int fkCount)
        {
            // fkCount only sets the list's starting capacity; a wrong count changes nothing in the
            // output.
            List<string> statements = new List<string>(fkCount);
            foreach (ForeignKeyStructure key in foreignKeys)
            {
                // Unchecked keys are skipped; with none checked the result is an empty string.
                if (key.Checked == false) continue;
                // An OnUpdate or OnDelete of 1 gives Cascade and any other value gives NoAction,
                // so 2 or -1 also mean no action.
                statements.Add(string.Concat(SqlExpressions.Alter, SqlExpressions.Space, SqlExpressions.Table,
                    SqlExpressions.Space, Bracket(name), SqlExpressions.Space, SqlExpressions.Add, SqlExpressions.Space,
                    SqlExpressions.Constraint, SqlExpressions.Space, Bracket(key.Name), SqlExpressions.Space,
                    SqlExpressions.ForeignKey, SqlExpressions.Space, SqlExpressions.OpenBracket,
                    ColumnList(key.IndexName, null), SqlExpressions.CloseBracket, SqlExpressions.Space,
                    SqlExpressions.References, SqlExpressions.Space, Bracket(key.PrimaryTable), SqlExpressions.Space,
                    SqlExpressions.OnUpdate, SqlExpressions.Space, key.OnUpdate == 1 ? SqlExpressions.Cascade : SqlExpressions.NoAction,
                    SqlExpressions.Space,
                    SqlExpressions.OnDelete, SqlExpressions.Space, key.OnDelete == 1 ? SqlExpressions.Cascade : SqlExpressions.NoAction,
                    SqlExpressions.Divider));
            }
            return string.Join(Environment.NewLine, statements);
        }

        /// <summary>
        /// Turns columns joined by ';' into a list of bracketed names, each followed by the order
        /// when one is given
        /// </summary>
        private static string ColumnList(string expression, string order)
        {
            // Example: "A; B" splits into "A" and " B", which are trimmed and bracketed to [A],
            // [B].
            string[] names = expression.Split(SqlExpressions.Divider);
            for (int i = 0, count = names.Length; i < count; i++)
            {
                names[i] = Bracket(names[i].Trim());
                if (order != null) names[i] += SqlExpressions.Space + order;
            }
            return string.Join(SqlExpressions.Comma + " ", names);
        }

        private static string Bracket(string name)
        {
            return string.Concat(SqlExpressions.OpenSquareBracket, name, SqlExpressions.CloseSquareBracket);
        }

        /// <summary>
        /// Saves the selection of the table, its columns and its foreign keys to the given XmlNode
        /// </summary>
        public void Save(XmlDocument xmlDoc, XmlNode xmlNode)
        {
            XmlAttribute itemAtt = xmlDoc.CreateAttribute("name");
            itemAtt.Value = name;
            xmlNode.Attributes.SetNamedItem(itemAtt);
            itemAtt = xmlDoc.CreateAttribute("checked");
            // bool.ToString writes True or False, which bool.Parse in Load reads back.
            itemAtt.Value = isChecked.ToString();
            xmlNode.Attributes.SetNamedItem(itemAtt);

            // Every column is written, checked or not, in array order, because Load matches
            // columns by position.
            foreach (ColumnStructure column in columns)
            {
                XmlNode childNode = xmlDoc.CreateNode(XmlNodeType.Element, "column", "");
                column.Save(xmlDoc, childNode);
                xmlNode.AppendChild(childNode);
            }
            // Runs by foreignKeyCollection.Count, which is 0 when foreignKeys is null, so
            // foreignKeys[i] is only read when the array exists.
            for (int i = 0, count = foreignKeyCollection.Count; i < count; i++)
            {
                XmlNode childNode = xmlDoc.CreateNode(XmlNodeType.Element, "foreignKey", "");
                itemAtt = xmlDoc.CreateAttribute("name");
                itemAtt.Value = foreignKeys[i].Name;
                childNode.Attributes.SetNamedItem(itemAtt);
                itemAtt = xmlDoc.CreateAttribute("checked");
                itemAtt.Value = foreignKeys[i].Checked.ToString();
                childNode.Attributes.SetNamedItem(itemAtt);
                xmlNode.AppendChild(childNode);
            }
        }

        /// <summary>
        /// Loads the saved selection
        /// </summary>
        /// <returns>false when the node holds another number of columns or foreign keys</returns>
        public bool Load(XmlNode xmlNode)
        {
            // SelectNodes with a bare name picks only the direct child elements of that name.
            XmlNodeList columnNodes = xmlNode.SelectNodes("column");
            XmlNodeList keyNodes = xmlNode.SelectNodes("foreignKey");
            // Nothing changes unless both counts match; names are not compared, so a saved
            // selection applies by position to whatever columns and keys the table has in that
            // order.
            if (columnNodes.Count != columns.Length || keyNodes.Count != foreignKeyCollection.Count) return false;

            isChecked = bool.Parse(xmlNode.Attributes["checked"].Value);
            for (int i = 0, count = columnNodes.Count; i < count; i++)
            {
                if (columns[i].Load(columnNodes[i]) == false) return false;
            }
            for (int i = 0, count = keyNodes.Count; i < count; i++)
            {
                // Keys, like columns, are matched by position; a missing checked attribute, or
                // text other than True or False in any case, throws.
                foreignKeys[i].Checked = bool.Parse(keyNodes[i].Attributes["checked"].Value);
            }
            return true;
        }

        /// <summary>
        /// Collection of the columns or the foreign keys of the table
        /// </summary>
        public class ItemCollection<T>
        {
            private T[] items;
            private Predicate<T> isChecked;

            internal ItemCollection(T[] items, Predicate<T> isChecked)
            {
                this.items = items;
                this.isChecked = isChecked;
            }

            /// <summary>
            /// Gets the element by index
            /// </summary>
            public T this[int i]
            {
                // On a collection built over a null array, any index throws, even 0.
                get { return items[i]; }
            }

            /// <summary>
            /// Gets collection count
            /// </summary>
            public int Count
            {
                // A null array counts as empty.
                get { return items == null ? 0 : items.Length; }
            }

            /// <summary>
            /// Gets checked element count
            /// </summary>
            public int CheckedCount
            {
                // Counted again on each read with the predicate given at construction, so the
                // result follows later changes to the items' Checked flags.
                get
                {
                    int ret = 0;
                    if (items != null)
                    {
                        foreach (T item in items)
                            if (isChecked(item)) ret++;
                    }
                    return ret;
                }
            }
        }
    }
}
