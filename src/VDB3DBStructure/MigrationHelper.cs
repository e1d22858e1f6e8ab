/*
 * Shared pieces for the migration: a progress delegate for packing, an enum of known editions, the
 * interface that the updater implements, and a helper that maps editions to stored version
 * strings, media folder names and passwords.
 */
using System;
using System.Collections.Generic;

namespace VDB3DBStructure
{
    /// <summary>
    /// Reports the progress of packing a database
    /// </summary>
    public delegate void PackingCallBack(int percent, string message);

    /// <summary>
    /// Desktop editions whose data file layouts the updater knows
    /// </summary>
    public enum FTMVersion
    {
        FTM2008,
        FTM2010,
        FTM2011,
        FTM2012,
        Mac02
    }

    /// <summary>
    /// Contract for one database updater. FileRevision is filled by reading FileVersion, and each
    /// Mac*ToWin* method applies one edition's changes.
    /// </summary>
    public interface IMigrationDataUpdater
    {
        void PackDatabase(String fileName, String password, VDB3DBStructure.PackingCallBack callback);
        String FileVersion { get; }
        Int32 FileRevision { get; }
        void UpdateIndexes();

        void Mac1ToWin2008();
        void Mac1ToWin2010();
        void Mac1ToWin2011();
        void Mac2ToWin2012();

        Dictionary<string, string> UpdateMediaLinks(string destDataFile, string sourceDataFile);
    }

    public class FTMVersionHelper
    {
        public static readonly String FTM2008_2009FileVersion = "20070723";
        public static readonly String FTM2010FileVersion = "20090330";
        public static readonly String FTM2011FileVersion = "20100406";
        public static readonly String FTM2012FileVersion = "20110721";

        /// <summary>
        /// The editions FTM2012 and Mac02 use the second entry, and every other edition uses the
        /// first.
        /// </summary>
        static readonly String[] Passwords = new String[] { "<password-1>", "<password-2>" };

        static String ResolvePassword(FTMVersion version)
        {
            switch(version)
            {
            case FTMVersion.FTM2012:
            case FTMVersion.Mac02:
                return Passwords[1];
            default:
                return Passwords[0];
            }
        }

        /// <summary>
        /// Exact string comparison; any unknown or null text, including the 2008_2009 string, maps
        /// to FTM2008. No string maps to Mac02.
        /// </summary>
        public static FTMVersion GetVersionEnum(String fileVersion)
        {
            if (fileVersion == FTM2012FileVersion)
                return FTMVersion.FTM2012;
            
            if (fileVersion == FTM2011FileVersion)
                return FTMVersion.FTM2011;

            if (fileVersion == FTM2010FileVersion)
                return FTMVersion.FTM2010;

            return FTMVersion.FTM2008;
        }

        /// <summary>
        /// FTM2008 and Mac02 both fall through to the 2008_2009 string.
        /// </summary>
        public static string GetVersionString(FTMVersion version)
        {
            if (version == FTMVersion.FTM2012)
                return FTM2012FileVersion;

            if (version == FTMVersion.FTM2011)
                return FTM2011FileVersion;

            if (version == FTMVersion.FTM2010)
                return FTM2010FileVersion;

            return FTM2008_2009FileVersion;
        }

        /// <summary>
        /// Strips the last extension and appends " Media\", so "Tree.db" gives "Tree Media\" and
        /// "a.b.c" gives "a.b Media\". A name without a dot only gets the suffix, and null gives
        /// null.
        /// </summary>
        public static String GetMediaDirectory(String dataFile)
        {
            if (dataFile == null)
                return null;

            if (dataFile.IndexOf(".") == -1)
                return dataFile + " Media\\";

            String path = dataFile.Substring(0, dataFile.LastIndexOf("."));
            path += " Media\\";

            return path;
        }

        public static String GetPassword(FTMVersion version)
        {
            return ResolvePassword(version);
        }

        /// <summary>
        /// Any index at or past the end of the table returns the second entry instead of throwing.
        /// </summary>
        public static String GetPassword(Int32 idx)
        {
            if (idx >= Passwords.Length)
                return Passwords[1];

            return Passwords[idx];
        }
    }
}
