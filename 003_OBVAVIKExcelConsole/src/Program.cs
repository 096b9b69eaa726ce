/*
 * Reads a JSON array of DataItem records from the first argument's path and passes them to
 * ExcelExporter, which writes them to the .xlsx path given second; exits with code 1 unless
 * exactly two arguments are given and the input file exists.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace OBVAVIK.Excel.Console
{
    class Program
    {
        static void Main(string[] args)
        {
            if(args.Length != 2)
            {
                System.Console.WriteLine("Invalid arguements provided!");
                System.Console.WriteLine("arg1 = Input JSON file path");
                System.Console.WriteLine("arg2 = Output Excel (*.xlsx) file path");
                System.Environment.Exit(1);
                return;
            }
            string input = args[0];
            string output = args[1];
            
            if(!File.Exists(input))
            {
                System.Console.WriteLine("Input JSON file not found!");
                System.Environment.Exit(1);
                return;
            }
            var content = File.ReadAllText(input);
            // The whole file is read and parsed in one step, so the JSON must be a single
            // top-level array.
            var items = JsonConvert.DeserializeObject<List<DataItem>>(content);
            var excel = new ExcelExporter();
            excel.Export(items,output);
        }
    }
}
