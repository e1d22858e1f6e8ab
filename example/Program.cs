using System;
using System.Globalization;
using System.IO;
using DBStructure;
using SyveNia.DataReader;

/// <summary>
/// Reads the database named first, converts its structure for the newer format, saves the
/// selection beside it and writes the migration script to the file named second.
/// Usage: Example.exe database script [password]
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Example.exe database script [password]");
            return 1;
        }
        string password = args.Length > 2 ? args[2] : null;
        SyveNiaReader reader = new SyveNiaReader(args[0], password, 0,
            (percent, message) => Console.WriteLine("{0,3}% {1}", percent, message));

        DatabaseStructure structure = reader.GetDatabaseStructure();
        structure = structure.Convert(2, structure.LCID);
        structure.Save(args[0] + ".selection.xml", null);

        reader.OpenDatabase();
        try
        {
            string newFile = Path.ChangeExtension(Path.GetFileName(args[0]), ".vdb3");
            File.WriteAllText(args[1], structure.GenerateSQLScript(newFile, password, reader, false));
        }
        finally
        {
            reader.CloseDatabase();
        }
        Console.WriteLine("Selection saved to {0}.selection.xml, script written to {1}", args[0], args[1]);
        return 0;
    }
}
