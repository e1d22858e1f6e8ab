namespace SyveNia.DataReader
{
    /// <summary>
    /// Implements IMigrationTableReader interface for VistaDB 2.0 DDA
    /// </summary>
    public class TableReader : DBStructure.IMigrationTableReader
    {
        private VistaDB.VistaDBTable table;

        /// <summary>
        /// Opens the table and places the cursor on the first row; an empty table is closed at
        /// once, so the first GetRecord call returns null.
        /// </summary>
        internal TableReader(VistaDB.VistaDBTable table)
        {
            // open table
            table.Open();
            // move cursor to the first position
            table.First();
            this.table = table;

            // if retrieved set is empty close the table
            if (table.EndOfSet())
            {
                this.table.Close();
            }
        }

        #region IMigrationTableReader Members

        /// <summary>
        /// Gets record
        /// </summary>
        /// <param name="tblStruct">Table structure</param>
        /// <returns>Values of the checked columns, or null if the table is closed</returns>
        public object[] GetRecord(DBStructure.TableStructure tblStruct)
        {
            // A closed table means every row has been read or Close was called; null is the
            // end-of-data signal for the caller.
            if (!table.Opened)
            {
                return null;
            }

            // retrieve values from all the columns
            object[] ret = new object[tblStruct.Columns.CheckedCount];
            // Column i of the table lines up with tblStruct.Columns[i], while j counts only
            // checked columns, so ret holds checked values in table order. With five columns and
            // columns 1 and 3 checked, ret has length 2 and holds the values of columns 1 and 3.
            for (int i = 0, j = 0, count = table.ColumnCount(); i < count; i++)
            {
                // verify if current column is checked
                // in case the column is not checked
                // the value will not be retrieved
                if (tblStruct.Columns[i].Checked)
                {
                    // j never passes CheckedCount because it only advances on checked columns.
                    ret[j++] = table.GetObject(i);
                }                
            }

            // move cursor to next position
            table.Next();

            // verify if there are any records left to read
            // in case retrieved set is empty close the table
            if (table.EndOfSet())
            {
                // Closing here after the last row makes the next call return null instead of
                // reading past the end.
                table.Close();
            }

            return ret;
        }
        
        /// <summary>
        /// Closes the table
        /// </summary>
        public void Close()
        {
            table.Close();
        }
        #endregion
    }
}
