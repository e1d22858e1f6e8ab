/*
 * Runs SyveNiaDataUpdater steps on small family-tree files built by FamilyDb, then reads the files
 * back through TestDb to check rows, column lists and index names. Every step goes through Update,
 * which opens a SyveNiaReader without a password, gives it to a new updater, and closes the
 * database even when the step throws. The shared rows include two facts of type 1500, tasks in
 * states 0, 2 and 1, two source links and a place, so the same data checks version settings, task
 * state swaps, bookmark cleanup, fact copying, media path rewriting and index replacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SyveNia.DataReader;
using VDB3DBStructure;
using Xunit;

namespace SyveNia.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// A FactType row in the column order ID, Name, A, B, C, FactClass, Tag, with the empty
        /// values stored as null.
        /// </summary>
        private const string Initiatory = "1500|Initiatory (LDS)||||310|_INIT";

        /// <summary>
        /// When factType is null, FactType gets no rows. The two Fact rows are stored with ID 2
        /// before ID 1 and with different Preferred values, which the Assertion checks rely on. The
        /// LinkID indexes are the ones UpdateIndexes is expected to replace.
        /// </summary>
        private static string FamilyDb(string[] settings, string factType, params string[] media)
        {
            return new TestDb()
                .Table("Setting", "ID,Name:Varchar:40,Value:Varchar:60", "", settings)
                .Table("Task", "ID,A,B,C,State", "", "1|0|0|0|0", "2|0|0|0|2", "3|0|0|0|1")
                .Table("Category", "ID,Name:Varchar:20", "", "1|People")
                .Table("FactType", "ID,Name:Varchar:30,A,B,C,FactClass,Tag:Varchar:10", "", factType == null ? new string[0] : new[] { factType })
                .Table("Fact", "ID,A,B,FactTypeID,C,D,LinkID,LinkTableID,PlaceID,TypeID,Timeframe:Varchar:20,E,F,Preferred,SourceLinkedCounts,AssertionPlaceID",
                    "<index name=\"Fact_ID_IDX\" columns=\"ID\"/><index name=\"Fact_LinkID_IDX\" columns=\"LinkID\"/>",
                    "2|0|0|1500|0|0|40|7|3|5|1900|0|0|1|4|0", "1|0|0|1500|0|0|41|8|4|6|1901|0|0|0|4|0")
                .Table("Assertion", "ID,FactID,Object1,Object2,TypeID,Timeframe:Varchar:20,G,Preferred,Evidence", "", "99|0|0|0|0||0|0|0")
                .Table("SourceLink", "ID,SourceID,LinkTableID,LinkID", "<index name=\"SourceLink_LinkID_IDX\" columns=\"LinkID\"/>", "1|1|2|5", "2|1|3|5")
                .Table("Place", "ID,Name:Varchar:40,DisplayName:Varchar:40", "", "1|Oslo|Oslo, Norway")
                .Table("MediaFile", "ID,Path:Varchar:200", "", media)
                .Table("Person", "ID,NameFactID", "")
                .Table("MediaLink", "ID,LinkID,LinkTableID,MediaFileID", "<index name=\"MediaLink_LinkID_IDX\" columns=\"LinkID\"/>")
                .Table("Note", "ID,LinkID,LinkTableID", "")
                .Save();
        }

        /// <summary>
        /// The default fact type is the Initiatory row that Mac1ToWin2011 renumbers.
        /// </summary>
        private static string FamilyDb(params string[] settings)
        {
            return FamilyDb(settings, Initiatory);
        }

        /// <summary>
        /// Runs a step on the file as a caller does: the reader's database opened, then closed
        /// </summary>
        private static T Update<T>(string file, Func<SyveNiaDataUpdater, T> step)
        {
            // No password, matching files that TestDb saves without database attributes.
            SyveNiaReader reader = new SyveNiaReader(file, null, 0, null);
            reader.OpenDatabase();
            try
            {
                return step(new SyveNiaDataUpdater(reader));
            }
            finally
            {
                reader.CloseDatabase();
            }
        }

        private static void Update(string file, Action<SyveNiaDataUpdater> step)
        {
            // The action is wrapped as a Func returning 0, so both overloads share one open and
            // close path.
            Update(file, updater => { step(updater); return 0; });
        }

        /// <summary>
        /// Finds the first row whose column 1 matches the name and returns its column 2, or null
        /// when no row matches.
        /// </summary>
        private static string Value(string file, string table, string name)
        {
            return TestDb.Rows(file, table).Find(row => row[1] == name)?[2];
        }

        /// <summary>
        /// A numeric revision reads as its value, the version stamp itself given as the revision
        /// reads -1, and a non-numeric one reads 0.
        /// </summary>
        [Theory]
        [InlineData("3", 3)]
        [InlineData("20070723", -1)]
        [InlineData("r3", 0)]
        public void FileVersion_ReadsTheStampAndTheRevision(string revision, int expected)
        {
            string file = FamilyDb("1|FileVersion|20070723", "2|FileRevision|" + revision);
            Update(file, updater =>
            {
                Assert.Equal("20070723", updater.FileVersion);
                Assert.Equal(expected, updater.FileRevision);
            });
        }

        [Fact]
        public void FTMVersionHelper_MapsStampsFoldersAndPasswords()
        {
            // An unknown older stamp maps to FTM2008. A media folder is the file name without its
            // last extension plus " Media\", and a name with no extension is kept whole. Mac02
            // shares password 1, FTM2011 password 0, and 5 matches 1.
            Assert.Equal(FTMVersion.FTM2011, FTMVersionHelper.GetVersionEnum(FTMVersionHelper.GetVersionString(FTMVersion.FTM2011)));
            Assert.Equal(FTMVersion.FTM2008, FTMVersionHelper.GetVersionEnum("19990101"));
            Assert.Equal(FTMVersionHelper.FTM2008_2009FileVersion, FTMVersionHelper.GetVersionString(FTMVersion.Mac02));
            Assert.Equal("a.b Media\\", FTMVersionHelper.GetMediaDirectory("a.b.ftm"));
            Assert.Equal("Tree Media\\", FTMVersionHelper.GetMediaDirectory("Tree"));
            Assert.Equal(FTMVersionHelper.GetPassword(1), FTMVersionHelper.GetPassword(FTMVersion.Mac02));
            Assert.Equal(FTMVersionHelper.GetPassword(0), FTMVersionHelper.GetPassword(FTMVersion.FTM2011));
            Assert.NotEqual(FTMVersionHelper.GetPassword(0), FTMVersionHelper.GetPassword(5));
            Assert.Equal(FTMVersionHelper.GetPassword(1), FTMVersionHelper.GetPassword(5));
        }

        [Fact]
        public void Mac1ToWin2008_InsertsTheRevisionCopiesFactsAndAltersTables()
        {
            // Setting IDs are 5, 2 and 3, so the inserted FileRevision row gets ID 6, one above
            // the highest.
            string file = FamilyDb("5|FileVersion|20090330", "2|BookmarkedPeople|5;x;7", "3|ProjectID|old");
            Update(file, updater => updater.Mac1ToWin2008());

            Assert.Contains(TestDb.Rows(file, "Setting"), row => row[0] == "6" && row[1] == "FileRevision" && row[2] == "1");
            Assert.Equal("20070723", Value(file, "Setting", "FileVersion"));
            // The non-numeric bookmark x is dropped and each kept ID ends with a semicolon.
            Assert.Equal("5;7;", Value(file, "Setting", "BookmarkedPeople"));
            Guid projectId;
            Assert.True(Guid.TryParse(Value(file, "Setting", "ProjectID"), out projectId));
            // Task states 0 and 2 swap, while 1 stays.
            Assert.Equal(new[] { "2", "0", "1" }, TestDb.Rows(file, "Task").GetRange(1, 3).ConvertAll(row => row[4]));

            // The existing row 99 is gone: a header and one assertion per fact. Fact 1 gives
            // Object1 41 from LinkID, Object2 4 from PlaceID, TypeID 6 and Timeframe 1901. Its
            // Preferred 0 becomes Evidence 0, while Fact 2's Preferred 1 gives Evidence 1, and
            // both assertions get Preferred 1.
            List<string[]> assertions = TestDb.Rows(file, "Assertion");
            Assert.Equal(3, assertions.Count);
            Assert.Equal(new[] { "1", "1", "41", "4", "6", "1901", null, "1", "0" }, assertions[1]);
            Assert.Equal(new[] { "2", "2", "40", "3", "5", "1900", null, "1", "1" }, assertions[2]);
            List<string[]> facts = TestDb.Rows(file, "Fact");
            // The copied column SourceLinkedCounts is dropped from Fact.
            Assert.DoesNotContain("SourceLinkedCounts", facts[0]);
            // Column 6 of the facts, in file order ID 2 then 1, now holds 2 and 1, the IDs of
            // their assertions.
            Assert.Equal(new[] { "2", "1" }, facts.GetRange(1, 2).ConvertAll(row => row[6]));
            // LinkTableID 2 becomes 0, while 3 is kept.
            Assert.Equal(new[] { "0", "3" }, TestDb.Rows(file, "SourceLink").GetRange(1, 2).ConvertAll(row => row[2]));
            List<string[]> places = TestDb.Rows(file, "Place");
            // DisplayName is dropped and the new Geo, Country, Code and coordinate columns are
            // null for existing rows.
            Assert.Equal(new[] { "ID", "Name", "Geo1", "Geo2", "Geo3", "Geo4", "Country", "Code", "Latitude", "Longitude" }, places[0]);
            Assert.Equal(new[] { "1", "Oslo", null, null, null, null, null, null, null, null }, places[1]);

            // an Assertion table without its last column: the copy fails, and the Fact table keeps its columns
            file = FamilyDb("5|FileVersion|20090330");
            // The text matches TestDb's output for a column with no extra attributes, which leaves
            // a space before "/>".
            File.WriteAllText(file, File.ReadAllText(file).Replace("<column name=\"Evidence\" type=\"Int32\" width=\"0\" />", ""));
            // Copying facts into the shortened Assertion table throws, and Fact still has its
            // column, so the drop happens only after a successful copy.
            Assert.Throws<IndexOutOfRangeException>(() => Update(file, updater => updater.Mac1ToWin2008()));
            Assert.Contains("SourceLinkedCounts", TestDb.Rows(file, "Fact")[0]);
        }

        [Fact]
        public void Mac1ToWin2010AndMac2ToWin2012_SwapTaskStatesAndCleanBookmarks()
        {
            // Both steps are expected to make the same task and bookmark changes.
            foreach (Action<SyveNiaDataUpdater> step in new Action<SyveNiaDataUpdater>[] { u => u.Mac1ToWin2010(), u => u.Mac2ToWin2012() })
            {
                string file = FamilyDb("1|BookmarkedPeople|5;x;7");
                Update(file, step);
                Assert.Equal(new[] { "2", "0", "1" }, TestDb.Rows(file, "Task").GetRange(1, 3).ConvertAll(row => row[4]));
                Assert.Equal("5;7;", Value(file, "Setting", "BookmarkedPeople"));
            }
        }

        [Fact]
        public void Mac1ToWin2011_AddsStoriesOnceAndMovesInitiatoryTo88()
        {
            string file = FamilyDb("1|FileVersion|20090330");
            // Running twice checks that the step does not repeat its inserts.
            Update(file, updater => updater.Mac1ToWin2011());
            Update(file, updater => updater.Mac1ToWin2011());

            Assert.Equal("20100406", Value(file, "Setting", "FileVersion"));
            // Exactly one Stories category, with ID 9, after two runs.
            Assert.Single(TestDb.Rows(file, "Category"), row => row[1] == "Stories" && row[0] == "9");
            // Fact type 1500 is renumbered to 88 with its other values kept, and facts that
            // pointed to 1500 now point to 88.
            Assert.Equal(new[] { "88", "Initiatory (LDS)", null, null, null, "310", "_INIT" }, TestDb.Rows(file, "FactType")[1]);
            Assert.Equal(new[] { "88", "88" }, TestDb.Rows(file, "Fact").GetRange(1, 2).ConvertAll(row => row[3]));

            // With no 1500 row to move, the step still ends with the same row 88.
            file = FamilyDb(new[] { "1|FileVersion|20090330" }, null);
            Update(file, updater => updater.Mac1ToWin2011());
            Assert.Equal(new[] { "88", "Initiatory (LDS)", null, null, null, "310", "_INIT" }, TestDb.Rows(file, "FactType")[1]);
        }

        [Fact]
        public void UpdateMediaLinks_MapsEachFileIntoTheNewMediaFolder()
        {
            // Two a.jpg files in different folders, and two rows with the same ~\b.png.
            string file = FamilyDb(new string[0], Initiatory, "1|/old/a.jpg", "2|/other/a.jpg", "3|~\\b.png", "4|~\\b.png");
            string folder = Path.GetDirectoryName(file);
            // The result maps each path in the new media folder to the file it comes from.
            Dictionary<string, string> pairs = Update(file,
                updater => updater.UpdateMediaLinks(Path.Combine(folder, "Tree.ftm"), Path.Combine("/src", "Old.ftm")));

            string media = Path.Combine(folder, "Tree Media\\");
            // The second a.jpg is renamed a_1.jpg to avoid a clash. A ~\ path resolves under the
            // old tree's media folder, and the shared b.png appears once.
            Assert.Equal(new Dictionary<string, string>
            {
                { Path.Combine(media, "a.jpg"), "/old/a.jpg" },
                { Path.Combine(media, "a_1.jpg"), "/other/a.jpg" },
                { Path.Combine(media, "b.png"), Path.Combine("/src", "Old Media\\", "b.png") },
            }, pairs);
            // Every MediaFile row is rewritten as a ~\ name in the new folder.
            Assert.Equal(new[] { "~\\a.jpg", "~\\a_1.jpg", "~\\b.png", "~\\b.png" },
                TestDb.Rows(file, "MediaFile").GetRange(1, 4).ConvertAll(row => row[1]));

            // With no media rows there is nothing to map and the result is null.
            Assert.Null(Update(FamilyDb(), updater => updater.UpdateMediaLinks(Path.Combine(folder, "Tree.ftm"), "/src/Old.ftm")));
            // A bare relative name together with an empty path make the step throw.
            Assert.ThrowsAny<Exception>(() => Update(FamilyDb(new string[0], Initiatory, "1|a.jpg", "2|"),
                updater => updater.UpdateMediaLinks(Path.Combine(folder, "Tree.ftm"), "/src/Old.ftm")));
        }

        [Fact]
        public void UpdateIndexes_ReplacesTheLinkIndexesOnceWhenRunTwice()
        {
            string file = FamilyDb();
            // Running twice must leave each index once.
            Update(file, updater => updater.UpdateIndexes());
            Update(file, updater => updater.UpdateIndexes());

            // Fact keeps its ID index and loses the LinkID one, while SourceLink and MediaLink
            // lose their LinkID indexes. Note and Person, which had no indexes, gain one each.
            Assert.Equal(new[] { "Fact_ID_IDX", "Fact_AssertionPlaceID_IDX", "Fact_Composite_IDX", "Fact_Composite_Type_IDX" },
                TestDb.Indexes(file, "Fact"));
            Assert.Equal(new[] { "SourceLink_SourceID_IDX", "SourceLink_Composite_IDX" }, TestDb.Indexes(file, "SourceLink"));
            Assert.Equal(new[] { "MediaLink_Composite_IDX" }, TestDb.Indexes(file, "MediaLink"));
            Assert.Equal(new[] { "Note_Composite_IDX" }, TestDb.Indexes(file, "Note"));
            Assert.Equal(new[] { "Person_NameFactID_IDX" }, TestDb.Indexes(file, "Person"));
        }

        [Fact]
        public void PackDatabase_WritesTheChangesToTheFile()
        {
            string file = FamilyDb();
            Update(file, updater =>
            {
                updater.Mac2ToWin2012();
                // Packing runs while the reader still has the database open, and the state swap of
                // task 1 from 0 to 2 is already in the file when TestDb reads it.
                updater.PackDatabase(file, null, null);
                Assert.Equal("2", TestDb.Rows(file, "Task")[1][4]);
            });
        }
    }
}
