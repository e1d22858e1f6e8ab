/*
 * Models a source database's schema for migration to VistaDB: columns that carry one shared
 * integer data type code, views, and a database that holds arrays of tables and views. Each public
 * column constructor turns a source-specific type into that code: a VistaDB enum, an OleDbType, a
 * SQL Server or MySQL type name, or a raw code. The name lookups come from tables built in the
 * static constructor. A DatabaseStructure is converted into a copy with adjusted types and names,
 * then rendered as one SQL script in this order: the CREATE DATABASE header, checked tables, their
 * foreign keys, then checked views. Checked flags, column types and view SQL round-trip through an
 * XML file that Load applies back to the same arrays by position, so the arrays must be built in
 * the same order before loading.
 */
extern alias VDB3;
using System;
using System.Collections;
using System.Data.OleDb;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using DBStructure;

namespace VDB3DBStructure
{
	#region Table/Column structures

    /// <summary>
    /// Holds one column's definition, with its data type as an integer code from the name table
    /// below (for example VarChar is 3 and Unknown is 31). Every public constructor passes the
    /// shared settings through the private one and differs only in how it fills _type.
    /// </summary>
    public class ColumnStructure
    {
        private string _columnName;
        private int _type;
        /// <summary>
        /// Kept apart from _type because GenerateSQLScript gets the type keyword by casting this
        /// value to the VistaDB enum. Only the VistaDB and raw-code constructors set it; the others
        /// leave it at 0.
        /// </summary>
        private int _vistaDBType;
        private int _width;
        private int _codePage;

        private bool _identity;
        /// <summary>
        /// Seed and step expressions are only written to the script when the column is an identity.
        /// </summary>
        private string _seedExpr;
        private string _incrementStepExpr;

        private bool _allowNull;
        private string _description;

        private bool _readOnly;
        private bool _compressed;
        private bool _encrypted;
        private bool _hidden;

        private string _defaultValue;
        private bool _useDefaultInUpdate;

        /// <summary>
        /// Cleared when a type name is not found in the lookup tables; Save, Load and Convert all
        /// carry it along.
        /// </summary>
        private bool _checked;

		private string _caption;
		private string _defValueDesc;

		/// <summary>
		/// Stores the shared settings and marks the column checked. In this parameter list the step
		/// expression comes before the seed, unlike in the public constructors, so chained calls
		/// must pass them in this order.
		/// </summary>
		private ColumnStructure(string columnName, string caption, int width, int codePage,
            bool identity, string stepExpr, string seedExpr,
            string defaultValue, bool useDefInUpdate, bool allowNull,
            string description, bool readOnly, bool compressed, bool encrypted, bool hidden)
        {
            _columnName = columnName;
            _codePage = codePage;
			
			_caption = caption;
            _width = width;

            _identity = identity;
            _incrementStepExpr = stepExpr;
            _defaultValue = defaultValue;
            _useDefaultInUpdate = useDefInUpdate;
            _allowNull = allowNull;
            _description = description;

            _readOnly = readOnly;
            _compressed = compressed;
            _encrypted = encrypted;
            _hidden = hidden;

            _seedExpr = seedExpr;

            _checked = true;
        }

        /// <summary>
        /// Creates ColumnStructure from a VistaDB data type.
        /// </summary>
        /// <param name="defaultValue">The start value of an identity column, else the default value</param>
        public ColumnStructure(string columnName, string caption, VistaDB.VistaDBType type, int width, int codePage,
            bool identity, string stepExpr, string defaultValue, bool useDefaultInUpdate,
            bool allowNull, string description,
            bool readOnly, bool compressed, bool encrypted, bool hidden)
            : this(columnName, caption, width, codePage, identity, stepExpr, identity ? defaultValue : null,
            identity ? null : defaultValue, useDefaultInUpdate, allowNull, description, readOnly, compressed, encrypted, hidden)
        {
            // For an identity column, defaultValue is stored as the seed and the default stays
            // null; otherwise it becomes the default and no seed is kept. The code comes from
            // _sVistaDBTypeMap indexed by the enum's integer value, so a value below 0 or above 12
            // throws IndexOutOfRangeException.
            _vistaDBType = (int)type;
            _type = _sVistaDBTypeMap[(int)type];
        }

        /// <summary>
        /// Creates ColumnStructure for the DataImport wizard from a specified data type code
        /// </summary>
        public ColumnStructure(string columnName, string caption, int type, int width, int codePage,
            bool identity, string seedExpr, string stepExpr,
			string defaultValue, string defValueDesciption, bool useDefaultInUpdate, 
            bool allowNull, string description,
            bool readOnly, bool compressed, bool encrypted, bool hidden)
            : this(columnName, caption, width, codePage, identity, stepExpr, seedExpr,
            defaultValue, useDefaultInUpdate, allowNull, description, readOnly, compressed, encrypted, hidden)
        {
            // The code is stored as given in both fields, with no check against the tables;
            // Convert relies on this to rebuild a column under a new code.
            _vistaDBType = type;
            _type = type;
            _defValueDesc = defValueDesciption;
        }

        public ColumnStructure(string columnName, string caption, string sqlType, 
            int width, int codePage, bool identity, string seedExpr, string stepExpr,
			string defaultValue, bool useDefaultInUpdate, 
            bool allowNull, string description,
            bool readOnly, bool compressed, bool encrypted, bool hidden)
            : this(columnName, caption, width, codePage, identity, stepExpr, seedExpr,
            defaultValue, useDefaultInUpdate, allowNull, description, readOnly, compressed, encrypted, hidden)
        {
			// Keys in _sGenericTypes are upper case, so the name is upper-cased first: 'nvarchar'
			// becomes 'NVARCHAR' and yields 4. A plain Hashtable returns null for a missing key
			// instead of throwing, which is the case handled below.
			object obType = _sGenericTypes[sqlType.ToUpper()];
			if (obType == null)
			{
				// An unrecognised name gets the Unknown code 31, and the column is unchecked.
				_type = 31;
				_checked = false;
				return;
			}

			_type = (int)obType;
        }

		public ColumnStructure(string columnName, string caption, 
            OleDbType oledbType, bool fixedLength, bool isBLOB, 
            int width, int codePage, bool identity, string seedExpr, string stepExpr,
            string defaultValue, bool useDefaultInUpdate, 
            bool allowNull, string description,
            bool readOnly, bool compressed, bool encrypted, bool hidden)
            : this(columnName, caption, width, codePage, identity, stepExpr, seedExpr,
            defaultValue, useDefaultInUpdate, allowNull, description, readOnly, compressed, encrypted, hidden)
        {
			// The OleDbType and the two flags decide the code; this constructor leaves the column
			// checked even when the result is Unknown.
			_type = _GetDataType(oledbType, fixedLength, isBLOB);
		}

		/// <summary>
		/// Returns a data type based on matching data from ADO.NET OleDbType
		/// </summary>
		private static int _GetDataType(OleDbType oledbType, bool fixedLength, bool isBLOB)
        {
            // Several OleDb types share a code. Integer, UnsignedSmallInt and Error all give 10
            // (Int), Date and DBDate both give 23 (SmallDateTime), and DBTime, DBTimeStamp and
            // Filetime give 19 (DateTime).
            switch (oledbType)
            {
                case OleDbType.Char:
                    return 1; 

                case OleDbType.WChar:
                case OleDbType.BSTR:
                    // WChar and BSTR depend on the flags, and isBLOB takes precedence, giving
                    // NText (6). Otherwise a variable-length column is NVarChar (4) and a fixed
                    // one is NChar (2); for example isBLOB false and fixedLength false give 4.
                    if (isBLOB)
                    {
                        return 6;
                    }
                    else if (!fixedLength)
                    {
                        return 4;
                    }
                    else
                    {
                        return 2;
                    }

                case OleDbType.VarChar:
                    return 3;

                case OleDbType.VarWChar:
                    return 4;

                case OleDbType.LongVarChar:
                    return 5;

                case OleDbType.LongVarWChar:
                    return 6;

                case OleDbType.TinyInt:
                case OleDbType.UnsignedTinyInt:
                    return 8;

                case OleDbType.SmallInt:
                    return 9;

                case OleDbType.Error:
                case OleDbType.Integer:
                case OleDbType.UnsignedSmallInt:
                    return 10;

                case OleDbType.BigInt:
                case OleDbType.UnsignedBigInt:
                case OleDbType.UnsignedInt:
                    return 11;

                case OleDbType.Single:
                    return 12;
                case OleDbType.Double:
                    return 13;

                case OleDbType.Decimal:
                case OleDbType.Numeric:
                case OleDbType.VarNumeric:
                    return 14;


                case OleDbType.Currency:
                    return 15;

                case OleDbType.Boolean:
                    return 17;

                case OleDbType.Date:
                    return 23;

                case OleDbType.DBDate:
                    return 23;

                case OleDbType.DBTime:
                case OleDbType.DBTimeStamp:
                    return 19;

                case OleDbType.Filetime:
                    return 19;

                case OleDbType.Binary:
                    return 20;

                case OleDbType.VarBinary:
                    return 21;

                case OleDbType.LongVarBinary:
                    return 21;

                case OleDbType.Guid:
                    return 22;

                default:
					// Any other OleDbType, such as Variant, falls back to the Unknown code 31
					// through the case-insensitive name table.
					return _sTypeNames["unknown"];
            }
        }

		/// <summary>
		/// Creates ColumnStructure for the DataImport wizard from a specified MySQL type.
		/// </summary>
		public ColumnStructure(string columnName, string caption, string mySQLStringType,
			bool fixedLength, bool isBLOB,
			int width, int codePage, bool identity, string seedExpr, string stepExpr,
			string defaultValue, bool useDefaultInUpdate,
			bool allowNull, string description,
			bool readOnly, bool compressed, bool encrypted, bool hidden)
			: this(	columnName, caption, width, 
					codePage, identity, stepExpr, 
					seedExpr,
					defaultValue, useDefaultInUpdate, 
					allowNull, description, 
					readOnly, compressed, encrypted, hidden)
		{
			// Upper-casing matches the upper-case keys of _sMySQLTypes: 'mediumtext' becomes
			// 'MEDIUMTEXT' and yields the Text code 5.
			object obType = _sMySQLTypes[mySQLStringType.ToUpper()];
			if (obType == null)
			{
				// An unlisted name gets Unknown (31) and is unchecked. 'SET' is listed and also
				// maps to 31, but it leaves the column checked.
				_type = 31;
				_checked = false;
				return;
			}

			_type = (int)obType;
		}

		/// <summary>
		/// Case-insensitive hashtable with type name -> data type code mappings.
		/// </summary>
		private class MapTypeNameToGenericSqlType : Hashtable
		{
			/// <summary>
			/// Keys keep the mixed case they were added with; the hash and equality overrides below
			/// upper-case both sides, so 'varchar', 'VARCHAR' and 'VarChar' all reach the same
			/// entry. Add throws on a duplicate key, so each name may appear only once.
			/// </summary>
			internal MapTypeNameToGenericSqlType()
				: base(32)
			{
				this.Add("Char",			1);
				this.Add("NChar",			2);
				this.Add("VarChar",			3);
				this.Add("NVarChar",		4);
				this.Add("Text",			5);
				this.Add("NText",			6);

				this.Add("TinyInt",			8);
				this.Add("SmallInt",		9);
				this.Add("Int",				10);
				this.Add("BigInt",			11);
				this.Add("Real",			12);
				this.Add("Float",			13);
				this.Add("Decimal",			14);

				this.Add("Money",			15);
				this.Add("SmallMoney",		16);

				this.Add("Bit",				17);

				this.Add("DateTime",		19);
				this.Add("SmallDateTime",	23);

				this.Add("Image",			20);
				this.Add("VarBinary",		21);

				this.Add("UniqueIdentifier", 22);

				this.Add("Timestamp",		24);

				this.Add("Unknown",			31);
			}

			/// <summary>
			/// Modified ContainsKey to always ignore the case.
			/// </summary>
			public override bool ContainsKey(object key)
			{
				// Upper-cases the key before delegating; the cast means a key that is not a string
				// throws InvalidCastException.
				return base.ContainsKey(((string)key).ToUpper());
			}

			/// <summary>
			/// Hashing the upper-case form puts keys that differ only in case in the same bucket,
			/// and KeyEquals then treats them as equal.
			/// </summary>
			protected override int GetHash(object key)
			{
				return base.GetHash(((string)key).ToUpper());
			}
			protected override bool KeyEquals(object item, object key)
			{
				return base.KeyEquals(((string)item).ToUpper(), ((string)key).ToUpper());
			}

			/// <summary>
			/// Returns the data type code for the given name,
			/// or the code of the Unknown type otherwise (31).
			/// </summary>
			internal int this[string name]
			{
				get
				{
					// An unlisted name returns the Unknown code instead of failing. The fallback
					// looks up 'unknown', which is itself listed, so it resolves to 31 without
					// recursing further.
					if (!this.Contains(name))
						return ColumnStructure._sTypeNames["unknown"];
					return (int)base[name];
				}
			}
		}

		/// <summary>
		/// Maps type names to data type codes.
		/// </summary>
		private static MapTypeNameToGenericSqlType _sTypeNames = new MapTypeNameToGenericSqlType();

		/// <summary>
		/// Maps VistaDB data types (by their value) to data type codes.
		/// </summary>
		private static int[] _sVistaDBTypeMap = new int[] { 1, 23, 19, 17, 5, 20, 20, 15, 10, 11, 13, 3, 22 };

		/// <summary>
		/// Contains set of all know values for SQL server column types with appropriate data type codes.
		/// </summary>
		private static Hashtable _sGenericTypes = new Hashtable(20);
		
		/// <summary>
		/// Contains set of all know values for MySQL column types with appropriate data type codes.
		/// </summary>
		private static Hashtable _sMySQLTypes = new Hashtable(30);



		/// <summary>
		/// Initializes the known verified types. 
		/// </summary>
        static ColumnStructure()
		{
			// Static field initializers run before this body, so _sTypeNames is already filled
			// when the MySQL entries below read from it. XML and NTEXT share code 6, NUMERIC and
			// DECIMAL share 14, and BINARY shares 21 with VARBINARY.
			_sGenericTypes.Add("CHAR",					1);
			_sGenericTypes.Add("NCHAR",					2);
			_sGenericTypes.Add("VARCHAR",				3);
			_sGenericTypes.Add("NVARCHAR",				4);
			_sGenericTypes.Add("TEXT",					5);
			_sGenericTypes.Add("XML",					6);
			_sGenericTypes.Add("NTEXT",					6);

			_sGenericTypes.Add("TINYINT",				8);
			_sGenericTypes.Add("SMALLINT",				9);
			_sGenericTypes.Add("INT",					10);
			_sGenericTypes.Add("BIGINT",				11);
			_sGenericTypes.Add("REAL",					12);
			_sGenericTypes.Add("FLOAT",					13);
			_sGenericTypes.Add("NUMERIC",				14);
			_sGenericTypes.Add("DECIMAL",				14);

			_sGenericTypes.Add("MONEY",					15);
			_sGenericTypes.Add("SMALLMONEY",			16);

			_sGenericTypes.Add("BIT",					17);

			_sGenericTypes.Add("DATETIME",				19);
			_sGenericTypes.Add("IMAGE",					20);
			_sGenericTypes.Add("VARBINARY",				21);
			_sGenericTypes.Add("BINARY",				21);
			_sGenericTypes.Add("UNIQUEIDENTIFIER",		22);
			_sGenericTypes.Add("SMALLDATETIME",			23);
			_sGenericTypes.Add("TIMESTAMP",				24);


			// Some MySQL entries are written through _sTypeNames and get the same codes literals
			// would: 'char' is 1, 'varchar' 3, 'nvarchar' 4, 'bigint' 11, 'image' 20, 'text' 5.
			_sMySQLTypes.Add("CHAR",					_sTypeNames["char"]);
			_sMySQLTypes.Add("VARCHAR",					_sTypeNames["varchar"]);
			_sMySQLTypes.Add("NVARCHAR",				_sTypeNames["nvarchar"]);
			_sMySQLTypes.Add("XML",						6);
			_sMySQLTypes.Add("NTEXT",					6);

			_sMySQLTypes.Add("TINYINT",					8);
			_sMySQLTypes.Add("SMALLINT",				9);
			_sMySQLTypes.Add("INT",						10);
			_sMySQLTypes.Add("YEAR",					10);
			_sMySQLTypes.Add("MEDIUMINT",				10);
			_sMySQLTypes.Add("SERIAL",					_sTypeNames["bigint"]);
			_sMySQLTypes.Add("BIGINT",					11);
			_sMySQLTypes.Add("REAL",					12);
			_sMySQLTypes.Add("FLOAT",					13);
			_sMySQLTypes.Add("NUMERIC",					14);
			_sMySQLTypes.Add("DECIMAL",					14);
			_sMySQLTypes.Add("DEC",						14);

			_sMySQLTypes.Add("MONEY",					15);
			_sMySQLTypes.Add("SMALLMONEY",				16);

			_sMySQLTypes.Add("BIT",						17);

			_sMySQLTypes.Add("DATETIME",				19);
			_sMySQLTypes.Add("BLOB",					_sTypeNames["image"]);
			_sMySQLTypes.Add("TINYBLOB",				_sTypeNames["image"]);
			_sMySQLTypes.Add("MEDIUMBLOB",				_sTypeNames["image"]);
			_sMySQLTypes.Add("LONGBLOB",				_sTypeNames["image"]);
			_sMySQLTypes.Add("TEXT",					_sTypeNames["text"]);
			_sMySQLTypes.Add("TINYTEXT",				_sTypeNames["text"]);
			_sMySQLTypes.Add("MEDIUMTEXT",				_sTypeNames["text"]);
			_sMySQLTypes.Add("LONGTEXT",				_sTypeNames["text"]);
			_sMySQLTypes.Add("VARBINARY",				21);
			_sMySQLTypes.Add("BINARY",					21);
			_sMySQLTypes.Add("UNIQUEIDENTIFIER",		22);
			_sMySQLTypes.Add("SMALLDATETIME",			23);
			// The SQL Server table maps TIMESTAMP to 24, but the MySQL one gives it the DateTime
			// code 19; ENUM is treated as VarChar (3).
			_sMySQLTypes.Add("TIMESTAMP",				_sTypeNames["datetime"]);
			_sMySQLTypes.Add("ENUM",					_sTypeNames["varchar"]);
			_sMySQLTypes.Add("SET",						_sTypeNames["unknown"]);
        }

		/// <summary>
		/// Indicates whether a string (varchar, nvarchar, char, nchar) value
		/// of this column has restricted length or maximum is used (infinite).
		/// </summary>
		private bool IsRestrictedLength
		{
			get
			{
				// True exactly for codes 1 to 4 (Char, NChar, VarChar, NVarChar), the types whose
				// width Save and Load keep as maxLength.
				return
					_type == _sTypeNames["Char"] ||
					_type == _sTypeNames["NChar"] ||
					_type == _sTypeNames["VarChar"] ||
					_type == _sTypeNames["NVarChar"] ;
			}
		}

		/// <summary>
		/// Converts current ColumnStructure data to the new supported format (like VarBinary of 0 length to Image, etc.).
		/// </summary>
		public ColumnStructure Convert()
		{
			int newType = _type;
			// A width of zero or less is read as unlimited. Char or VarChar become Text, NChar or
			// NVarChar become NText, VarBinary becomes Image, and any other type keeps its code;
			// for example VarChar with width 0 yields code 5.
			if(_width <= 0)
			{
				// special case (already determinated width as <= 0 means infinity and huge length
				if(_type == _sTypeNames["Char"] || _type == _sTypeNames["VarChar"])
					newType = _sTypeNames["Text"];
				if(_type == _sTypeNames["NChar"] || _type == _sTypeNames["NVarChar"])
					newType = _sTypeNames["NText"];
				if(_type == _sTypeNames["VarBinary"])
					newType = _sTypeNames["Image"];
			}

			// The copy goes through the raw-code constructor, so _vistaDBType is also set to the
			// new code and seed and step go in that constructor's order. The default value
			// description is not carried over.
			ColumnStructure newColumn = new ColumnStructure(
				_columnName, _caption, newType, _width, _codePage,
				_identity, _seedExpr, _incrementStepExpr, _defaultValue, null, _useDefaultInUpdate,
				_allowNull, _description, _readOnly, _compressed, _encrypted, _hidden);
			// The constructor always marks the copy checked, so the source's flag is restored
			// here; an unchecked unknown column stays unchecked.
			newColumn._checked = _checked;

			return newColumn;
		}


        /// <summary>
        /// Save the column data to the given XmlDocument and XmlNode
        /// </summary>
        public void Save(XmlDocument xmlDoc, XmlNode xmlNode)
        {
            // Writes attributes onto a node the caller created. SetNamedItem replaces an attribute
            // of the same name, so saving twice into one node leaves a single copy.
            XmlAttribute itemAtt;

            itemAtt = xmlDoc.CreateAttribute("name");
            itemAtt.Value = _columnName;
            xmlNode.Attributes.SetNamedItem(itemAtt);

            itemAtt = xmlDoc.CreateAttribute("checked");
            itemAtt.Value = _checked.ToString();
            xmlNode.Attributes.SetNamedItem(itemAtt);

            itemAtt = xmlDoc.CreateAttribute("dataType");
            itemAtt.Value = _type.ToString();
            xmlNode.Attributes.SetNamedItem(itemAtt);

			// Only the four string types get a maxLength attribute.
			if(IsRestrictedLength)
			{
                itemAtt = xmlDoc.CreateAttribute("maxLength");
				itemAtt.Value = _width.ToString();
				xmlNode.Attributes.SetNamedItem(itemAtt);
			}
        }

        /// <summary>
        /// Loads the serialized column data
        /// </summary>
        public bool Load(XmlNode xmlNode)
        {
            // Both attributes must exist: a missing one makes the indexer return null, and reading
            // Value then throws. The name is not read back, so matching the node to this column is
            // up to the caller.
            _checked = bool.Parse(xmlNode.Attributes["checked"].Value);
            _type = int.Parse(xmlNode.Attributes["dataType"].Value);
			// Tested after _type is replaced, so the width is read only when the loaded type is a
			// string type; without the attribute the current width stays.
			if(this.IsRestrictedLength)
			{
				XmlAttribute attMaxLength = xmlNode.Attributes["maxLength"];
				if(attMaxLength != null)
				{
					_width = int.Parse(attMaxLength.Value);
				}
			}

            // Always reports success; parse errors surface as exceptions instead.
            return true;
        }

        /// <summary>
        /// Generates the SQL script for this table column
        /// </summary>
        public string GenerateSQLScript(bool useInAlterClause)
        {
            // Builds one column clause. For example, a string column named Name of width 50 that
            // disallows nulls gives '[Name] <TYPE> (50) NOT NULL', followed by any further options
            // in the order below.
            StringBuilder sbOutput = new StringBuilder();
            sbOutput.Append('[');
            sbOutput.Append(_columnName);
            sbOutput.Append(']');
            sbOutput.Append(' ');

            try
            {
                // The keyword is the VDB3 VistaDBType name for _vistaDBType, upper-cased. When the
                // value has no name, GetName returns null and ToUpper throws; the catch then drops
                // the keyword, and the clause continues without a type.
                sbOutput.Append(System.Enum.GetName(typeof(VDB3::VistaDB.VistaDBType), _vistaDBType).ToUpper());
            }
            catch
            {
                // by-pass
            }

            // Codes below 5 are the four string types (1 to 4), which carry their length in
            // parentheses.
            if (_type < 5)
            {
                sbOutput.Append(' ');
                sbOutput.Append('(');
                sbOutput.Append(_width);
                sbOutput.Append(')');
            }

            if (!_allowNull)
            {
                sbOutput.Append(' ');
                sbOutput.Append("NOT NULL");
            }

            if (_readOnly)
            {
                sbOutput.Append(' ');
                sbOutput.Append("READ ONLY");
            }

            if (_encrypted)
            {
                sbOutput.Append(' ');
                sbOutput.Append("ENCRYPTED");
            }

			// The default, caption and description are passed through
			// SqlExpressions.ValidateNCharValue before being written as literals.
			if(!String.IsNullOrEmpty(_defaultValue))
			{
				sbOutput.Append(' ');
				sbOutput.Append("DEFAULT");

				sbOutput.Append(' ');
				sbOutput.Append(SqlExpressions.ValidateNCharValue(_defaultValue));
			}

            // IDENTITY (seed, step) is emitted only when the caller asks for the alter form, and
            // only for identity columns.
            if (useInAlterClause && _identity)
            {
                sbOutput.Append(' ');
                sbOutput.Append("IDENTITY");

                sbOutput.Append(' ');
                sbOutput.Append('(');
                sbOutput.Append(_seedExpr);
                sbOutput.Append(',');
                sbOutput.Append(' ');
                sbOutput.Append(_incrementStepExpr);
                sbOutput.Append(')');
            }


			// Caption and description each start a new line after the column definition.
			if(!string.IsNullOrEmpty(_caption))
			{
				sbOutput.Append(Environment.NewLine);

				sbOutput.Append("CAPTION");
				sbOutput.Append(' ');
				sbOutput.Append(SqlExpressions.ValidateNCharValue(_caption));
			}

            if (!String.IsNullOrEmpty(_description))
            {
				sbOutput.Append(Environment.NewLine);

				sbOutput.Append("DESCRIPTION");
                sbOutput.Append(' ');
				sbOutput.Append(SqlExpressions.ValidateNCharValue(_description));
            }

            return sbOutput.ToString();
        }

        #region Public Properties
        public string ColumnName
        {
            set
            {
                _columnName = value;
            }
            get
            {
                return _columnName;
            }
        }
		public string Caption
		{
			get
			{
				return _caption;
			}
		}
        /// <summary>
        /// The setter stores any integer without mapping or validation; Save and GenerateSQLScript
        /// use it as is.
        /// </summary>
        public int Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }
        /// <summary>
        /// Convert reads a width of zero or less as unlimited length.
        /// </summary>
        public int Width
        {
            get
            {
                return _width;
            }
            set
            {
                _width = value;
            }
        }
        public bool Identity
        {
            get
            {
                return _identity;
            }
        }
        public string IncrementStep
        {
            get
            {
                return _incrementStepExpr;
            }
        }
        public string DefaultValue
        {
            get
            {
                return _defaultValue;
            }
        }
        public bool UseDefaultInUpdate
        {
            get
            {
                return _useDefaultInUpdate;
            }
        }
        public bool AllowNull
        {
            get
            {
                return _allowNull;
            }
        }
        public string Description
        {
            get
            {
                return _description;
            }
        }
        public bool ReadOnly
        {
            get
            {
                return _readOnly;
            }
        }
        public bool Compressed
        {
            get
            {
                return _compressed;
            }
        }
        public bool Encrypted
        {
            get
            {
                return _encrypted;
            }
        }
        public bool Hidden
        {
            get
            {
                return _hidden;
            }
        }

		public string SeedExpr
		{
			get
			{
				return _seedExpr;
			}
		}
        public bool Checked
        {
            get
            {
                return _checked;
            }
            set
            {
                _checked = value;
            }
        }
		public int CodePage
		{
			get
			{
				return _codePage;
			}
		}

        #endregion

    }

	/// <summary>
	/// this structure stores information about a database
	/// </summary>
	public class DatabaseStructure
	{
		#region public class ViewCollection
		/// <summary>
		/// Read-only wrapper over the parent's _views array. It reads the field on every access, so
		/// it stays correct when the parent replaces the array.
		/// </summary>
		public class ViewCollection
		{
			DatabaseStructure _db;

			public ViewCollection(DatabaseStructure parent)
			{
				_db = parent;
			}

			public ViewStructure this[int i]
			{
				get
				{
					return _db._views[i];
				}
			}
			public int Count
			{
				get
				{
					// Tolerates a null array and reports 0.
					if (_db._views == null) return 0;
					return _db._views.Length;
				}
			}

			public int CheckedCount
			{
				get
				{
					// Counts views whose Checked flag is set; GenerateSQLScript uses this to
					// decide whether to turn view checking off.
					int count = 0;
					foreach(ViewStructure view in _db._views)
					{
						if (view.Checked) count++;
					}
					return count;
				}
			}
		}
		#endregion

		private TableStructure[] _tables;

		private ViewStructure[] _views;
		private ViewCollection _viewsCollection;

		/// <summary>
		/// Locale id, written to the LCID clause and also used to pick the culture handed to each
		/// table's script.
		/// </summary>
		private int _lcid;
		private bool _caseSensitive;
		private string _description;
		/// <summary>
		/// Written as the PAGE SIZE value of the CREATE DATABASE clause.
		/// </summary>
		private int _clusterSize;

		public DatabaseStructure(TableStructure[] tables, int lcid, bool caseSensitive, 
			string description, int clusterSize)
		{
			_tables = tables;

			_lcid = lcid;
			_caseSensitive = caseSensitive;
			_description = description;
			_clusterSize = clusterSize;

			// Starts with an empty view array so the view members work when no views are given;
			// the other constructor replaces it.
			_views = new ViewStructure[0];
			_viewsCollection = new ViewCollection(this);
		}

		public DatabaseStructure(TableStructure[] tables, ViewStructure[] views, int lcid, 
			bool caseSensitive, string description, int clusterSize) 
			: this(tables, lcid, caseSensitive, description, clusterSize)
		{
			// Assigned after the chained constructor has created the ViewCollection, which is why
			// that collection reads the field on each access rather than holding the array.
			_views = views;			
		}


		/// <summary>
		/// Indexes the tables array directly; an index outside 0 to TableCount-1 throws.
		/// </summary>
		public TableStructure this[int index]
		{
			get
			{
				return _tables[index];
			}
		}

		public ViewCollection Views
		{
			get
			{
				return _viewsCollection;
			}
		}

		public int ViewCount
		{
			get
			{
				return _views.Length;
			}
		}
		public int TableCount
		{
			get
			{
				return _tables.Length;
			}
		}
		public int LCID
		{
			get
			{
				return _lcid;
			}
			set
			{
				_lcid = value;
			}
		}
		public bool CaseSensitive
		{
			get
			{
				return _caseSensitive;
			}
			set
			{
				_caseSensitive = value;
			}
		}
		public string Description
		{
			get
			{
				return _description;
			}
		}
		public int ClusterSize
		{
			get
			{
				return _clusterSize;
			}
			set
			{
				_clusterSize = value;
			}
		}

		/// <summary>
		/// Returns a converted copy of the database structure with its tables and views converted.
		/// </summary>
		public DatabaseStructure Convert(int migrationType, int newLcid)
		{
			// copy and convert to new data types
			TableStructure[] tables = new TableStructure[_tables.Length];
			// New arrays of the same length are filled with converted copies, so this structure's
			// own arrays stay as they are. The migration type only affects views; only newLcid
			// replaces a setting, while case sensitivity, description and cluster size are copied.
			ViewStructure[] views = new ViewStructure[_views.Length];

			for(int i = 0, c = tables.Length; i < c; i++)
			{
				tables[i] = _tables[i].Convert();
			}
			for(int i = 0, c = views.Length; i < c; i++)
			{
				views[i] = _views[i].Convert(migrationType);
			}


			return new DatabaseStructure(tables, views, newLcid,
				_caseSensitive, _description, _clusterSize);
		}

		public string GenerateSQLScript(string fileName, string password, IMigrationDatabaseReader dbReader, bool insertDataBeforeConstraints)
		{
			// Output order is a header comment, CREATE DATABASE, checked tables, foreign keys of
			// checked tables, then checked views. Foreign keys come in a second pass, so every
			// table script comes before any key script.
			StringBuilder sbOutput = new StringBuilder();
			sbOutput.Append("/* This SQL script was generated by VistaDB DataBuilder ");
			sbOutput.Append(Application.ProductVersion);
			sbOutput.Append("*/");
			sbOutput.Append(Environment.NewLine);

			sbOutput.Append("CREATE");
			sbOutput.Append(' ');
			sbOutput.Append("DATABASE");
			sbOutput.Append(' ');
			sbOutput.Append(SqlExpressions.ValidateNCharValue(fileName));

			if(!String.IsNullOrEmpty(password))
			{
				sbOutput.Append(',');
				sbOutput.Append(' ');
				sbOutput.Append("PASSWORD");
				sbOutput.Append(' ');
				sbOutput.Append(SqlExpressions.ValidateNCharValue(password));
			}

			sbOutput.Append(',');
			sbOutput.Append(' ');
			sbOutput.Append("PAGE SIZE");
			sbOutput.Append(' ');
			sbOutput.Append(_clusterSize.ToString());

			sbOutput.Append(',');
			sbOutput.Append(Environment.NewLine);

			sbOutput.Append("LCID");
			sbOutput.Append(' ');
			sbOutput.Append(_lcid.ToString());
			sbOutput.Append(',');
			sbOutput.Append(' ');
			sbOutput.Append("CASE SENSITIVE");
			sbOutput.Append(' ');
			sbOutput.Append(_caseSensitive ? "TRUE" : "FALSE");

			if(!String.IsNullOrEmpty(_description))
			{
				sbOutput.Append(',');
				sbOutput.Append(' ');
				sbOutput.Append("DESCRIPTION");
				sbOutput.Append(' ');
				sbOutput.Append(SqlExpressions.ValidateNCharValue(_description));
			}
			sbOutput.Append(';');

			sbOutput.Append(Environment.NewLine);
			sbOutput.Append(Environment.NewLine);
			sbOutput.Append(Environment.NewLine);

			foreach(TableStructure tbl in _tables)
			{
				if(tbl.Checked)
				{
					// Each table gets the culture for _lcid; GetCultureInfo throws if the id is
					// not a known culture.
					sbOutput.Append(tbl.GenerateSqlScript(insertDataBeforeConstraints, dbReader,
						System.Globalization.CultureInfo.GetCultureInfo(_lcid)
						));
					sbOutput.Append(Environment.NewLine);
					sbOutput.Append(Environment.NewLine);
					sbOutput.Append(Environment.NewLine);
				}
			}

			foreach(TableStructure tbl in _tables)
			{
				if(tbl.Checked)
				{
					// Tables with no checked foreign keys add nothing in this pass; the count is
					// handed to the table's key script.
					int keysChecked = tbl.ForeignKeys.CheckedCount;
					if(keysChecked > 0)
					{
						sbOutput.Append(tbl.GenerateFKSqlScript(keysChecked));
						sbOutput.Append(Environment.NewLine);
						sbOutput.Append(Environment.NewLine);
						sbOutput.Append(Environment.NewLine);
					}
				}
			}

			// Views are created without checking their definitions.
			if(_viewsCollection.CheckedCount > 0)
			{
				// Emitted once, only when at least one view is checked, and ahead of every view
				// statement.
				sbOutput.Append("SET CHECK VIEW OFF");
				sbOutput.Append(';');
			}
			// View statements are separated by three line breaks, and each ends with the semicolon
			// ViewStructure adds.
			foreach(ViewStructure view in _views)
			{
				if(view.Checked)
				{
					sbOutput.Append(Environment.NewLine);
					sbOutput.Append(Environment.NewLine);
					sbOutput.Append(Environment.NewLine);
					sbOutput.Append(view.GenerateSqlScript());
				}
			}

			return sbOutput.ToString();
		}

		public void Save(string fileName, string log)
		{
			// Writes a database element holding tables, views and an optional log element with a
			// text attribute. Each table and view fills its own element in array order, which Load
			// relies on.
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.PreserveWhitespace = true;

			XmlNode xmlDatabase = xmlDoc.CreateNode(XmlNodeType.Element, "database", "");
			xmlDoc.AppendChild(xmlDatabase);

			XmlNode itemTables = xmlDoc.CreateNode(XmlNodeType.Element, "tables", "");

			XmlNode itemNode, itemNode2, itemLog;
			XmlAttribute itemAtt;

			for (int i = 0, c = _tables.Length; i < c; i++ )
			{
				itemNode = xmlDoc.CreateNode(XmlNodeType.Element, "table", "");
				_tables[i].Save(xmlDoc, itemNode);
				itemTables.AppendChild(itemNode);
			}

			xmlDatabase.AppendChild(itemTables);

			itemNode = xmlDoc.CreateNode(XmlNodeType.Element, "views", "");
			for (int i = 0, c = _views.Length; i < c; i++)
			{
				itemNode2 = xmlDoc.CreateNode(XmlNodeType.Element, "view", "");
				_views[i].Save(xmlDoc, itemNode2);
				itemNode.AppendChild(itemNode2);
			}
			xmlDatabase.AppendChild(itemNode);

			// A null log omits the element; an empty string still writes it.
			if(log != null)
			{
				itemLog = xmlDoc.CreateNode(XmlNodeType.Element, "log", "");
				itemAtt = xmlDoc.CreateAttribute("text");
				itemAtt.Value = log;
				itemLog.Attributes.SetNamedItem(itemAtt);
				xmlDatabase.AppendChild(itemLog);
			}

			xmlDoc.Save(fileName);
		}

		public bool Load(string fileName)
		{
			// A missing file counts as success and leaves every setting as it is.
			if (!System.IO.File.Exists(fileName)) return true;

			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver, loading does not fetch DTDs or other external resources the file
			// refers to.
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(fileName);

			XmlNodeList xmlNodes = xmlDoc.SelectNodes("database/tables/table");
			// The file must list exactly as many tables as this structure holds, since node i is
			// applied to table i. A count mismatch or a failed table load returns false, and
			// tables loaded before the failure keep their new values.
			if (xmlNodes.Count != _tables.Length) return false;

			for (int i = 0, c = xmlNodes.Count; i < c; i++)
			{
				if(!_tables[i].Load(xmlNodes[i])) return false;
			}

			xmlNodes = xmlDoc.SelectNodes("database/views/view");
			// Views follow the same positional rule; by this point every table has already been
			// updated.
			if(xmlNodes.Count != _views.Length) return false;
			for (int i = 0, c = xmlNodes.Count; i < c; i++)
			{
				if (!_views[i].Load(xmlNodes[i])) return false;
			}

			return true;
		}
	}

	/// <summary>
	/// Holds one view's name, SQL text and description, plus checked and compatible flags that both
	/// start true.
	/// </summary>
	public class ViewStructure
	{
		private string _viewName;
		private string _sqlState;
		private string _description;

		private bool _checked;
		private bool _isCompatible;

		public ViewStructure(string viewName, string sqlState, string description)
		{
			_viewName = viewName;
			_sqlState = sqlState;
			_description = description;

			_checked = true;
			_isCompatible = true;
		}

		/// <summary>
		/// Returns a copy of the view with a converted name. For migration type 2
		/// the SQL state is wrapped into a complete CREATE VIEW statement.
		/// </summary>
		public ViewStructure Convert(int migrationType)
		{
			// The copy starts with Checked and Compatible true whatever this view's flags are, and
			// its name goes through TableStructure.ConvertTblName.
			return new ViewStructure(
				TableStructure.ConvertTblName(_viewName),
				migrationType == 2 ? ConvertSqlState() : _sqlState,
				_description);
		}

		private string ConvertSqlState()
		{
			// Example: view V1 with description d and SQL 'SELECT * FROM T' becomes CREATE VIEW
			// [V1] DESCRIPTION [d], a new line, AS, a new line, then the SELECT; without a
			// description that part is left out.
			StringBuilder sbState = new StringBuilder("CREATE VIEW [");

			sbState.Append(_viewName);
			sbState.Append("] ");
			if(!String.IsNullOrEmpty(_description))
			{
				sbState.Append("DESCRIPTION ");
				sbState.Append('[');
				sbState.Append(_description);
				sbState.Append(']');
			}
			sbState.Append(Environment.NewLine);
			sbState.Append("AS");
			sbState.Append(Environment.NewLine);

			sbState.Append(_sqlState);

			return sbState.ToString();
		}

		public void Save(XmlDocument xmlDoc, XmlNode xmlNode)
		{
			XmlAttribute itemAtt;

			itemAtt = xmlDoc.CreateAttribute("name");
			itemAtt.Value = _viewName;
			xmlNode.Attributes.SetNamedItem(itemAtt);

			itemAtt = xmlDoc.CreateAttribute("checked");
			itemAtt.Value = _checked.ToString();
			xmlNode.Attributes.SetNamedItem(itemAtt);

			// Storing the full SQL text lets Load replace the view's text with what the file
			// holds.
			itemAtt = xmlDoc.CreateAttribute("sql");
			itemAtt.Value = _sqlState;
			xmlNode.Attributes.SetNamedItem(itemAtt);
		}

		public bool Load(XmlNode xmlNode)
		{
			// Name and description are not read back; the file's SQL replaces the current text,
			// and both attributes must be present.
			_checked = bool.Parse(xmlNode.Attributes["checked"].Value);
			_sqlState = xmlNode.Attributes["sql"].Value;

			return true;
		}

		public string GenerateSqlScript()
		{
			// Appends the terminator to the SQL text as is, so the view's statement is whatever
			// SqlState holds; for migration type 2 that is the full CREATE VIEW built by Convert.
			StringBuilder sbOutput = new StringBuilder(_sqlState);
			sbOutput.Append(';');

			return sbOutput.ToString();
		}

		#region Public Properties
		public string Name
		{
			get
			{
				return _viewName;
			}
			set
			{
				_viewName = value;
			}
		}
		public string SqlState
		{
			get
			{
				return _sqlState;
			}
			set
			{
				_sqlState = value;
			}
		}
		public string Description
		{
			get
			{
				return _description;
			}
			set
			{
				_description = value;
			}
		}
		public bool Checked
		{
			get
			{
				return _checked;
			}
			set
			{
				_checked = value;
			}
		}
		public bool Compatible
		{
			get
			{
				return _isCompatible;
			}
			set
			{
				_isCompatible = value;
			}
		}
		#endregion
	}

	#endregion
}
