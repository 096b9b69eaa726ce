/*
 * Command-line entry point that reads a JSON array of DataItem records from a file and passes them
 * to ExcelExporter to write an Excel file. Arguments are positional: input path, output path, then
 * an optional "-macro" flag that is forwarded to the exporter. Any failure while reading or
 * exporting prints the exception and exits with code 1.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.IO;

namespace OBVAVIK.Excel.Console
{
    class Program
    {
        static void Main(string[] args)
        {
            // Fewer than two arguments prints usage and exits with code 1; arguments after the
            // third are ignored.
            if (args.Length < 2)
            {
                System.Console.WriteLine("Invalid arguements provided!");
                System.Console.WriteLine("arg1 = Input JSON file path");
                System.Console.WriteLine("arg2 = Output Excel (*.xlsx) file path");
                System.Console.WriteLine("-macro = Use Macro enabled xlsm to help with bulk copy to TFS input list");

                System.Environment.Exit(1);
            }

            string inputPath = args[0];
            string outputPath = args[1];
            bool useMacro = false;

            // Only an exact, case-sensitive "-macro" in third position enables macro mode.
            if (args.Length > 2 && args[2] == "-macro")
            {
                useMacro = true;
            }

            if (!System.IO.File.Exists(inputPath))
            {
                System.Console.WriteLine("Input JSON file not found!");
                System.Environment.Exit(1);
            }

            try
            {
                System.Console.WriteLine("Reading input OBVAVIK JSON file...");
                List<DataItem> items = new List<DataItem>();

                // FileShare.ReadWrite allows reading even while another process has the file open
                // for writing.
                using (var inputStream = File.Open(inputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(inputStream))
                {
                    var json = sr.ReadToEnd();
                    items = JsonConvert.DeserializeObject<List<DataItem>>(json);
                }

                System.Console.WriteLine("Exporting OBVAVIK JSON to TFS/ADO Excel format...");
                var exporter = new ExcelExporter();
                exporter.Export(items, outputPath, useMacro);

                System.Console.WriteLine("Export complete!");
            }
            catch(Exception ex)
            {
                // The full exception text, including the stack trace, goes to standard output
                // rather than standard error.
                System.Console.WriteLine(ex.ToString());
                System.Environment.Exit(1);
            }
        }
    }
}
