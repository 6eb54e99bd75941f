// Stand-in for the database import that an edition's <dbimport> runs after the DB data is copied
// to %INSTALLDIR%\Frames\DBData (InsManager starts it with UseShellExecute false and writes its
// standard output to <install folder>\Frames\LogFile\DB.log).
// Arguments: .sql files, in the order given. For each file it prints the statements it would import
// (split at ';' and at GO lines, -- comment lines left out). Exit code 0, or 2 when a file it is
// pointed at is missing, 1 when it was given none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

internal static class StubDbImport
{
    private static int Main(string[] args)
    {
        var files = new List<string>();
        foreach (string arg in args)
        {
            string path = Path.DirectorySeparatorChar == '/' ? arg.Replace('\\', '/') : arg;
            if (File.Exists(path))
            {
                files.Add(path);
            }
            else
            {
                Console.WriteLine("ERROR: not found: " + arg);
                return 2;
            }
        }
        if (files.Count == 0)
        {
            Console.WriteLine("ERROR: no .sql file given");
            return 1;
        }

        int total = 0;
        foreach (string file in files)
        {
            string text = Regex.Replace(File.ReadAllText(file), @"^\s*--.*$", string.Empty, RegexOptions.Multiline);
            string[] statements = Regex.Split(text, @";|^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToArray();
            Console.WriteLine("Import {0} : {1} statement(s)", file, statements.Length);
            foreach (string s in statements)
            {
                Console.WriteLine("  " + Regex.Replace(s, @"\s+", " "));
            }
            total += statements.Length;
        }
        Console.WriteLine("Imported {0} statement(s) from {1} file(s).", total, files.Count);
        return 0;
    }
}
