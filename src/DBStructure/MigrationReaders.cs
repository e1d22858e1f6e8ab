namespace DBStructure
{
    /// <summary>
    /// Reads the structure and the rows of a database to migrate
    /// </summary>
    public interface IMigrationDatabaseReader
    {
        /// <summary>
        /// Gets database structure
        /// </summary>
        DatabaseStructure GetDatabaseStructure();

        /// <summary>
        /// Opens the database before its tables are read
        /// </summary>
        void OpenDatabase();

        /// <summary>
        /// Closes the database
        /// </summary>
        void CloseDatabase();

        /// <summary>
        /// Opens the given table for reading its records
        /// </summary>
        IMigrationTableReader OpenTable(string tableName);

        /// <summary>
        /// Gets the number of the rows in the given table
        /// </summary>
        long GetTableRowCount(string tableName);
    }

    /// <summary>
    /// Reads the records of one table
    /// </summary>
    public interface IMigrationTableReader
    {
        /// <summary>
        /// Gets the values of the checked columns of the next record, or null after the last one
        /// </summary>
        object[] GetRecord(TableStructure tblStruct);

        /// <summary>
        /// Closes the table
        /// </summary>
        void Close();
    }
}
