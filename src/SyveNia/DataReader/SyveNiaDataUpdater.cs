/*
 * Applies in-place schema and data migrations to a VistaDB database that is already open, reached
 * through the reader given to the constructor. FileVersion reads the stored version and revision
 * from the Setting table and caches both. The Mac*ToWin* steps rewrite rows and columns across the
 * Setting, Task, Fact, Assertion, SourceLink, Place, Category and FactType tables, and every step
 * calls the shared UpdateTasksAndSettings. UpdateMediaLinks turns stored media paths into the "~\"
 * relative form and returns a destination-to-source path map. UpdateIndexes swaps single-column
 * indexes for composite ones. Each method opens and closes its own table cursors on the shared DB
 * field.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VDB3DBStructure;
using System.IO;
using VistaDB;

namespace SyveNia.DataReader
{
    public class SyveNiaDataUpdater : VDB3DBStructure.IMigrationDataUpdater
    {
        #region Private Fields

        /// <summary>
        /// The database shared with the reader; this class never opens or closes it, only tables
        /// inside it.
        /// </summary>
        VistaDB.VistaDBDatabase DB = null;
        /// <summary>
        /// Cached stored version text; null means the Setting table has not been read yet.
        /// </summary>
        String fileVersion = null;
        /// <summary>
        /// Set only inside the FileVersion getter, so it stays 0 until FileVersion has been read
        /// once.
        /// </summary>
        Int32 fileRevision = 0;

        #endregion

        #region Constructor & Destructor

        /// <summary>
        /// Reuses the reader's open database instead of opening a second handle on the file.
        /// </summary>
        public SyveNiaDataUpdater(SyveNiaReader reader)
        {
            this.DB = reader.DB;
        }
        ~SyveNiaDataUpdater()
        {
            this.DB = null;
        }

        #endregion


        #region IMigrationDataUpdater Members

        public String FileVersion
        {
            get
            {
                // The first read does the table work, and later reads return the cache, so the
                // revision is also filled only once.
                if (fileVersion == null)
                {
                    VistaDBTable tbl = new VistaDBTable(DB, "Setting");
                    tbl.Open();
                    tbl.SetFilter("Name = 'FileVersion'");
                    tbl.First();
                    // Column 2 of a Setting row holds its value; column 1 holds the name used by
                    // the filters.
                    fileVersion = tbl.GetString(2);
                    tbl.ResetFilter();
                    tbl.SetFilter("Name = 'FileRevision'");
                    tbl.First();
                    String revision = tbl.GetString(2);
                    // When the revision text equals the version text, the revision becomes -1.
                    // Otherwise it is parsed, and text that fails to parse leaves fileRevision at
                    // 0.
                    if (revision == this.fileVersion)
                    {
                        fileRevision = -1;
                    }
                    else
                        Int32.TryParse(revision, out fileRevision);

                    tbl.ResetFilter();
                    tbl.Close();
                }
                return fileVersion;
            }
        }

        

        public Int32 FileRevision
        {
            get { return this.fileRevision; }
        }

        public void PackDatabase(String fileName, String password, PackingCallBack callback)
        {
            // Packs the shared database in place.
            this.DB.PackDatabase();
        }

        /// <summary>
        /// Migration work shared by every Mac*ToWin* step: it swaps two task states, normalises the
        /// bookmarked-people list and gives the project a new identifier.
        /// </summary>
        private void UpdateTasksAndSettings()
        {
            VistaDBTable TaskTable = new VistaDBTable(DB, "Task");
            TaskTable.Open();
            TaskTable.First();
            Int32 taskState = -1;
            while (!TaskTable.EndOfSet())
            {
                taskState = TaskTable.GetInt32(4);
                // Task state values 0 and 2 trade places in column 4, and any other value is left
                // as it is.
                if (taskState == 0 || taskState == 2)
                {
                    TaskTable.PutInt32(4, (taskState == 0) ? 2 : 0);
                    TaskTable.Post();
                }
                TaskTable.Next();
            }
            TaskTable.Close();

            VistaDBTable settingTable = new VistaDBTable(DB, "Setting");
            settingTable.Open();
            settingTable.SetFilter("Name = 'BookmarkedPeople'");
            if (!settingTable.EndOfSet())
            {
                String temp = settingTable.GetString(2);
                if (!String.IsNullOrEmpty(temp))
                {
                    // Keeps only the entries that parse as Int32 and writes each one back with a
                    // trailing ';'. For example "12;x;007" becomes "12;7;".
                    String[] tempItems = temp.Split(';');
                    if (tempItems.Length > 0)
                    {
                        String newPeopleIDList = String.Empty;
                        int num = -1;
                        for (int i = 0; i < tempItems.Length; i++)
                        {
                            if (Int32.TryParse(tempItems[i], out num))
                                newPeopleIDList += String.Format("{0};", num);
                        }
                        // The row is written only when at least one entry survived and the result
                        // differs from the stored text, ignoring case.
                        if (!String.IsNullOrEmpty(newPeopleIDList) && (!newPeopleIDList.Equals(temp, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            settingTable.PutString(2, newPeopleIDList);
                            settingTable.Post();
                        }
                    }
                }
            }
            settingTable.ClearFilter();
            settingTable.SetFilter("Name = 'ProjectID'");
            settingTable.First();
            if (!settingTable.EndOfSet())
            {
                // Any existing ProjectID row gets a fresh GUID. No row is created when none
                // exists.
                settingTable.PutString(2, Guid.NewGuid().ToString());
                settingTable.Post();
            }
            settingTable.Close();
            settingTable= null;
        }

        /// <summary>
        /// Brings the file up to the 2008 layout: it sets revision and version, runs the shared
        /// task and setting update, rebuilds Assertion from Fact, remaps SourceLink references and
        /// reshapes the Place columns.
        /// </summary>
        public void Mac1ToWin2008()
        {
            VistaDBTable tbl = new VistaDBTable(DB, "Setting");
            tbl.Open();

            //FileRevision
            tbl.SetFilter("Name = 'FileRevision'");
            tbl.First();
            if (!tbl.EndOfSet())
            {
                tbl.PutString(2, "1");
                tbl.Post();
            }
            else
            {
                tbl.ClearFilter();
                tbl.First();
                // The new row ID is one past the highest ID, or 0 when the table is empty.
                Int32 maxID = -1;

                // Full scan for the highest ID in column 0. With rows 0, 3 and 5 the new
                // FileRevision row gets ID 6, and with an empty table it gets 0.
                while (!tbl.EndOfSet())
                {
                    maxID = Math.Max(maxID, tbl.GetInt32(0));
                    tbl.Next();
                }
                tbl.Insert();
                tbl.PutInt32(0, ++maxID);
                tbl.PutString(1, "FileRevision");
                tbl.PutString(2, "1");
                tbl.Post();
            }


            //FileVersion
            tbl.ClearFilter();
            tbl.SetFilter("Name = 'FileVersion'");
            tbl.First();
            if (!tbl.EndOfSet())
            {
                tbl.PutString(2, FTMVersionHelper.GetVersionString(FTMVersion.FTM2008));
                tbl.Post();
            }
            tbl.Close();

            this.UpdateTasksAndSettings();

            //Fact
            VistaDBTable factTable = new VistaDBTable(DB, "Fact");
            factTable.Open();

            VistaDBTable assertionTable = new VistaDBTable(DB, "Assertion");
            assertionTable.Open();
            // Assertion is emptied first so that each fact produces exactly one assertion row
            // below.
            assertionTable.DeleteAllRows(false, false);

            //Copy fact rows to assertion table following the versional rule
            factTable.ClearFilter();
            factTable.ActiveIndex = "Fact_ID_IDX";
            factTable.First();
            // Column positions in the Fact table (left) and the Assertion table (right, ending in
            // E) used by the copy.
            int factID = 0, factIDIDX = 0, linkID = 6, placeID = 8, factTypeIDIDX = 9, timeframe = 10, preferred = 13;
            int assertionID = 0, factE = 1, objectID1E = 2, objectID2E = 3, factTypeIDE = 4, timeframeE = 5, preferredE = 7, evidenceE = 8;
            while (!factTable.EndOfSet())
            {
                factID = factTable.GetInt32(factIDIDX);
                assertionTable.Insert();
                // The assertion takes the fact's own ID both as its key and as its fact reference.
                assertionTable.PutInt32(assertionID, factID);
                assertionTable.PutInt32(factE, factID);
                assertionTable.PutInt32(objectID1E, factTable.GetInt32(linkID));
                assertionTable.PutInt32(objectID2E, factTable.GetInt32(placeID));
                assertionTable.PutInt32(factTypeIDE, factTable.GetInt32(factTypeIDIDX));
                assertionTable.PutString(timeframeE, factTable.GetString(timeframe));
                // Every copied assertion gets 1 in column 7, and the fact's column 13 value goes
                // into assertion column 8.
                assertionTable.PutInt32(preferredE, 1);
                assertionTable.PutInt32(evidenceE, factTable.GetInt32(preferred));
                assertionTable.Post();

                factTable.PutInt32(linkID, factID);
                factTable.Post();

                factTable.Next();
            }
            factTable.Close();
            // The column change needs the cursor closed first, which is why Close comes before
            // AlterTable.
            factTable.AlterTable();
            factTable.DropColumn("SourceLinkedCounts");
            factTable.AlterTableFinalize(true);
            factTable = null;

            //SourceLink
            VistaDBTable srcLinkTable = new VistaDBTable(DB, "SourceLink");
            srcLinkTable.Open();
            srcLinkTable.ClearFilter();
            srcLinkTable.First();
            Int32 sourceOldRef = 2, sourceNewRef = 0, linkTableID = 2, tmpVal;
            while (!srcLinkTable.EndOfSet())
            {
                tmpVal = srcLinkTable.GetInt32(linkTableID);
                // SourceLink rows whose column 2 holds 2 are changed to 0, and other values are
                // left alone.
                if (tmpVal == sourceOldRef)
                {
                    srcLinkTable.PutInt32(linkTableID, sourceNewRef);
                    srcLinkTable.Post();
                }
                srcLinkTable.Next();
            }
            srcLinkTable.Close();
            srcLinkTable = null;

            //Place
            VistaDBTable placeTable = new VistaDBTable(DB, "Place");
            placeTable.Open();
            // The column list is copied before the table closes so that the AlterTable block can
            // redeclare each column.
            List<VistaDBColumn> oldColList = new List<VistaDBColumn>(placeTable.Columns.Count);
            foreach (VistaDBColumn col in placeTable.Columns)
            {
                oldColList.Add(col);
            }
            placeTable.Close();
            placeTable.AlterTable();
            foreach(VistaDBColumn col in oldColList)
            {
                if (col.Name != "DisplayName")
                    placeTable.AlterColumn(col.Name, col.Name, col.VistaDBType, col.ColumnWidth, Convert.ToInt16(col.ColumnDecimals), !col.AllowNull, false, false, false, false, col.Unicode);
            }
            // Adds seven Object columns of width 1001 (Geo1 to Geo4, Country, Latitude, Longitude)
            // and one Int64 Code column. AlterTableFinalize then applies all of them together with
            // the drop.
            VistaDBNewColumn newCol = new VistaDBNewColumn("Geo1", VistaDBType.Object, 1001, 0, false, false, false, false, false, true);
            placeTable.CreateColumn(newCol);
            newCol = new VistaDBNewColumn("Geo2", VistaDBType.Object, 1001, 0, false, false, false, false, false, true);
            placeTable.CreateColumn(newCol);
            newCol = new VistaDBNewColumn("Geo3", VistaDBType.Object, 1001, 0, false, false, false, false, false, true);
            placeTable.CreateColumn(newCol);
            newCol = new VistaDBNewColumn("Geo4", VistaDBType.Object, 1001, 0, false, false, false, false, false, true);
            placeTable.CreateColumn(newCol);
            newCol = new VistaDBNewColumn("Country", VistaDBType.Object, 1001, 0, false, false, false, false, false, true);
            placeTable.CreateColumn(newCol);
            newCol = new VistaDBNewColumn("Code", VistaDBType.Int64, 0, 0, false, false, false, false, false, true);
            placeTable.CreateColumn(newCol);
            newCol = new VistaDBNewColumn("Latitude", VistaDBType.Object, 1001, 0, false, false, false, false, false, true);
            placeTable.CreateColumn(newCol);
            newCol = new VistaDBNewColumn("Longitude", VistaDBType.Object, 1001, 0, false, false, false, false, false, true);
            placeTable.CreateColumn(newCol);
            placeTable.DropColumn("DisplayName");
            placeTable.AlterTableFinalize(true);
        }

        /// <summary>
        /// Needs only the shared task and setting update.
        /// </summary>
        public void Mac1ToWin2010()
        {
            this.UpdateTasksAndSettings();
        }
        /// <summary>
        /// Brings the file up to the 2011 layout: it sets the version, runs the shared update,
        /// makes sure a Stories category exists and moves the Initiatory fact type to ID 88.
        /// </summary>
        public void Mac1ToWin2011()
        {
            VistaDBTable tbl = new VistaDBTable(DB, "Setting");
            tbl.Open();

            //FileVersion
            tbl.SetFilter("Name = 'FileVersion'");
            tbl.First();
            if (!tbl.EndOfSet())
            {
                tbl.PutString(2, FTMVersionHelper.GetVersionString(FTMVersion.FTM2011));
                tbl.Post();
            }
            tbl.Close();
            this.UpdateTasksAndSettings();
            //Check if 'Stories' is exists in Category table
            VistaDBTable cateTbl = new VistaDBTable(DB, "Category");
            cateTbl.Open();
            cateTbl.SetFilter("Name = 'Stories'");
            cateTbl.First();
            // The Stories category is inserted with the fixed ID 9 only when no row with that name
            // exists.
            if (cateTbl.EndOfSet())
            {
                cateTbl.Insert();
                cateTbl.PutInt32(0, 9);
                cateTbl.PutString(1, "Stories");
                cateTbl.Post();
            }
            cateTbl.Close();

            //Check if 'Initiatory'(310, _INIT) event type ID is not 40
            const int oldEndVal = 1000;
            int factTypeID = -1;
            
            VistaDBTable factTypeTbl = new VistaDBTable(DB, "FactType");
            factTypeTbl.Open();
            factTypeTbl.SetFilter("Name = 'Initiatory (LDS)' and FactClass = 310 and Tag = '_INIT'");
            factTypeTbl.First();
            // Scans the matching fact types. The first one whose ID is above 1000 and is not 88 is
            // renumbered to 88, and the scan stops there.
            while (!factTypeTbl.EndOfSet())
            {
                factTypeID = factTypeTbl.GetInt32(0);
                if (factTypeID > oldEndVal && factTypeID != 88)
                {
                    factTypeTbl.PutInt32(0, 88);
                    factTypeTbl.Post();
                    break;
                }
                factTypeTbl.Next();
            }
            // factTypeID is still -1 only when the filter matched no row, so the type is created
            // with ID 88.
            if (factTypeID == -1)
            {
                factTypeTbl.Insert();
                factTypeTbl.PutInt32(0, 88);
                factTypeTbl.PutString(1, "Initiatory (LDS)");
                factTypeTbl.PutInt32(5, 310);
                factTypeTbl.PutString(6, "_INIT");
                factTypeTbl.Post();
            }
            factTypeTbl.Close();

            // Facts still pointing at the old type ID are repointed to 88.
            if (factTypeID > oldEndVal && factTypeID != 88)
            {
                //Update Fact.FactTypeID from factTypeID to 88
                VistaDBTable factTbl = new VistaDBTable(DB, "Fact");
                factTbl.Open();
                factTbl.SetFilter(String.Concat("FactTypeID = ", factTypeID));
                factTbl.First();
                while (!factTbl.EndOfSet())
                {
                    // Column 3 of Fact holds the fact type ID. Each fact under the old ID is moved
                    // to 88.
                    factTbl.PutInt32(3, 88);
                    factTbl.Post();
                    factTbl.Next();
                }
                factTbl.Close();
            }

        }

        /// <summary>
        /// Needs only the shared task and setting update.
        /// </summary>
        public void Mac2ToWin2012()
        {
            this.UpdateTasksAndSettings();
        }

        /// <summary>
        /// Returns a map from each destination media path to its source path, or null when no media
        /// rows exist. Stored paths are rewritten to the "~\" relative form.
        /// </summary>
        public Dictionary<string, string> UpdateMediaLinks(string destDataFile, string sourceDataFile)
        {
            Dictionary<string, string> pairs = new Dictionary<string, string>();
            // The keys lie in the destination file's media folder, the values in the source's.
            string mediaDir = FTMVersionHelper.GetMediaDirectory(Path.GetFileName(destDataFile));
            string destMediaDir = Path.Combine(Path.GetDirectoryName(destDataFile), mediaDir);
            string sourceMediaDir = Path.Combine(Path.GetDirectoryName(sourceDataFile), FTMVersionHelper.GetMediaDirectory(Path.GetFileName(sourceDataFile)));


            VistaDBTable mediaTable = new VistaDBTable(DB, "MediaFile");
            mediaTable.Open();
            mediaTable.ResetFilter();
            mediaTable.First();
            string relativePath;
            int idx = -1;
            try
            {
                string newPath = null, oldpath = null;
                bool hasPath;
                
                while(!mediaTable.EndOfSet())
                {
                    relativePath = mediaTable.GetString(1);
                    // Paths without "~\" are treated as absolute source paths, and paths
                    // containing it are already relative to the media folder.
                    idx = relativePath.IndexOf("~\\", 0);
                    if(idx == -1)
                    {
                        //只添加文件名
                        newPath = Path.Combine(destMediaDir, Path.GetFileName(relativePath));
                        oldpath = relativePath;
                        // The row is rewritten to "~\" plus the bare file name. For example
                        // "C:\Pics\a.jpg" is stored as "~\a.jpg", with key "<dest media>\a.jpg"
                        // and value "C:\Pics\a.jpg".
                        mediaTable.PutString(1, "~\\" + Path.GetFileName(relativePath));
                        mediaTable.Post();
                    }
                    else
                    {
                        // Drops the first two characters, the "~\" prefix, and resolves the rest
                        // against both media folders.
                        newPath = Path.Combine(destMediaDir, relativePath.Substring(2));
                        oldpath = Path.Combine(sourceMediaDir, relativePath.Substring(2));
                    }
                    hasPath = true;
                    string tmpValue = null;
                    if (pairs.TryGetValue(newPath, out tmpValue))
                    {
                        // The same destination and the same source (ignoring case) means a
                        // duplicate row, so no new pair is added.
                        if (tmpValue.Equals(oldpath, StringComparison.CurrentCultureIgnoreCase))
                        {
                            hasPath = false;
                        }
                        else
                        {
                            // A different source already claimed this name, so _1, _2 and so on
                            // are tried until the key is free, and the row is rewritten on each
                            // try. A second "a.jpg" from another folder becomes "a_1.jpg".
                            idx = 0;
                            string ext = Path.GetExtension(relativePath);
                            do
                            {
                                idx++;
                                newPath = Path.Combine(destMediaDir, String.Concat(Path.GetFileNameWithoutExtension(relativePath), "_", idx, ext));
                                mediaTable.PutString(1, "~\\" + Path.GetFileName(newPath));
                                mediaTable.Post();
                            } while (pairs.ContainsKey(newPath));                            
                        }
                    }
                    if (hasPath)
                    {
                        pairs.Add(newPath, oldpath);
                    }
                    mediaTable.Next();
                }
            }
            finally
            {
                // The cursor is closed even when reading or posting a row throws.
                mediaTable.Close();
            }
            // An empty map comes back as null, so callers test for null rather than for Count.
            if (pairs != null && pairs.Count > 0)
                return pairs;
            return null;
        }

        /// <summary>
        /// For each of Fact, Person, SourceLink, MediaLink and Note, it drops single-column indexes
        /// and creates composite ones. Every call is guarded by an existence check, so running it
        /// again leaves the same set of indexes.
        /// </summary>
        public void UpdateIndexes()
        {
            VistaDBTable fltbl = new VistaDBTable(DB, "Fact");
            if (!fltbl.Opened)
                fltbl.Open();
            if (fltbl.IsIndexExists("Fact_FactTypeID_IDX"))
                fltbl.DropIndex("Fact_FactTypeID_IDX");
            if (fltbl.IsIndexExists("Fact_LinkID_IDX"))
                fltbl.DropIndex("Fact_LinkID_IDX");
            if (fltbl.IsIndexExists("Fact_LinkTableID_IDX"))
                fltbl.DropIndex("Fact_LinkTableID_IDX");
            if (fltbl.IsIndexExists("Fact_Preferred_IDX"))
                fltbl.DropIndex("Fact_Preferred_IDX");
            if (!fltbl.IsIndexExists("Fact_AssertionPlaceID_IDX"))
                fltbl.CreateIndex("Fact_AssertionPlaceID_IDX", "AssertionPlaceID", VDBIndexOption.Default, false, 0);
            if (!fltbl.IsIndexExists("Fact_Composite_IDX"))
                fltbl.CreateIndex("Fact_Composite_IDX", "LinkID;LinkTableID;Preferred;FactTypeID", VDBIndexOption.Default, false, 0);
            if (!fltbl.IsIndexExists("Fact_Composite_Type_IDX"))
                fltbl.CreateIndex("Fact_Composite_Type_IDX", "LinkID;LinkTableID;FactTypeID;Preferred", VDBIndexOption.Default, false, 0);

            fltbl.Close();
            fltbl = new VistaDBTable(DB, "Person");
            if (!fltbl.Opened)
                fltbl.Open();
            if (!fltbl.IsIndexExists("Person_NameFactID_IDX"))
                fltbl.CreateIndex("Person_NameFactID_IDX", "NameFactID", VDBIndexOption.Default, false, 0);


            fltbl.Close();
            fltbl = new VistaDBTable(DB, "SourceLink");
            if (!fltbl.Opened)
                fltbl.Open();
            if (fltbl.IsIndexExists("SourceLink_LinkID_IDX"))
                fltbl.DropIndex("SourceLink_LinkID_IDX");
            if (fltbl.IsIndexExists("SourceLink_LinkTableID_IDX"))
                fltbl.DropIndex("SourceLink_LinkTableID_IDX");
            if (!fltbl.IsIndexExists("SourceLink_SourceID_IDX"))
                fltbl.CreateIndex("SourceLink_SourceID_IDX", "SourceID", VDBIndexOption.Default, false, 0);
            if (!fltbl.IsIndexExists("SourceLink_Composite_IDX"))
                fltbl.CreateIndex("SourceLink_Composite_IDX", "LinkID;LinkTableID;SourceID", VDBIndexOption.Default, false, 0);

            fltbl.Close();
            fltbl = new VistaDBTable(DB, "MediaLink");
            if (!fltbl.Opened)
                fltbl.Open();
            if (fltbl.IsIndexExists("MediaLink_LinkID_IDX"))
                fltbl.DropIndex("MediaLink_LinkID_IDX");
            if (fltbl.IsIndexExists("MediaLink_LinkTableID_IDX"))
                fltbl.DropIndex("MediaLink_LinkTableID_IDX");
            if (fltbl.IsIndexExists("MediaLink_SourceID_IDX"))
                fltbl.DropIndex("MediaLink_SourceID_IDX");
            if (!fltbl.IsIndexExists("MediaLink_Composite_IDX"))
                fltbl.CreateIndex("MediaLink_Composite_IDX", "LinkID;LinkTableID;MediaFileID", VDBIndexOption.Default, false, 0);


            fltbl.Close();
            fltbl = new VistaDBTable(DB, "Note");
            if (!fltbl.Opened)
                fltbl.Open();
            if (fltbl.IsIndexExists("Note_LinkID_IDX"))
                fltbl.DropIndex("Note_LinkID_IDX");
            if (fltbl.IsIndexExists("Note_LinkTableID_IDX"))
                fltbl.DropIndex("Note_LinkTableID_IDX");
            if (!fltbl.IsIndexExists("Note_Composite_IDX"))
                fltbl.CreateIndex("Note_Composite_IDX", "LinkID;LinkTableID", VDBIndexOption.Default, false, 0);
            fltbl.Close();
           
        }
        #endregion

    }
}
