// This is a stand-in for the database engine, written for the project's tests and example. It keeps
// a database as one plain XML file, does the real work on that file, and has only the members the
// project calls.
//
// The file format:
//
// <database locale="1033" caseSensitive="false" description="Sample" clusterSize="4" cypher="None" password="">
//   <table name="Customers" description="...">
//     <column name="ID" type="Int32" width="4" decimals="0" caption="" description="" identity="true"
//             identityStep="1" identityValue="1" default="" useDefaultInUpdate="false" allowNull="false"
//             readOnly="false" packed="false" encrypted="false" hidden="false" unicode="false"/>
//     <index name="PK_Customers" columns="ID" unique="true" primary="true" clustered="false" ascending="true"
//            active="true" partial="false" filter="" maxKeyLength="0"/>
//     <foreignKey name="FK_Orders_Customers" columns="CustomerID" primaryTable="Customers"
//                 options="ON_UPDATE_CASCADE ON_DELETE_CASCADE"/>
//     <constraint name="CK_Price" expression="Price &gt; 0" description="Price must be positive"/>
//     <row><v>1</v><v>O'Hara</v><v/></row>
//   </table>
// </database>
//
// Every attribute is optional. Flags default to false, except allowNull, active and ascending, which
// default to true; numbers default to 0, except locale (1033) and clusterSize (1); strings default to
// ""; type defaults to Character and cypher to None. `type` and `cypher` hold enum names; `columns`
// holds column names joined by ';'; `options` holds VDBForeignKeyOptions names separated by spaces or
// commas. A row holds one <v> per column in column order; an empty <v/> (or a missing trailing one) is
// a null value. Values are plain text in the invariant culture: numbers, booleans as true/false, dates
// as ISO 8601, GUIDs as usual, binary as base64. Values are kept as that text, so whatever was read or
// put is written back unchanged. The file is read with whitespace preserved, so a value such as a tab
// survives, and written back indented, one line per row.
//
// Connect reads the whole file into the database object; tables, cursors and changes live there until
// Close (when anything changed) or PackDatabase writes the file again. A table's cursor walks the rows
// in file order, or in the order of its ActiveIndex, and sees only the rows matching its filter. Reading
// a value past the end of the rows gives null (0 for GetInt32).

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using static VistaDB.VistaDBDatabase;

namespace VistaDB
{
    public enum VistaDBType
    {
        Character = 0, Date = 1, DateTime = 2, Boolean = 3, Memo = 4, Picture = 5, Blob = 6,
        Currency = 7, Int32 = 8, Int64 = 9, Double = 10, Varchar = 11, Guid = 12, Object = 13
    }

    public enum CypherType
    {
        None = 0,
        Blowfish = 1
    }

    public enum VDBIndexOption
    {
        Default = 0
    }

    /// <summary>
    /// A database file. Its tables live in this object from Connect to Close.
    /// </summary>
    public class VistaDBDatabase
    {
        [Flags]
        public enum VDBForeignKeyOptions
        {
            NONE = 0,
            ON_UPDATE_CASCADE = 1,
            ON_DELETE_CASCADE = 2
        }

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        private readonly string fileName;
        private List<TableData> tables;
        private string filePassword;
        private CypherType fileCypher;
        private bool changed;

        public VistaDBDatabase(string fileName)
        {
            this.fileName = fileName;
        }

        public bool Exclusive { get; set; }
        public CypherType Cypher { get; set; }
        public string Password { get; set; }
        public int Locale { get; private set; }
        public bool CaseSensitive { get; private set; }
        public string Description { get; private set; }
        public int ClusterSize { get; private set; }

        internal List<TableData> Tables
        {
            get
            {
                Check(tables != null, "The database is not connected: " + fileName);
                return tables;
            }
        }

        /// <summary>
        /// Reads the file; does nothing when already connected.
        /// </summary>
        public void Connect()
        {
            if (tables != null)
            {
                return;
            }
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("The database file does not exist: " + fileName, fileName);
            }
            // This stub keeps the whole database as one XML document read into memory; the library
            // reads its own binary database file through its engine.
            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            XmlReaderSettings settings = new XmlReaderSettings { CheckCharacters = false, DtdProcessing = DtdProcessing.Prohibit };
            using (FileStream stream = File.OpenRead(fileName))
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                document.Load(reader);
            }
            XmlElement root = document.DocumentElement;
            Check(root != null && root.Name == "database", "The file is not a database (no <database> root element): " + fileName);
            string password = Text(root, "password");
            CypherType cypher = (CypherType)Enum.Parse(typeof(CypherType), Text(root, "cypher", "None"), true);
            // The password and cypher are only compared with plain attribute text in the file, and
            // nothing is encrypted or decrypted here, unlike the library, which encrypts a
            // database that uses a cypher such as Blowfish.
            Check(password == (Password ?? ""), "Wrong password for the database " + fileName);
            Check(cypher == Cypher, string.Format("Wrong cypher for the database {0}: it uses {1}, not {2}", fileName, cypher, Cypher));
            List<TableData> loaded = new List<TableData>();
            foreach (XmlElement element in Children(root, "table"))
            {
                loaded.Add(LoadTable(element));
            }
            filePassword = password;
            fileCypher = cypher;
            Locale = Number(root, "locale", 1033);
            CaseSensitive = Flag(root, "caseSensitive", false);
            Description = Text(root, "description");
            ClusterSize = Number(root, "clusterSize", 1);
            tables = loaded;
            changed = false;
        }

        /// <summary>
        /// Writes the changes back to the file, if any, and disconnects.
        /// </summary>
        public void Close()
        {
            if (tables != null && changed)
            {
                Save();
            }
            tables = null;
            changed = false;
        }

        /// <summary>
        /// Writes the file now. A database that is not connected has nothing unsaved.
        /// </summary>
        public void PackDatabase()
        {
            if (tables != null)
            {
                Save();
                changed = false;
            }
        }

        public void EnumTables(out string[] tables)
        {
            tables = Tables.Count == 0 ? null : Tables.ConvertAll(t => t.Name).ToArray();
        }

        internal void MarkChanged() => changed = true;

        internal TableData FindTable(string name) => Find(Tables, name, "The database has no table named");

        internal static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        internal static void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Finds an item by name, case-insensitively; when it is missing, throws with the given
        /// message, or gives null if the message is null.
        /// </summary>
        internal static T Find<T>(List<T> items, string name, string missing) where T : Named
        {
            T item = items.Find(i => SameName(i.Name, name));
            Check(item != null || missing == null, missing + " '" + name + "'");
            return item;
        }

        internal static string[] SplitColumns(string columns)
        {
            return Array.FindAll(Array.ConvertAll((columns ?? "").Split(';'), c => c.Trim()), c => c.Length > 0);
        }

        private static TableData LoadTable(XmlElement element)
        {
            TableData table = new TableData { Name = Text(element, "name"), Description = Text(element, "description") };
            foreach (XmlElement e in Children(element, "column"))
            {
                VistaDBColumn c = new VistaDBColumn();
                c.Define(Text(e, "name"), (VistaDBType)Enum.Parse(typeof(VistaDBType), Text(e, "type", "Character"), true),
                    Number(e, "width", 0), Number(e, "decimals", 0), !Flag(e, "allowNull", true), Flag(e, "readOnly", false),
                    Flag(e, "hidden", false), Flag(e, "packed", false), Flag(e, "encrypted", false), Flag(e, "unicode", false));
                c.ColumnCaption = Text(e, "caption");
                c.ColumnDescription = Text(e, "description");
                c.Identity = Flag(e, "identity", false);
                c.IdentityStep = Number(e, "identityStep", 0);
                c.IdentityValue = Text(e, "identityValue");
                c.DefaultValue = Text(e, "default");
                c.UseDefaultInUpdate = Flag(e, "useDefaultInUpdate", false);
                table.Columns.Add(c);
            }
            foreach (XmlElement e in Children(element, "index"))
            {
                table.Indexes.Add(new IndexData
                {
                    Name = Text(e, "name"), Columns = Text(e, "columns"), Unique = Flag(e, "unique", false),
                    Primary = Flag(e, "primary", false), Clustered = Flag(e, "clustered", false), Ascending = Flag(e, "ascending", true),
                    Active = Flag(e, "active", true), Partial = Flag(e, "partial", false), Filter = Text(e, "filter"),
                    MaxKeyLength = Number(e, "maxKeyLength", 0)
                });
            }
            foreach (XmlElement e in Children(element, "foreignKey"))
            {
                ForeignKeyData key = new ForeignKeyData { Name = Text(e, "name"), Columns = Text(e, "columns"), PrimaryTable = Text(e, "primaryTable") };
                foreach (string option in Text(e, "options").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    key.Options |= (VDBForeignKeyOptions)Enum.Parse(typeof(VDBForeignKeyOptions), option, true);
                }
                table.ForeignKeys.Add(key);
            }
            foreach (XmlElement e in Children(element, "constraint"))
            {
                table.Constraints.Add(new ConstraintData { Name = Text(e, "name"), Expression = Text(e, "expression"), Description = Text(e, "description") });
            }
            foreach (XmlElement e in Children(element, "row"))
            {
                Row row = new Row { Values = new string[table.Columns.Count] };
                int i = 0;
                foreach (XmlElement v in Children(e, "v"))
                {
                    if (i < row.Values.Length && v.InnerText.Length > 0)
                    {
                        row.Values[i] = v.InnerText;
                    }
                    i++;
                }
                table.Rows.Add(row);
            }
            return table;
        }

        private void Save()
        {
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true, IndentChars = "  ", OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Entitize,
                CheckCharacters = false, Encoding = new UTF8Encoding(false)
            };
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter w = XmlWriter.Create(stream, settings))
                {
                    WriteStart(w, "database", "locale", Locale, "caseSensitive", CaseSensitive, "description", Description,
                        "clusterSize", ClusterSize, "cypher", fileCypher, "password", filePassword);
                    foreach (TableData table in tables)
                    {
                        SaveTable(w, table);
                    }
                    w.WriteEndElement();
                }
                File.WriteAllBytes(fileName, stream.ToArray());
            }
        }

        private static void SaveTable(XmlWriter w, TableData table)
        {
            WriteStart(w, "table", "name", table.Name, "description", table.Description);
            foreach (VistaDBColumn c in table.Columns)
            {
                WriteStart(w, "column", "name", c.Name, "type", c.VistaDBType, "width", c.ColumnWidth, "decimals", c.ColumnDecimals,
                    "caption", c.ColumnCaption, "description", c.ColumnDescription, "identity", c.Identity,
                    "identityStep", c.IdentityStep, "identityValue", c.IdentityValue, "default", c.DefaultValue,
                    "useDefaultInUpdate", c.UseDefaultInUpdate, "allowNull", c.AllowNull, "readOnly", c.ReadOnly,
                    "packed", c.Packed, "encrypted", c.Encrypted, "hidden", c.Hidden, "unicode", c.Unicode);
                w.WriteEndElement();
            }
            foreach (IndexData i in table.Indexes)
            {
                WriteStart(w, "index", "name", i.Name, "columns", i.Columns, "unique", i.Unique, "primary", i.Primary,
                    "clustered", i.Clustered, "ascending", i.Ascending, "active", i.Active, "partial", i.Partial,
                    "filter", i.Filter, "maxKeyLength", i.MaxKeyLength);
                w.WriteEndElement();
            }
            foreach (ForeignKeyData k in table.ForeignKeys)
            {
                string options = k.Options == VDBForeignKeyOptions.NONE ? "" : k.Options.ToString().Replace(",", "");
                WriteStart(w, "foreignKey", "name", k.Name, "columns", k.Columns, "primaryTable", k.PrimaryTable, "options", options);
                w.WriteEndElement();
            }
            foreach (ConstraintData c in table.Constraints)
            {
                WriteStart(w, "constraint", "name", c.Name, "expression", c.Expression, "description", c.Description);
                w.WriteEndElement();
            }
            foreach (Row row in table.Rows)
            {
                // The empty text makes the row mixed content, so the writer keeps it on one line.
                w.WriteStartElement("row");
                w.WriteString("");
                foreach (string value in row.Values)
                {
                    w.WriteElementString("v", value ?? "");
                }
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        /// <summary>
        /// Starts an element with the given attributes (name, value pairs) in the invariant culture.
        /// </summary>
        private static void WriteStart(XmlWriter w, string element, params object[] attributes)
        {
            w.WriteStartElement(element);
            for (int i = 0; i < attributes.Length; i += 2)
            {
                object value = attributes[i + 1];
                w.WriteAttributeString((string)attributes[i], value is bool ? XmlConvert.ToString((bool)value) : Convert.ToString(value, Invariant));
            }
        }

        private static IEnumerable<XmlElement> Children(XmlElement parent, string name)
        {
            return parent.ChildNodes.OfType<XmlElement>().Where(e => e.Name == name);
        }

        private static string Text(XmlElement e, string name, string defaultValue = "")
        {
            return e.HasAttribute(name) ? e.GetAttribute(name) : defaultValue;
        }

        private static bool Flag(XmlElement e, string name, bool defaultValue)
        {
            string text = Text(e, name).Trim();
            return text.Length == 0 ? defaultValue : XmlConvert.ToBoolean(text.ToLowerInvariant());
        }

        private static int Number(XmlElement e, string name, int defaultValue)
        {
            string text = Text(e, name).Trim();
            return text.Length == 0 ? defaultValue : int.Parse(text, NumberStyles.Integer, Invariant);
        }
    }

    public class VistaDBColumn
    {
        internal VistaDBColumn()
        {
        }

        public string Name { get; internal set; }
        public string ColumnCaption { get; internal set; }
        public VistaDBType VistaDBType { get; internal set; }
        public int ColumnWidth { get; internal set; }
        public int ColumnDecimals { get; internal set; }
        public bool Identity { get; internal set; }
        public int IdentityStep { get; internal set; }
        public string IdentityValue { get; internal set; }
        public string DefaultValue { get; internal set; }
        public bool UseDefaultInUpdate { get; internal set; }
        public bool AllowNull { get; internal set; }
        public string ColumnDescription { get; internal set; }
        public bool ReadOnly { get; internal set; }
        public bool Packed { get; internal set; }
        public bool Encrypted { get; internal set; }
        public bool Hidden { get; internal set; }
        public bool Unicode { get; internal set; }

        internal VistaDBColumn Copy() => (VistaDBColumn)MemberwiseClone();

        internal void Define(string name, VistaDBType type, int width, int decimals, bool required,
            bool readOnly, bool hidden, bool packed, bool encrypted, bool unicode)
        {
            Name = name;
            VistaDBType = type;
            ColumnWidth = width;
            ColumnDecimals = decimals;
            AllowNull = !required;
            ReadOnly = readOnly;
            Hidden = hidden;
            Packed = packed;
            Encrypted = encrypted;
            Unicode = unicode;
        }
    }

    public class VistaDBNewColumn
    {
        internal readonly VistaDBColumn Column = new VistaDBColumn { ColumnCaption = "", ColumnDescription = "", IdentityValue = "", DefaultValue = "" };

        public VistaDBNewColumn(string name, VistaDBType type, int width, int decimals, bool required,
            bool readOnly, bool hidden, bool packed, bool encrypted, bool unicode)
        {
            Column.Define(name, type, width, decimals, required, readOnly, hidden, packed, encrypted, unicode);
        }
    }

    /// <summary>
    /// A cursor over one table of a connected database. Values are kept as their file text.
    /// </summary>
    public class VistaDBTable
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        // One term of a filter, "Column = 'text'" (a quote doubled inside) or "Column = 123", with the
        // "and" that follows it, if any.
        private static readonly Regex FilterPattern = new Regex(
            @"\G\s*(\w+)\s*=\s*(?:'((?:[^']|'')*)'|([-+]?[0-9]*\.?[0-9]+))\s*(?:(and)\s+|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private readonly VistaDBDatabase database;
        private readonly string tableName;
        private TableData data;
        private List<Row> order;
        private int orderVersion;
        private int position;
        private Row current;
        private bool inserting;
        private List<FilterTerm> filter;
        private IndexData activeIndex;
        private List<VistaDBColumn> newColumns;
        private List<int> newSources;

        public VistaDBTable(VistaDBDatabase db, string tableName)
        {
            database = db;
            this.tableName = tableName;
        }

        public bool Opened { get; private set; }
        public string Description => Data.Description;
        public ReadOnlyCollection<VistaDBColumn> Columns => Data.Columns.AsReadOnly();

        public string ActiveIndex
        {
            get { return activeIndex == null ? null : activeIndex.Name; }
            set
            {
                activeIndex = string.IsNullOrEmpty(value) ? null : FindIndex(value);
                order = null;
            }
        }

        private TableData Data => Opened ? data : database.FindTable(tableName);

        public void Open()
        {
            data = database.FindTable(tableName);
            Opened = true;
            filter = null;
            activeIndex = null;
            First();
        }

        /// <summary>
        /// Closes the cursor only: the data stays in the database object.
        /// </summary>
        public void Close()
        {
            Opened = false;
            data = null;
            order = null;
            current = null;
            inserting = false;
            filter = null;
            activeIndex = null;
        }

        public void First()
        {
            RequireOpen();
            inserting = false;
            current = null;
            order = null;
            EnsureOrder();
            MoveFrom(0);
        }

        public void Next()
        {
            RequireOpen();
            if (inserting)
            {
                inserting = false;
                current = null;
            }
            if (current != null)
            {
                EnsureOrder();
                if (current != null)
                {
                    MoveFrom(position + 1);
                }
            }
        }

        public bool EndOfSet() => !Opened || current == null;
        public int RowCount() => Data.Rows.Count;
        public int ColumnCount() => Data.Columns.Count;
        public string GetString(int column) => Value(column);
        public void PutString(int column, string value) => Put(column, string.IsNullOrEmpty(value) ? null : value);
        public void PutInt32(int column, int value) => Put(column, value.ToString(Invariant));

        public object GetObject(int column) => Parse(Value(column), data.Columns[column].VistaDBType);

        public int GetInt32(int column)
        {
            object value = GetObject(column);
            return value == null ? 0 : Convert.ToInt32(value, Invariant);
        }

        /// <summary>
        /// Starts a new empty row; it becomes the current row, and Post adds it to the table.
        /// </summary>
        public void Insert()
        {
            RequireOpen();
            current = new Row { Values = new string[data.Columns.Count] };
            inserting = true;
        }

        /// <summary>
        /// Adds the inserted row; for an existing row the Put calls have already written through.
        /// </summary>
        public void Post()
        {
            Row row = CurrentRow;
            if (inserting)
            {
                data.Rows.Add(row);
                data.Version++;
                inserting = false;
            }
            database.MarkChanged();
        }

        public void DeleteAllRows(bool a, bool b)
        {
            RequireOpen();
            data.Rows.Clear();
            data.Version++;
            current = null;
            inserting = false;
            database.MarkChanged();
        }

        /// <summary>
        /// Keeps the rows matching terms "Column = 'text'" or "Column = 123" joined by "and", and
        /// places the cursor on the first of them.
        /// </summary>
        public void SetFilter(string expression)
        {
            RequireOpen();
            filter = string.IsNullOrWhiteSpace(expression) ? null : ParseFilter(expression);
            if (filter != null)
            {
                filter.ForEach(t => ColumnIndex(data.Columns, t.Column));
            }
            First();
        }

        public void ResetFilter() => filter = null;
        public void ClearFilter() => filter = null;

        public void EnumIndexes(out string[] indexes)
        {
            List<string> names = Data.Indexes.ConvertAll(i => i.Name);
            names.AddRange(Data.ForeignKeys.ConvertAll(k => k.Name));
            indexes = names.Count == 0 ? null : names.ToArray();
        }

        public void EnumForeignKeys(out string[] foreignKeys)
        {
            foreignKeys = Data.ForeignKeys.Count == 0 ? null : Data.ForeignKeys.ConvertAll(k => k.Name).ToArray();
        }

        public void EnumConstraints(out string[] constraints)
        {
            constraints = Data.Constraints.Count == 0 ? null : Data.Constraints.ConvertAll(c => c.Name).ToArray();
        }

        /// <summary>
        /// Gives an index, or a foreign key (listed among the indexes) as a plain index on its columns.
        /// </summary>
        public void GetIndex(string name, out bool unique, out int maxKeyLength, out bool clustered, out bool ascending,
            out bool active, out string expression, out bool partial, out bool primary, out string filter)
        {
            IndexData index = Find(Data.Indexes, name, null) ?? new IndexData { Name = name, Columns = FindForeignKey(name).Columns };
            unique = index.Unique;
            maxKeyLength = index.MaxKeyLength;
            clustered = index.Clustered;
            ascending = index.Ascending;
            active = index.Active;
            expression = index.Columns;
            partial = index.Partial;
            primary = index.Primary;
            filter = index.Filter;
        }

        public string GetForeignKey(string name, out string foreignTable, out string primaryTable,
            out string indexName, out VistaDBDatabase.VDBForeignKeyOptions options)
        {
            ForeignKeyData key = FindForeignKey(name);
            foreignTable = Data.Name;
            primaryTable = key.PrimaryTable;
            indexName = key.Columns;
            options = key.Options;
            return key.Columns;
        }

        public string GetConstraint(string name) => FindConstraint(name).Expression;
        public string GetConstraintDescription(string name) => FindConstraint(name).Description;
        public bool IsIndexExists(string name) => Find(Data.Indexes, name, null) != null;

        public void DropIndex(string name)
        {
            IndexData index = FindIndex(name);
            Data.Indexes.Remove(index);
            if (activeIndex == index)
            {
                activeIndex = null;
                order = null;
            }
            database.MarkChanged();
        }

        public void CreateIndex(string name, string columns, VDBIndexOption option, bool unique, int maxKeyLength)
        {
            TableData table = Data;
            Check(Find(table.Indexes, name, null) == null && Find(table.ForeignKeys, name, null) == null,
                "The table " + table.Name + " already has an index named '" + name + "'");
            string[] names = Array.ConvertAll(SplitColumns(columns), n => table.Columns[ColumnIndex(table.Columns, n)].Name);
            Check(names.Length > 0, "The index '" + name + "' names no column");
            table.Indexes.Add(new IndexData { Name = name, Columns = string.Join(";", names), Unique = unique, MaxKeyLength = maxKeyLength });
            database.MarkChanged();
        }

        /// <summary>
        /// Starts a new column list, a copy of the current one, which AlterTableFinalize applies.
        /// </summary>
        public void AlterTable()
        {
            newColumns = Data.Columns.ConvertAll(c => c.Copy());
            newSources = Enumerable.Range(0, newColumns.Count).ToList();
        }

        /// <summary>
        /// Redefines a column of the new list, keeping its caption, description, identity and default.
        /// </summary>
        public void AlterColumn(string oldName, string newName, VistaDBType type, int width, short decimals,
            bool required, bool readOnly, bool hidden, bool packed, bool encrypted, bool unicode)
        {
            int index = ColumnIndex(NewColumns, oldName);
            if (!SameName(oldName, newName))
            {
                RequireNewName(newName);
            }
            VistaDBColumn column = newColumns[index].Copy();
            column.Define(newName, type, width, decimals, required, readOnly, hidden, packed, encrypted, unicode);
            newColumns[index] = column;
        }

        public void CreateColumn(VistaDBNewColumn column)
        {
            RequireNewName(column.Column.Name);
            newColumns.Add(column.Column.Copy());
            newSources.Add(-1);
        }

        public void DropColumn(string name)
        {
            int index = ColumnIndex(NewColumns, name);
            newColumns.RemoveAt(index);
            newSources.RemoveAt(index);
        }

        /// <summary>
        /// Applies the new column list: rows keep the values of the columns that stay (emptied when
        /// they do not fit a changed type), new columns start empty; indexes and foreign keys follow
        /// renamed columns and go with dropped ones.
        /// </summary>
        public void AlterTableFinalize(bool rebuild)
        {
            TableData table = Data;
            List<VistaDBColumn> columns = NewColumns;
            Dictionary<string, string> renames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < columns.Count; i++)
            {
                if (newSources[i] >= 0)
                {
                    renames[table.Columns[newSources[i]].Name] = columns[i].Name;
                }
            }
            foreach (Row row in table.Rows)
            {
                string[] values = new string[columns.Count];
                for (int i = 0; i < columns.Count; i++)
                {
                    int source = newSources[i];
                    if (source >= 0 && (columns[i].VistaDBType == table.Columns[source].VistaDBType || CanParse(row.Values[source], columns[i].VistaDBType)))
                    {
                        values[i] = row.Values[source];
                    }
                }
                row.Values = values;
            }
            table.Indexes.RemoveAll(i => !RenameColumns(ref i.Columns, renames));
            table.ForeignKeys.RemoveAll(k => !RenameColumns(ref k.Columns, renames));
            if (activeIndex != null && !table.Indexes.Contains(activeIndex))
            {
                activeIndex = null;
            }
            table.Columns = columns;
            table.Version++;
            order = null;
            inserting = false;
            newColumns = null;
            newSources = null;
            database.MarkChanged();
        }

        private List<VistaDBColumn> NewColumns
        {
            get
            {
                Check(newColumns != null, "AlterTable was not called on the table " + tableName);
                return newColumns;
            }
        }

        private Row CurrentRow
        {
            get
            {
                RequireOpen();
                Check(current != null, "The table " + tableName + " has no current row");
                return current;
            }
        }

        private void RequireOpen() => Check(Opened, "The table " + tableName + " is not open");

        private void RequireNewName(string name)
        {
            Check(!NewColumns.Exists(c => SameName(c.Name, name)), "The table " + tableName + " already has a column named '" + name + "'");
        }

        /// <summary>
        /// Gives a value of the current row, or null past the end of the rows.
        /// </summary>
        private string Value(int column)
        {
            RequireOpen();
            return current == null ? null : current.Values[column];
        }

        private void Put(int column, string value)
        {
            CurrentRow.Values[column] = value;
            database.MarkChanged();
        }

        private IndexData FindIndex(string name) => Find(Data.Indexes, name, "The table " + tableName + " has no index named");
        private ForeignKeyData FindForeignKey(string name) => Find(Data.ForeignKeys, name, "The table " + tableName + " has no foreign key named");
        private ConstraintData FindConstraint(string name) => Find(Data.Constraints, name, "The table " + tableName + " has no constraint named");

        private int ColumnIndex(List<VistaDBColumn> columns, string name)
        {
            int index = columns.FindIndex(c => SameName(c.Name, name));
            Check(index >= 0, "The table " + tableName + " has no column named '" + name + "'");
            return index;
        }

        private static bool RenameColumns(ref string columns, Dictionary<string, string> renames)
        {
            string[] names = SplitColumns(columns).Select(n => renames.TryGetValue(n, out string newName) ? newName : null).ToArray();
            columns = names.Contains(null) ? columns : string.Join(";", names);
            return !names.Contains(null);
        }

        /// <summary>
        /// Takes the rows in the order of the active index, keeping the current row if it is still
        /// there. The order is taken again on First, on a new active index, and when rows are added
        /// or removed.
        /// </summary>
        private void EnsureOrder()
        {
            if (order != null && orderVersion == data.Version)
            {
                return;
            }
            order = new List<Row>(data.Rows);
            if (activeIndex != null)
            {
                SortByActiveIndex();
            }
            orderVersion = data.Version;
            if (!inserting && current != null)
            {
                position = order.IndexOf(current);
                current = position < 0 ? null : current;
            }
        }

        private void MoveFrom(int start)
        {
            for (position = start; position < order.Count; position++)
            {
                if (Matches(order[position]))
                {
                    current = order[position];
                    return;
                }
            }
            current = null;
        }

        private bool Matches(Row row)
        {
            if (filter == null)
            {
                return true;
            }
            StringComparison comparison = database.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            foreach (FilterTerm term in filter)
            {
                string value = row.Values[ColumnIndex(data.Columns, term.Column)];
                bool match = term.Text == null ? decimal.TryParse(value, NumberStyles.Float, Invariant, out decimal number) && number == term.Number
                    : string.Equals(value ?? "", term.Text, comparison);
                if (!match)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Orders the rows by the active index's columns: typed values, nulls first, stable.
        /// </summary>
        private void SortByActiveIndex()
        {
            int direction = activeIndex.Ascending ? 1 : -1;
            IComparer<object> comparer = Comparer<object>.Create((a, b) => CompareKeys(a, b) * direction);
            IOrderedEnumerable<Row> rows = order.OrderBy(r => 0);
            foreach (string name in SplitColumns(activeIndex.Columns))
            {
                int column = ColumnIndex(data.Columns, name);
                VistaDBType type = data.Columns[column].VistaDBType;
                bool binary = type == VistaDBType.Picture || type == VistaDBType.Blob;
                rows = rows.ThenBy(r => binary || !CanParse(r.Values[column], type) ? r.Values[column] : Parse(r.Values[column], type), comparer);
            }
            order = rows.ToList();
        }

        private int CompareKeys(object a, object b)
        {
            if (a == null || b == null)
            {
                return a == null ? (b == null ? 0 : -1) : 1;
            }
            if (a is string || a.GetType() != b.GetType())
            {
                return string.Compare(Convert.ToString(a, Invariant), Convert.ToString(b, Invariant), Invariant,
                    database.CaseSensitive ? CompareOptions.None : CompareOptions.IgnoreCase);
            }
            return ((IComparable)a).CompareTo(b);
        }

        private static List<FilterTerm> ParseFilter(string s)
        {
            List<FilterTerm> terms = new List<FilterTerm>();
            for (Match m = FilterPattern.Match(s, 0); ; m = FilterPattern.Match(s, m.Index + m.Length))
            {
                Check(m.Success, "Filter not understood (expected Column = 'text' or Column = 123, joined by and): " + s);
                terms.Add(new FilterTerm
                {
                    Column = m.Groups[1].Value,
                    Text = m.Groups[2].Success ? m.Groups[2].Value.Replace("''", "'") : null,
                    Number = m.Groups[3].Success ? decimal.Parse(m.Groups[3].Value, NumberStyles.Float, Invariant) : 0
                });
                if (!m.Groups[4].Success)
                {
                    return terms;
                }
            }
        }

        private static bool CanParse(string text, VistaDBType type)
        {
            try
            {
                Parse(text, type);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// Gives the value of a column's text by its type, or null for an empty value.
        /// </summary>
        private static object Parse(string text, VistaDBType type)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            switch (type)
            {
                case VistaDBType.Date:
                case VistaDBType.DateTime: return DateTime.Parse(text, Invariant, DateTimeStyles.RoundtripKind);
                case VistaDBType.Boolean: return text.Trim() == "1" || (text.Trim() != "0" && bool.Parse(text));
                case VistaDBType.Picture:
                case VistaDBType.Blob: return Convert.FromBase64String(text);
                case VistaDBType.Currency: return decimal.Parse(text, NumberStyles.Float, Invariant);
                case VistaDBType.Int32: return int.Parse(text, NumberStyles.Integer, Invariant);
                case VistaDBType.Int64: return long.Parse(text, NumberStyles.Integer, Invariant);
                case VistaDBType.Double: return double.Parse(text, NumberStyles.Float, Invariant);
                case VistaDBType.Guid: return new Guid(text);
                default: return text;
            }
        }
    }

    internal class Named
    {
        public string Name;
    }

    internal class TableData : Named
    {
        public string Description;
        public List<VistaDBColumn> Columns = new List<VistaDBColumn>();
        public List<IndexData> Indexes = new List<IndexData>();
        public List<ForeignKeyData> ForeignKeys = new List<ForeignKeyData>();
        public List<ConstraintData> Constraints = new List<ConstraintData>();
        public List<Row> Rows = new List<Row>();

        // Grows when rows are added or removed or the columns change, so that cursors take their order again.
        public int Version;
    }

    internal class Row
    {
        public string[] Values;
    }

    internal class IndexData : Named
    {
        public string Columns, Filter = "";
        public bool Unique, Primary, Clustered, Partial, Ascending = true, Active = true;
        public int MaxKeyLength;
    }

    internal class ForeignKeyData : Named
    {
        public string Columns, PrimaryTable;
        public VistaDBDatabase.VDBForeignKeyOptions Options;
    }

    internal class ConstraintData : Named
    {
        public string Expression, Description;
    }

    internal class FilterTerm
    {
        public string Column, Text;
        public decimal Number;
    }
}
