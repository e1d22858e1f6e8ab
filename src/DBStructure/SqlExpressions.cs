using System;
using VDB3DBStructure;

namespace DBStructure
{
    /// <summary>
    /// Part of SQL DDL expressions used by SyveNia
    /// </summary>
    public static class SqlExpressions
    {
        public const string Create				= "CREATE";
        public const string Alter				= "ALTER";
        public const string DataBase			= "DATABASE";
        public const string Password			= "PASSWORD";
        public const string PageSize			= "PAGE SIZE";
        public const string LCID				= "LCID";
        public const string CaseSensitive		= "CASE SENSITIVE";
        public const string Description			= "DESCRIPTION";
        public const string Check				= "CHECK";
        public const string Caption				= "CAPTION";
        public const string Default				= "DEFAULT";
        public const string Table				= "TABLE";
        public const string Null				= "NULL";
        public const string NotNull				= "NOT NULL";
        public const string ReadOnly			= "READ ONLY";
        public const string NotReadOnly			= "NOT READ ONLY";
        public const string Encrypted			= "ENCRYPTED";
        public const string NotEncrypted		= "NOT ENCRYPTED";
        public const string Packed				= "PACKED";
        public const string NotPacked			= "NOT PACKED";
        public const string Identity			= "IDENTITY";
        public const string CodePage			= "CODE PAGE";
        public const string Into				= "INTO";
        public const string Column				= "COLUMN";
        public const string Values				= "VALUES";
        public const string Constraint			= "CONSTRAINT";
        public const string PrimaryKey			= "PRIMARY KEY";
        public const string Unique				= "UNIQUE";
        public const string Clustered			= "CLUSTERED";
        public const string NotClustered		= "NONCLUSTERED";
        public const string Ascending			= "ASC";
        public const string Descending			= "DESC";
        public const string Add					= "ADD";
        public const string ForeignKey			= "FOREIGN KEY";
        public const string References			= "REFERENCES";
        public const string OnDelete			= "ON DELETE";
        public const string OnUpdate			= "ON UPDATE";
        public const string OnInsert			= "ON INSERT";
        public const string NoAction			= "NO ACTION";
        public const string Cascade				= "CASCADE";
        public const string SetNull				= "SET NULL";
        public const string SetDefault			= "SET DEFAULT";
        public const string SetCheckViewOff		= "SET CHECK VIEW OFF";
        public const string BlobHeader			= "0x";
        public const string Insert				= "INSERT";
        public const string Update				= "UPDATE";
        public const string Delete				= "DELETE";
        public const string Index				= "INDEX";
        public const string On					= "ON";
        public const string Drop				= "DROP";
        public const string View				= "VIEW";

        public const char Space                 = ' ';
        public const char OpenSquareBracket     = '[';
        public const char CloseSquareBracket    = ']';
        public const char OpenBracket       = '(';
        public const char CloseBracket      = ')';
        public const char Comma             = ',';
        public const char SingleQuote       = '\'';
        public const char Divider           = ';';
        public const char Plus              = '+';

        public const string True            = "TRUE";
        public const string False           = "FALSE";

        /// <summary>
        /// Validate NChar value to escape invalid characters
        /// </summary>
        public static string ValidateNCharValue(string inputString)
        {
            // Null input gives null, not a quoted empty literal.
            if (inputString == null) return null;

            System.Text.StringBuilder ret = new System.Text.StringBuilder();
            // Shows whether an opening quote is still needed before the first plain character.
            bool ignoreFirstQuote = true;
            bool lastIsNChar = false;

            int count = inputString.Length;
            // Empty input still produces a quote pair, because the quote appended at the end
            // closes this one.
            if (count == 0) ret.Append(SqlExpressions.SingleQuote);
            for (int i = 0; i < count; i++)
            {
                char ch = inputString[i];
                int charCode = ch;
                // Codes below 21 become NChar(n) calls joined with + to the quoted parts, so
                // "a\tb" becomes 'a'+NChar(9)+'b'.
                if (charCode < 21)
                {
                    if (i != 0)
                    {
                        // Closes the open literal before the concatenation unless the previous
                        // piece was also an NChar call.
                        if (!lastIsNChar) ret.Append(SqlExpressions.SingleQuote);
                        ret.Append(SqlExpressions.Plus);
                    }
                    ret.Append("NChar(");
                    ret.Append(charCode);
                    ret.Append(SqlExpressions.CloseBracket);
                    lastIsNChar = true;
                    ignoreFirstQuote = false;
                }
                else
                {
                    // if last is an NChar brackets
                    if (lastIsNChar)
                    {
                        ret.Append(SqlExpressions.Plus);
                        ret.Append(SqlExpressions.SingleQuote);
                    }
                    if (ignoreFirstQuote) ret.Append(SqlExpressions.SingleQuote);
                    // A single quote is doubled inside the literal, so O'Hara becomes 'O''Hara'.
                    if (ch == '\'') ret.Append(SqlExpressions.SingleQuote);
                    ret.Append(ch);
                    ignoreFirstQuote = false;
                    lastIsNChar = false;
                }
            }
            // Closes the final literal; when the input ends with an NChar call, no quote is open.
            if (!lastIsNChar) ret.Append(SqlExpressions.SingleQuote);
            return ret.ToString();
        }

        /// <summary>
        /// Generates a SQL script for the blob value
        /// </summary>
        /// <param name="cellValue">Object with value</param>
        /// <returns>Blob SQL script</returns>
        public static string ValidateBlobValue(object cellValue)
        {
            if (cellValue == null) return null;

            byte[] bytes = cellValue as byte[];
            System.Text.StringBuilder ret = new System.Text.StringBuilder();
            // Bytes are written as uppercase hex pairs after the 0x prefix, so {1, 171} becomes
            // 0x01AB.
            ret.Append(BlobHeader);
            for (int i = 0, count = bytes.Length; i < count; i++)
            {
                ret.Append(bytes[i].ToString("X2"));
            }

            return ret.ToString();
        }

        /// <summary>
        /// Generates a SQL script for the datetime
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="cultureInfo">Culture info</param>	
        /// <returns>Validated value</returns>
        public static string ValidateDateTimeValue(
            object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null) return null;
            DateTime date = Convert.ToDateTime(value);
            System.Text.StringBuilder ret = new System.Text.StringBuilder();
            ret.Append(SqlExpressions.SingleQuote);
            // The date is formatted with the database culture, so the literal text depends on the
            // LCID passed in.
            ret.Append(date.ToString(cultureInfo.DateTimeFormat));
            ret.Append(SqlExpressions.SingleQuote);
            return ret.ToString();
        }
    }

    /// <summary>
    /// Represents the information about the database structure
    /// </summary>
    public class DatabaseStructure
	{
		private TableStructure[] tables;
		private ViewStructure[] views;
		private ViewCollection viewCollection;
		private int lcid;
		private bool caseSensitive;
		private string description;
		private int clusterSize;

		/// <summary>
		/// Initializes a new instance of the DatabaseStructure class
		/// </summary>
		/// <param name="lcid">Database locale identifier</param>
		/// <param name="caseSensitive">Database case sensitive</param>
		/// <param name="description">Database description</param>		
		/// <param name="clusterSize">Database cluster size</param>		
		public DatabaseStructure(TableStructure[] tables, 
			int lcid, bool caseSensitive, string description, int clusterSize)
		{
			this.tables = tables;
			this.lcid = lcid;
			this.caseSensitive = caseSensitive;
			this.description = description;
			this.clusterSize = clusterSize;
			// The views array starts empty rather than null, so ViewCount and CheckedCount can
			// iterate it safely.
			this.views = new ViewStructure[0];
			this.viewCollection = new ViewCollection(this);
		}

		/// <summary>
		/// Initializes a new instance of the DatabaseStructure class
		/// </summary>
		/// <param name="tables">Tables collection</param>
		/// <param name="views">Views collection</param>
		/// <param name="lcid">Database locale identifier</param>
		/// <param name="caseSensitive">Database case sensitive</param>
		/// <param name="clusterSize">Database page size</param>
		/// <param name="description">Database description</param>
		public DatabaseStructure(TableStructure[] tables, ViewStructure[] views,
			int lcid, bool caseSensitive, string description, int clusterSize) :
			this(tables, lcid, caseSensitive, description, clusterSize)
		{
			this.views = views;
		}

		/// <summary>
		/// Gets table structure by index
		/// </summary>
		public TableStructure this[int index]
		{
			get
			{
				return tables[index];
			}
		}

		/// <summary>
		/// Gets ViewCollection
		/// </summary>
		public ViewCollection Views
		{
			get
			{
				return viewCollection;
			}
		}

		/// <summary>
		/// Gets the number of views
		/// </summary>
		public int ViewCount
		{
			get
			{
				return views.Length;
			}
		}

		/// <summary>
		/// Gets the number of tables
		/// </summary>
		public int TableCount
		{
			get
			{
				return tables.Length;
			}
		}

		/// <summary>
		/// Gets or sets database locale identifier
		/// </summary>
		public int LCID
		{
			get { return lcid; }
			set { lcid = value; }
		}

		/// <summary>
		/// Gets or sets database case sensitive
		/// </summary>
		public bool CaseSensitive
		{
			get { return caseSensitive; }
			set { caseSensitive = value; }
		}

		/// <summary>
		/// Gets database description
		/// </summary>
		public string Description
		{
			get { return description; }
		}


		/// <summary>
		/// Gets database page size
		/// </summary>
		public int ClusterSize
		{
			get { return clusterSize; }
			set { clusterSize = value; }
		}

		/// <summary>
		/// Makes a copy of this database structure
		/// </summary>
		/// <param name="migrationType">Type of the migration</param>
		/// <param name="newLcid">Locale identifier of the copy</param>
		/// <returns>Database structure</returns>
		public DatabaseStructure Convert(int migrationType, int newLcid)
		{
			TableStructure[] tables = new TableStructure[this.tables.Length];
			ViewStructure[] views = new ViewStructure[this.views.Length];

			for  (int i = 0, count = tables.Length; i < count; i++)
			{
				tables[i] = this.tables[i].Convert();
			}
			for  (int i = 0, count = views.Length; i < count; i++)
			{
				views[i] = this.views[i].Convert(migrationType);
			}

			// The copy keeps the case sensitivity, description and cluster size, and takes only
			// the LCID from the argument.
			return new DatabaseStructure(tables, views, newLcid, caseSensitive, description, clusterSize);
		}

		/// <summary>
		/// Generates a SQL script for this database structure
		/// </summary>
		/// <param name="fileName">fileName</param>
		/// <param name="password">Database password</param>
		/// <param name="dbReader">Data reader</param>
		/// <param name="insertDataBeforeConstraints">flag specifying to insert data before or after constraints</param>
		/// <returns>Database SQL script</returns>
        public string GenerateSQLScript(string fileName, string password, 
            IMigrationDatabaseReader dbReader, bool insertDataBeforeConstraints)
        {
            System.Text.StringBuilder ret = new System.Text.StringBuilder();
            ret.Append("/* This SQL script was generated by VistaDB Data Builder ");
            ret.Append(System.Windows.Forms.Application.ProductVersion);
            ret.Append("*/");
            ret.Append(Environment.NewLine);
            ret.Append(SqlExpressions.Create);
            ret.Append(SqlExpressions.Space);
            ret.Append(SqlExpressions.DataBase);
            ret.Append(SqlExpressions.Space);
            // The file name and password pass through the NChar escaping so that quotes and
            // control characters stay valid SQL.
            ret.Append(SqlExpressions.ValidateNCharValue(fileName));
            if (string.IsNullOrEmpty(password) == false)
            {
                ret.Append(SqlExpressions.Comma);
                ret.Append(SqlExpressions.Space);
                ret.Append(SqlExpressions.Password);
                ret.Append(SqlExpressions.Space);
                ret.Append(SqlExpressions.ValidateNCharValue(password));
            }
            ret.Append(SqlExpressions.Comma);
            ret.Append(SqlExpressions.Space);
            ret.Append(SqlExpressions.PageSize);
            ret.Append(SqlExpressions.Space);
            ret.Append(clusterSize.ToString());
            ret.Append(SqlExpressions.Comma);
            ret.Append(Environment.NewLine);
            ret.Append(SqlExpressions.LCID);
            ret.Append(SqlExpressions.Space);
            ret.Append(lcid.ToString());
            ret.Append(SqlExpressions.Comma);
            ret.Append(SqlExpressions.Space);
            ret.Append(SqlExpressions.CaseSensitive);
            ret.Append(SqlExpressions.Space);
            ret.Append(caseSensitive ? SqlExpressions.True : SqlExpressions.False);
            if (string.IsNullOrEmpty(description) == false)
            {
                ret.Append(SqlExpressions.Comma);
                ret.Append(SqlExpressions.Space);
                ret.Append(SqlExpressions.Description);
                ret.Append(SqlExpressions.Space);
                ret.Append(SqlExpressions.ValidateNCharValue(description));
            }
            ret.Append(SqlExpressions.Divider);
            ret.Append(Environment.NewLine);
            ret.Append(Environment.NewLine);
            ret.Append(Environment.NewLine);

            // scripts for tables
            foreach (TableStructure table in tables)
            {
                // All table scripts come before any foreign key script, so every referenced table
                // already exists when its keys are added.
                if (table.Checked)
                {
                    ret.Append(table.GenerateSqlScript(insertDataBeforeConstraints, 
                        dbReader, System.Globalization.CultureInfo.GetCultureInfo(lcid)));
                    ret.Append(Environment.NewLine);
                    ret.Append(Environment.NewLine);
                    ret.Append(Environment.NewLine);
                }
            }

            // scripts for foreign keys
            foreach (TableStructure table in tables)
            {
                if (table.Checked)
                {
                    int fkCount = table.ForeignKeys.CheckedCount;
                    if (fkCount > 0)
                    {
                        ret.Append(table.GenerateFKSqlScript(fkCount));
                        ret.Append(Environment.NewLine);
                        ret.Append(Environment.NewLine);
                        ret.Append(Environment.NewLine);
                    }
                }
            }

            // generate views
            if (this.viewCollection.CheckedCount > 0)
            {
                ret.Append(SqlExpressions.SetCheckViewOff);
                ret.Append(SqlExpressions.Divider);
            }
            foreach (ViewStructure view in views)
            {
                if (view.Checked)
                {
                    ret.Append(Environment.NewLine);
                    ret.Append(Environment.NewLine);
                    ret.Append(Environment.NewLine);
                    ret.Append(view.GenerateSqlScript());
                }
            }
            return ret.ToString();
        }

		/// <summary>
		/// Save the structure in the given fileName
		/// </summary>
		/// <param name="fileName">Filename to save the structure</param>
		/// <param name="log">Log text to save, or null</param>
		public void Save(string fileName, string log)
		{
			System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            // Keeping whitespace preserves text values such as the log exactly as they were
            // written.
            xmlDoc.PreserveWhitespace = true;
			System.Xml.XmlNode xmlNode = xmlDoc.CreateNode(System.Xml.XmlNodeType.Element, "database", "");
			xmlDoc.AppendChild(xmlNode);
				
			System.Xml.XmlNode nodeTables = xmlDoc.CreateNode(System.Xml.XmlNodeType.Element, "tables", "");
			System.Xml.XmlNode nodeViews;
			System.Xml.XmlNode childTables;
			System.Xml.XmlNode childLog;
			System.Xml.XmlAttribute dbAttr;

			// create node for each table
			for (int i = 0, count = tables.Length; i < count; i++)
			{
				childTables = xmlDoc.CreateNode(System.Xml.XmlNodeType.Element, "table", "");
				tables[i].Save(xmlDoc, childTables);
				nodeTables.AppendChild(childTables);
			}
			xmlNode.AppendChild(nodeTables);

			// create node for each view
			nodeViews = xmlDoc.CreateNode(System.Xml.XmlNodeType.Element, "views", "");
			for (int i = 0, count = views.Length; i < count; i++)
			{
				childTables = xmlDoc.CreateNode(System.Xml.XmlNodeType.Element, "view", "");
				views[i].Save(xmlDoc, childTables);
				nodeViews.AppendChild(childTables);
			}
			xmlNode.AppendChild(nodeViews);

			if (log != null)
			{
				childLog = xmlDoc.CreateNode(System.Xml.XmlNodeType.Element, "log", "");
				dbAttr = xmlDoc.CreateAttribute("text");
				dbAttr.Value = log;
				childLog.Attributes.SetNamedItem(dbAttr);
				xmlNode.AppendChild(childLog);
			}

			// save the created xml file stucture
			xmlDoc.Save(fileName);
		}

		/// <summary>
		/// Load from the given fileName
		/// </summary>
		/// <param name="fileName">Filename of the structure</param>
		/// <returns>Returns true if the structure is the same</returns>
		public bool Load(string fileName)
		{
			// A missing file counts as an unchanged structure.
			if (System.IO.File.Exists(fileName) == false) return true;
			
			System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
			// A null resolver stops the loaded file from fetching external entities or DTDs.
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(fileName);
			
			// Load table structure
			System.Xml.XmlNodeList nodeList = xmlDoc.SelectNodes("database/tables/table");
			// The comparison is by position: tables and views must be in the same order and of the
			// same count as the saved file.
			if (nodeList.Count != this.tables.Length) return false;
			for (int i = 0, count = nodeList.Count; i < count; i++)
			{
				if (this.tables[i].Load(nodeList[i]) == false) return false;
			}

			// Load view structure
			nodeList = xmlDoc.SelectNodes("database/views/view");
			if (nodeList.Count != this.views.Length) return false;
			for (int i = 0, count = nodeList.Count; i < count; i++)
			{
				if (this.views[i].Load(nodeList[i]) == false) return false;
			}
			return true;
		}

		/// <summary>
		/// View collection class for the database structure
		/// </summary>
		public class ViewCollection
		{
			private DatabaseStructure parent;

			/// <summary>
			/// Initializes a new instance of the ViewCollection class
			/// </summary>
			/// <param name="parent">Parent object</param>
			public ViewCollection(DatabaseStructure parent)
			{
				this.parent = parent;
			}

			/// <summary>
			/// Gets view structure by index
			/// </summary>
			public ViewStructure this[int i]
			{
				get
				{
					return parent.views[i];
				}
			}

			/// <summary>
			/// Gets collection count
			/// </summary>
			public int Count
			{
				get
				{
          if (parent.views == null) return 0;
					return parent.views.Length;
				}
			}

			/// <summary>
			/// Gets checked element count
			/// </summary>
			public int CheckedCount
			{
				get
				{
					int ret = 0;
					foreach (ViewStructure view in parent.views)
						if (view.Checked) ret++;
					return ret;
				}
			}
		}
	}
}
