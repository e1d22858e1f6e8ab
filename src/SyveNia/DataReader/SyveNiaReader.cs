namespace SyveNia.DataReader
{
	/// <summary>
	/// Reports the reader's progress in percent with a message
	/// </summary>
	public delegate void ThreadCallBack(int percent, string message);

	public class SyveNiaReader : DBStructure.IMigrationDatabaseReader
	{
		private string databaseName;
		private string password;
		private VistaDB.CypherType cypher;
		private VistaDB.VistaDBDatabase database;
		private ThreadCallBack callBack;

		/// <param name="databaseName">name of the database.</param>
		/// <param name="password">database password</param>
		/// <param name="cypher">cipher type</param>
		/// <param name="callBack">call back delegate to report progress</param>
		public SyveNiaReader(string databaseName, string password, int cypher, ThreadCallBack callBack)
		{
			this.databaseName = databaseName;
			this.password = password;
			this.cypher = (VistaDB.CypherType)cypher;

            // The database opens exclusively, with the cipher and password applied before any
            // Connect call made by this class.
            database = new VistaDB.VistaDBDatabase(this.databaseName);
            database.Exclusive = true;
            database.Cypher = this.cypher;
            database.Password = this.password;

			this.callBack = callBack;
		}

		/// <summary>
		/// Gets the database the reader works on
		/// </summary>
		public VistaDB.VistaDBDatabase DB
		{
			get { return database; }
		}

		#region IMigrationDatabaseReader implementation

		/// <summary>
		/// Gets database structure
		/// </summary>
		/// <returns>Database structure</returns>
		public DBStructure.DatabaseStructure GetDatabaseStructure()
		{
			// Stays null only if an exception leaves the try block, in which case the method does
			// not return normally.
			DBStructure.DatabaseStructure databaseStructure = null;
			string[] arrTables = null;

			// connect to the database
			database.Connect();
			// Connect runs before the try block, so a failed connect never reaches the Close in
			// finally.
			if (callBack != null)
				callBack(0, "Loading tables list...");

			try
			{
				// retrieve table list
				database.EnumTables(out arrTables);

				// EnumTables may leave the array null; treating that as zero tables gives an empty
				// structure instead of an exception.
				DBStructure.TableStructure[] tables = new DBStructure.TableStructure[arrTables == null ? 0 : arrTables.Length];
				for (int i = 0, count = arrTables == null ? 0 : arrTables.Length; i < count; i++)
				{
					// Progress is the share of the tables read so far, so the last table reports 100.
					if (callBack != null)
						callBack(100 * (i + 1) / count, string.Format("Loading schema of table {0}", arrTables[i]));
					tables[i] = GetTableStructure(arrTables[i]);
				}

				// This format has no views, so an empty array is passed to keep ViewCount and the
				// view loops at zero.
				VDB3DBStructure.ViewStructure[] views = new VDB3DBStructure.ViewStructure[0];
				// retrieve general information from the database
				databaseStructure = new DBStructure.DatabaseStructure(tables, views,
					database.Locale, database.CaseSensitive, database.Description,
					database.ClusterSize);
			}
			finally
			{
				// close the database
				database.Close();
			}

			return databaseStructure;
		}

		/// <summary>
		/// Gets table structure
		/// </summary>
		/// <param name="tableName">Table name</param>
		/// <returns>Table structure</returns>
		private DBStructure.TableStructure GetTableStructure(string tableName)
		{
			VDB3DBStructure.ColumnStructure[] columns;
			DBStructure.IndexStructure[] indexes;
			DBStructure.ForeignKeyStructure[] foreignKeys;
			DBStructure.ConstraintStructure[] constraints;

			string[] arrIndexes;
			string[] arrForeignKeys = null;
			string[] arrConstraints;

			DBStructure.TableStructure tableStructure = null;

			// open the table
			VistaDB.VistaDBTable table = new VistaDB.VistaDBTable(database, tableName);
			// Every path below closes the table in finally, including failures in the column or
			// key readers.
			table.Open();

			try
			{
				// get the columns structure
				// for each column in the table
				columns = new VDB3DBStructure.ColumnStructure[table.ColumnCount()];
				for (int i = 0, count = columns.Length; i < count; i++)
				{
					// get info about the column and format it
					// as a ColumnStructure
					columns[i] = GetColumnStructure(table.Columns[i]);
				}
				
				// get the foreign keys structures
				// get the list of the foreign key names
				table.EnumForeignKeys(out arrForeignKeys);
				
				// verify if there are any foreign 
				// keys in the table
				if (arrForeignKeys == null)
				{
					// Null means no foreign keys, not an empty array, and consumers of
					// TableStructure must allow for that.
					foreignKeys = null;
				}
				else
				{
					// initialize the array of the foreign key
					// structures with the number of keys in the table
					foreignKeys = new DBStructure.ForeignKeyStructure[arrForeignKeys.Length];
					// for each foreign key name in the list
					for (int i = 0, count = arrForeignKeys.Length; i < count; i++)
					{
						// Foreign keys are read before indexes because their names are needed to
						// filter the index list.
						foreignKeys[i] = GetForeignKeyStructure(table, arrForeignKeys[i]);
					}
				}

				// get the indexes structures
				// get the list of the indexes names
				table.EnumIndexes(out arrIndexes);

				// verify if there are any other indexes in the table
				// except the relations;
				// the foreign keys are considered as indexes and that is why
				// we need to verify them separatelly
				if (arrIndexes == null || (arrForeignKeys != null && arrIndexes.Length == arrForeignKeys.Length))
				{
					// Foreign keys are also listed as indexes, so when both counts are equal every
					// index is assumed to be a foreign key and none is kept.
					indexes = null;
				}
				else
				{
					// initialize the array of the index
					// structures with the number of indexes in the table
					indexes = new DBStructure.IndexStructure[arrIndexes.Length - (arrForeignKeys == null ? 0 : arrForeignKeys.Length)];
					// for each index name in the list
					for (int i = 0, j = 0, count = arrIndexes.Length; i < count; i++)
					{
						// get the info about the index and format it
						// as a IndexStructure

						bool found = false;
						// in first step we separate the indexes form the replation
						// because the foreign keys are considered as indexes and
						// will be retrieved twice
						if (arrForeignKeys != null)
						{
							// Names are compared case-insensitively with the invariant culture, so
							// a foreign key and an index whose names differ only in case are
							// treated as the same.
							for (int k = 0, kCount = arrForeignKeys.Length; k < kCount; k++)
							{
								// verify if index name is a foreign key
								if (string.Compare(arrIndexes[i], arrForeignKeys[k], true,
									System.Globalization.CultureInfo.InvariantCulture) == 0)
								{
									found = true;
									break;
								}
							}
						}

						if (!found)
						{
							// j only advances for indexes that are not foreign keys, so it fills
							// exactly the slots allocated above.
							indexes[j++] = GetIndexStructure(table, arrIndexes[i]);
						}
					}
				}
				
				// get contraints
				// get the list of the constraint names
				table.EnumConstraints(out arrConstraints);

				// verify if there are any constraint in the table
				if (arrConstraints == null)
				{
					// Null means no constraints, matching the handling of foreign keys and
					// indexes.
					constraints = null;
				}
				else
				{
					constraints = new DBStructure.ConstraintStructure[arrConstraints.Length];
					for (int i = 0, count = arrConstraints.Length; i < count; i++)
					{
						// get the info about the constraint and format it
						// as a ConstraintStructure
						constraints[i] = GetConstraintStructure(table, arrConstraints[i]);
					}
				}

                // retrieve general information about the table and format
				// the given information as a TableStructure
				tableStructure = new DBStructure.TableStructure(columns, indexes,
					foreignKeys, constraints, tableName, table.Description);
			}
			finally
			{
				// close the table
				table.Close();
			}

			return tableStructure;
		}

		/// <summary>
		///  Gets column structure
		/// </summary>
		/// <param name="column">columns</param>
		/// <returns>Column structure</returns>
		private VDB3DBStructure.ColumnStructure GetColumnStructure(VistaDB.VistaDBColumn column)
		{
			// format all the column information as a ColumnStructure
			return new VDB3DBStructure.ColumnStructure(
					column.Name, // column name
					column.ColumnCaption, // column caption
					column.VistaDBType, // column type
					column.ColumnWidth, // column width
					0, // column decimals
					column.Identity, // column identity
					column.IdentityStep.ToString(), // column identity step
					column.Identity ? column.IdentityValue : column.DefaultValue, // column default value/identity start
					column.UseDefaultInUpdate, // use default in update
					column.AllowNull, // column allow nulls
					column.ColumnDescription, // column description
					column.ReadOnly, // column read only
					column.Packed, // column packed
					column.Encrypted, // column encrypted
					column.Hidden // column hidden
				);
		}

		/// <summary>
		/// Gets index structure
		/// </summary>
		/// <param name="indexName">index name</param>
		/// <param name="table">Table</param>
		/// <returns>Index structure</returns>
		private DBStructure.IndexStructure GetIndexStructure(VistaDB.VistaDBTable table, string indexName)
		{
			bool unique;
			bool clustered;
			bool ascending;
			bool active;
			bool partial;
			bool primary;
			int maxKeyLength;
			string expression;
			string filter;

			// get the additional info about the index
			table.GetIndex(indexName, out unique, out maxKeyLength, out clustered, out ascending,
				out active, out expression, out partial, out primary, out filter);
			// fomat the given information as a IndexStructure
			return new DBStructure.IndexStructure(
				indexName, // index name
				primary, // is primary
				expression, // index expression
				filter, // index filter
				unique, 
				clustered, 
				ascending,
				partial);
		}

		/// <summary>
		/// Gets foreign key structure
		/// </summary>
		/// <param name="foreignKeyName">foreign key name</param>
		/// <param name="table">Table</param>
		/// <returns>Foreign key structure</returns>
		private DBStructure.ForeignKeyStructure GetForeignKeyStructure(VistaDB.VistaDBTable table, string foreignKeyName)
		{
			string primaryTable;
			string foreignTable;
			string indexName;
			VistaDB.VistaDBDatabase.VDBForeignKeyOptions options;

			// get additional info about the foreign key
			indexName = table.GetForeignKey(foreignKeyName, out foreignTable, out primaryTable, out indexName, out options);
			int onUpdate = 0;
			int onDelete = 0;
			// Only the cascade flags are mapped: 1 means cascade, and 0 covers every other option.
			if ((options & VistaDB.VistaDBDatabase.VDBForeignKeyOptions.ON_UPDATE_CASCADE) != 0)
				onUpdate = 1;
			if ((options & VistaDB.VistaDBDatabase.VDBForeignKeyOptions.ON_DELETE_CASCADE) != 0)
				onDelete = 1;

			// format the given information as a ForeignKeyStructure
			return new DBStructure.ForeignKeyStructure(
				foreignKeyName,
				primaryTable,
				foreignTable,
				indexName,
				onDelete, // on delete action
				onUpdate // on update action
			);
		}

		/// <summary>
		/// Gets constraint structure
		/// </summary>
		/// <param name="constraintName">constraint name</param>
		/// <param name="table">table</param>
		/// <returns>Constraint structure</returns>
		private DBStructure.ConstraintStructure GetConstraintStructure(VistaDB.VistaDBTable table, string constraintName)
		{
			// get constraint and constraint description (with error message)
			// and format thiem as a ConstraintStructure
			string expression = table.GetConstraint(constraintName);
			string expressionDescription = table.GetConstraintDescription(constraintName);

            return new DBStructure.ConstraintStructure(
              constraintName, expression, expressionDescription);
		}

		/// <summary>
		/// Open database
		/// </summary>
		public void OpenDatabase()
		{
			// OpenDatabase, OpenTable and GetTableRowCount rely on this connection;
			// GetDatabaseStructure closes the database itself when it finishes.
			database.Connect();
		}

		/// <summary>
		/// Close database
		/// </summary>
		public void CloseDatabase()
		{
            database.Close();
		}

		/// <summary>
		/// Opens the given table for reading its records.
		/// </summary>
		/// <param name="tableName">name of the table</param>
		/// <returns>reader of the table records</returns>
		public DBStructure.IMigrationTableReader OpenTable(string tableName)
		{
            // open the table
            VistaDB.VistaDBTable table = new VistaDB.VistaDBTable(database, tableName);            
            // The TableReader opens the table; the caller must call Close if it stops before
            // reaching the end of the rows.
            return new TableReader(table);
		}

		/// <summary>
		/// Gets the number of the rows in the given table
		/// </summary>
		/// <param name="tableName">table name</param>
		/// <returns>Row count</returns>
		public long GetTableRowCount(string tableName)
		{
            // open the table
            VistaDB.VistaDBTable table = new VistaDB.VistaDBTable(database, tableName);
			table.Open();

			try
			{
				// return the row count for the given table
				return table.RowCount();
			}
			finally
			{
				// close the table
				table.Close();
			}
		}
		#endregion
	}
}
