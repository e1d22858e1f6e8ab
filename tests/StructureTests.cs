/*
 * Builds a small three-table database file, reads it through SyveNiaReader into a
 * DatabaseStructure, and checks what that structure holds. It also checks how Convert changes
 * types, names and views, the SQL script GenerateSQLScript writes, the XML selection Save and Load
 * keep, and how SqlExpressions escapes values. xUnit makes a new class instance for each test, so
 * every test gets its own temp file and an empty progress list. Scripts need the reader's database
 * opened before GenerateSQLScript and closed after it, since the INSERT statements carry the
 * file's rows. Most script checks only test that fragments are present and in order, through
 * AssertInOrder.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using DBStructure;
using SyveNia.DataReader;
using VDB3DBStructure;
using Xunit;
using DatabaseStructure = DBStructure.DatabaseStructure;

namespace SyveNia.Tests
{
    public class StructureTests
    {
        /// <summary>
        /// Expected fragments join lines with Environment.NewLine, so they match the generated
        /// script's line breaks on any platform.
        /// </summary>
        private static readonly string nl = Environment.NewLine;
        /// <summary>
        /// Customers covers an identity key, a sized and a zero-width Varchar, a Blob and a Date,
        /// plus a primary key and a descending index. Order Lines has a space in its name for
        /// renaming, a cascading foreign key and a check constraint. Empty has no rows. The
        /// database-level password is the "pw" that Reader passes.
        /// </summary>
        private readonly string file = new TestDb()
            .Table("Customers", "ID:Int32:4:identity=\"true\" identityStep=\"1\" identityValue=\"1\" allowNull=\"false\",Name:Varchar:30,Photo:Blob,Joined:Date,Notes:Varchar:0",
                "<index name=\"PK_Customers\" columns=\"ID\" primary=\"true\" unique=\"true\"/><index name=\"Name_IDX\" columns=\"Name\" ascending=\"false\"/>",
                "1|O'Hara|AQI=|2021-03-04|a\tb", "2|Smith|||")
            .Table("Order Lines", "ID,CustomerID,Total:Currency",
                "<foreignKey name=\"FK_Lines\" columns=\"CustomerID\" primaryTable=\"Customers\" options=\"ON_UPDATE_CASCADE\"/>" +
                "<constraint name=\"CK_Total\" expression=\"Total &gt;= 0\" description=\"Positive\"/>",
                "10|1|2.5")
            .Table("Empty", "ID", "")
            .Save("locale=\"1031\" caseSensitive=\"true\" description=\"Shop\" clusterSize=\"8\" password=\"pw\"");
        /// <summary>
        /// Filled by the reader's progress callback; only the percent is kept and the message is
        /// dropped.
        /// </summary>
        private readonly List<int> progress = new List<int>();

        /// <summary>
        /// Each call returns a new reader over the same file, so tests can read the structure and
        /// open the data with separate readers.
        /// </summary>
        private SyveNiaReader Reader()
        {
            return new SyveNiaReader(file, "pw", 0, (percent, message) => progress.Add(percent));
        }

        /// <summary>
        /// Columns are read by index into an array, so a whole list of types can be compared by
        /// position in one assertion.
        /// </summary>
        private static int[] Types(TableStructure table)
        {
            return Enumerable.Range(0, table.Columns.Count).Select(i => table.Columns[i].Type).ToArray();
        }

        /// <summary>
        /// GenerateSQLScript reads rows through the reader, so the database is opened first, and
        /// the finally block closes it even when generation throws.
        /// </summary>
        private string Script(DatabaseStructure converted, bool insertDataBeforeConstraints)
        {
            SyveNiaReader reader = Reader();
            reader.OpenDatabase();
            try
            {
                return converted.GenerateSQLScript("shop.vdb3", "pw", reader, insertDataBeforeConstraints);
            }
            finally
            {
                reader.CloseDatabase();
            }
        }

        /// <summary>
        /// Each part is searched for from the end of the previous match, so the check proves order
        /// but not adjacency. The failure message carries the search offset and the whole text for
        /// diagnosis.
        /// </summary>
        private static void AssertInOrder(string text, params string[] parts)
        {
            int at = 0;
            foreach (string part in parts)
            {
                int found = text.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "missing after " + at + ": " + part + nl + text);
                at = found + part.Length;
            }
        }

        [Fact]
        public void GetDatabaseStructure_ReadsSettingsColumnsAndKeys()
        {
            DatabaseStructure db = Reader().GetDatabaseStructure();

            // One report before any table and one after each of the three tables, with one third
            // and two thirds shown truncated as 33 and 66.
            Assert.Equal(new[] { 0, 33, 66, 100 }, progress);
            Assert.Equal(3, db.TableCount);
            Assert.Equal(1031, db.LCID);
            Assert.True(db.CaseSensitive);
            Assert.Equal("Shop", db.Description);
            Assert.Equal(8, db.ClusterSize);
            Assert.Equal(new[] { 10, 3, 20, 23, 3 }, Types(db[0]));
            Assert.True(db[0].Columns[0].Identity);
            Assert.Equal(0, db[0].ForeignKeys.Count);
            ForeignKeyStructure key = db[1].ForeignKeys[0];
            Assert.Equal("Customers", key.PrimaryTable);
            // IndexName holds the key's column list, CustomerID, not the key's own name FK_Lines.
            Assert.Equal("CustomerID", key.IndexName);
            // ON_UPDATE_CASCADE gives OnUpdate 1, and with no delete option OnDelete stays 0,
            // which the script writes as ON DELETE NO ACTION.
            Assert.Equal(1, key.OnUpdate);
            Assert.Equal(0, key.OnDelete);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            // Construction and the read are both inside the lambda, so the test passes whichever
            // of them refuses the password.
            Assert.Throws<InvalidOperationException>(() => new SyveNiaReader(file, "other", 0, null).GetDatabaseStructure());
        }

        [Fact]
        public void OpenTable_GivesTheCheckedColumnsOfEachRowUntilNull()
        {
            SyveNiaReader reader = Reader();
            TableStructure customers = reader.GetDatabaseStructure()[0];
            // GetRecord takes the structure as an argument, so unchecking Photo here drops it from
            // every record read later.
            customers.Columns[2].Checked = false;
            // GetDatabaseStructure above worked without it, but row counts and OpenTable need the
            // database opened.
            reader.OpenDatabase();

            Assert.Equal(2, reader.GetTableRowCount("Customers"));
            IMigrationTableReader rows = reader.OpenTable("Customers");
            // Four values for five columns because Photo is skipped; the Date comes back as a
            // DateTime at midnight and the tab stays a raw character.
            Assert.Equal(new object[] { 1, "O'Hara", new DateTime(2021, 3, 4), "a\tb" }, rows.GetRecord(customers));
            // Empty stored values come back as null.
            Assert.Equal(new object[] { 2, "Smith", null, null }, rows.GetRecord(customers));
            // Null marks the end of the rows.
            Assert.Null(rows.GetRecord(customers));
            // A table reader that was closed returns null instead of throwing.
            IMigrationTableReader closed = reader.OpenTable("Customers");
            closed.Close();
            Assert.Null(closed.GetRecord(customers));
            reader.CloseDatabase();
        }

        [Fact]
        public void Convert_TakesTheNewLcidAndValidNames()
        {
            // The first argument is the migration type (2 here) and the second the target LCID;
            // the case-sensitivity setting carries over unchanged.
            DatabaseStructure converted = Reader().GetDatabaseStructure().Convert(2, 1033);

            Assert.Equal(1033, converted.LCID);
            Assert.True(converted.CaseSensitive);
            // Only the zero-width Notes column changes, from 3 to 5.
            Assert.Equal(new[] { 10, 3, 20, 23, 5 }, Types(converted[0]));
            // The space and the hyphen become underscores, while the accented letter is kept.
            Assert.Equal("Order_Lines_2é", TableStructure.ConvertTblName("Order Lines-2é"));
        }

        /// <summary>
        /// Widths of 0 or -1 turn types 3, 4 and 21 into 5, 6 and 20, while a positive width such
        /// as 50 leaves type 3 as it is.
        /// </summary>
        [Theory]
        [InlineData(3, 0, 5)]
        [InlineData(4, -1, 6)]
        [InlineData(21, 0, 20)]
        [InlineData(3, 50, 3)]
        public void ColumnConvert_TurnsUnlimitedWidthsIntoLargeTypes(int type, int width, int converted)
        {
            ColumnStructure column = new ColumnStructure("c", null, type, width, 0, false, null, null, null, null, false, true, null, false, false, false, false);
            Assert.Equal(converted, column.Convert().Type);
        }

        [Fact]
        public void GenerateSQLScript_WritesHeaderTablesRowsConstraintsThenKeys()
        {
            // Migration type 2, with constraints written before the data.
            string script = Script(Reader().GetDatabaseStructure().Convert(2, 1033), false);

            // Expected order: database header, Customers table, identity set by ALTER after the
            // create, key and index, Customers rows, then Order_Lines with its check before its
            // rows, and the foreign key after all of it. Quotes are doubled, the tab becomes
            // NChar(9), the Blob column is written as IMAGE, the Date column as SMALLDATETIME and
            // the zero-width Varchar as TEXT.
            AssertInOrder(script,
                "CREATE DATABASE 'shop.vdb3', PASSWORD 'pw', PAGE SIZE 8," + nl + "LCID 1033, CASE SENSITIVE TRUE, DESCRIPTION 'Shop';",
                "CREATE TABLE [Customers]" + nl + "(" + nl + "[ID] INT NOT NULL," + nl + "[Name] VARCHAR (30)," + nl +
                    "[Photo] IMAGE," + nl + "[Joined] SMALLDATETIME," + nl + "[Notes] TEXT" + nl + ");",
                "ALTER TABLE [Customers] ALTER COLUMN [ID] INT NOT NULL IDENTITY (1, 1);",
                "ALTER TABLE [Customers] ADD CONSTRAINT [PK_Customers] PRIMARY KEY ([ID]);",
                "CREATE INDEX [Name_IDX] ON [Customers] ([Name] DESC);",
                "INSERT INTO [Customers] ([ID], [Name], [Photo], [Joined], [Notes]) VALUES (1, 'O''Hara', 0x0102, '3/4/2021 12:00:00 AM', 'a'+NChar(9)+'b');",
                "INSERT INTO [Customers] ([ID], [Name], [Photo], [Joined], [Notes]) VALUES (2, 'Smith', NULL, NULL, NULL);",
                "CREATE TABLE [Order_Lines]",
                "ALTER TABLE [Order_Lines] ADD CONSTRAINT [CK_Total] CHECK (Total >= 0) DESCRIPTION 'Positive';",
                "INSERT INTO [Order_Lines] ([ID], [CustomerID], [Total]) VALUES (10, 1, 2.5);",
                "ALTER TABLE [Order_Lines] ADD CONSTRAINT [FK_Lines] FOREIGN KEY ([CustomerID]) REFERENCES [Customers] ON UPDATE CASCADE ON DELETE NO ACTION;");
            // A foreign key does not also produce an index of the same name.
            Assert.DoesNotContain("INDEX [FK_Lines]", script);
        }

        [Fact]
        public void GenerateSQLScript_LeavesOutWhatIsUncheckedAndCanInsertRowsFirst()
        {
            DatabaseStructure converted = Reader().GetDatabaseStructure().Convert(2, 1033);
            converted[0].Columns[2].Checked = false;
            converted[1].ForeignKeys[0].Checked = false;

            // With insertDataBeforeConstraints true, rows come before the identity ALTER, and the
            // unchecked Photo and foreign key vanish from the script.
            string script = Script(converted, true);
            AssertInOrder(script, "INSERT INTO [Customers] ([ID], [Name], [Joined], [Notes]) VALUES (1,", "ALTER TABLE [Customers] ALTER COLUMN");
            Assert.DoesNotContain("[Photo]", script);
            Assert.DoesNotContain("FOREIGN KEY", script);

            // Unchecking the whole table removes its inserts and index, both matched by
            // "[Customers] (", yet the re-checked foreign key is still written and still
            // references it.
            converted[0].Checked = false;
            converted[1].ForeignKeys[0].Checked = true;
            script = Script(converted, true);
            Assert.DoesNotContain("[Customers] (", script);
            Assert.Contains("REFERENCES [Customers]", script);
        }

        [Fact]
        public void ViewsAreWrappedForMigrationType2Only()
        {
            // No tables and no reader are needed, since the script only writes the header and the
            // view.
            DatabaseStructure db = new DatabaseStructure(new TableStructure[0],
                new[] { new ViewStructure("Totals", "SELECT 1", "Sums") }, 1033, false, null, 1);

            // Migration type 1 keeps the view text as given.
            Assert.Equal("SELECT 1", db.Convert(1, 1033).Views[0].SqlState);
            // This first result is thrown away, so the assertion below also covers converting the
            // same structure twice.
            db.Convert(2, 1033);
            Assert.EndsWith("SET CHECK VIEW OFF;" + nl + nl + nl + "CREATE VIEW [Totals] DESCRIPTION [Sums]" + nl + "AS" + nl + "SELECT 1;",
                db.Convert(2, 1033).GenerateSQLScript("v", null, null, false));
        }

        [Fact]
        public void SaveThenLoad_RestoresTheSelection()
        {
            // Changes to width, column, table and key selection, made on a converted structure,
            // are saved and then loaded onto one that was never converted.
            DatabaseStructure converted = Reader().GetDatabaseStructure().Convert(2, 1033);
            converted[0].Columns[1].Width = 80;
            converted[0].Columns[2].Checked = false;
            converted[1].Checked = false;
            converted[1].ForeignKeys[0].Checked = false;
            converted.Save(file + ".xml", "log");

            DatabaseStructure fresh = Reader().GetDatabaseStructure();
            Assert.True(fresh.Load(file + ".xml"));
            Assert.Equal(80, fresh[0].Columns[1].Width);
            Assert.False(fresh[0].Columns[2].Checked);
            // Load also restores the converted type 5 of Notes, which the fresh structure reads as
            // 3.
            Assert.Equal(5, fresh[0].Columns[4].Type);
            Assert.False(fresh[1].Checked);
            Assert.False(fresh[1].ForeignKeys[0].Checked);
        }

        [Fact]
        public void Load_AcceptsAMissingFileAndRejectsOtherCounts()
        {
            DatabaseStructure db = Reader().GetDatabaseStructure();
            // A missing file counts as success, with nothing to restore.
            Assert.True(db.Load(file + ".none"));

            // A saved file with one table against the three being loaded is rejected.
            new DatabaseStructure(new[] { db[0] }, 1033, false, null, 1).Save(file + ".xml", null);
            Assert.False(db.Load(file + ".xml"));

            // Three tables but only one column for the five-column Customers table: column counts
            // are checked too.
            File.WriteAllText(file + ".xml", "<database><tables><table checked=\"True\"><column checked=\"True\" dataType=\"10\"/></table>" +
                "<table checked=\"True\"/><table checked=\"True\"/></tables><views/></database>");
            Assert.False(db.Load(file + ".xml"));
        }

        [Fact]
        public void ImportedColumns_AreTypedBySourceConvertedAndScripted()
        {
            // Columns B and E are Varchar only so the rows fit; the structure below gives them
            // other source types.
            string imported = new TestDb().Table("Imported", "A,B:Varchar:20,C:Guid,D,E:Varchar:5", "",
                "7|x|5b4e7e4a-08c8-4d3c-9a5b-2f0a6a1c9d11|8|y").Save();
            // Covers each constructor: a numeric type, a SQL type name, an OleDbType, and the
            // names MEDIUMINT and GEOGRAPHY.
            ColumnStructure[] columns =
            {
                new ColumnStructure("A", null, 10, 4, 0, false, null, null, null, null, false, true, null, false, false, false, false),
                new ColumnStructure("B", null, "nvarchar", 20, 0, false, null, null, null, false, true, null, false, false, false, false),
                new ColumnStructure("C", null, OleDbType.Guid, true, false, 16, 0, false, null, null, null, false, true, null, false, false, false, false),
                new ColumnStructure("D", null, "MEDIUMINT", false, false, 4, 0, false, null, null, null, false, true, null, false, false, false, false),
                new ColumnStructure("E", null, "GEOGRAPHY", 5, 0, false, null, null, null, false, true, null, false, false, false, false),
            };
            DatabaseStructure db = new DatabaseStructure(new[] { new TableStructure(columns, null, null, null, "Imported", null) },
                1033, false, null, 1).Convert(2, 1033);
            // GEOGRAPHY converts to type 31, and the script below leaves column E out of both
            // CREATE TABLE and INSERT.
            Assert.Equal(31, db[0].Columns[4].Type);

            SyveNiaReader reader = new SyveNiaReader(imported, null, 0, null);
            reader.OpenDatabase();
            string script = db.GenerateSQLScript("i", null, reader, true);
            reader.CloseDatabase();
            // MEDIUMINT is written as INT, and the Guid value is inserted as quoted text.
            Assert.Contains("(" + nl + "[A] INT," + nl + "[B] NVARCHAR (20)," + nl + "[C] UNIQUEIDENTIFIER," + nl + "[D] INT" + nl + ");", script);
            Assert.Contains("INSERT INTO [Imported] ([A], [B], [C], [D]) VALUES (7, 'x', '5b4e7e4a-08c8-4d3c-9a5b-2f0a6a1c9d11', 8);", script);
        }

        [Theory]
        [InlineData(false, true, 6)]
        [InlineData(false, false, 4)]
        [InlineData(true, false, 2)]
        public void OleDbWideText_IsTypedByLengthAndBlob(bool fixedLength, bool isBLOB, int type)
        {
            // WChar is typed 2 for fixed length, 4 for variable length, and 6 when it is also a
            // BLOB.
            Assert.Equal(type, new ColumnStructure("c", null, OleDbType.WChar, fixedLength, isBLOB, 10, 0, false, null, null, null,
                false, true, null, false, false, false, false).Type);
        }

        [Fact]
        public void Validate_EscapesQuotesControlCharactersBlobsAndDates()
        {
            // Quotes are doubled; control characters become NChar(code) joined to the quoted text
            // with +; an empty string gives '' and null gives null.
            Assert.Equal("'O''Hara'", SqlExpressions.ValidateNCharValue("O'Hara"));
            Assert.Equal("NChar(9)+NChar(10)+'a'+NChar(13)", SqlExpressions.ValidateNCharValue("\t\na\r"));
            Assert.Equal("''", SqlExpressions.ValidateNCharValue(""));
            Assert.Null(SqlExpressions.ValidateNCharValue(null));
            // Blobs are written as 0x followed by uppercase hex, so 171 becomes AB.
            Assert.Equal("0x01AB", SqlExpressions.ValidateBlobValue(new byte[] { 1, 171 }));
            // The date follows the culture passed in, so de-DE gives day.month.year with a 24-hour
            // time.
            Assert.Equal("'04.03.2021 05:06:07'", SqlExpressions.ValidateDateTimeValue(new DateTime(2021, 3, 4, 5, 6, 7),
                CultureInfo.GetCultureInfo("de-DE")));
        }
    }
}
