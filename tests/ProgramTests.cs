/*
 * Runs the built 001 and 003 console programs as separate dotnet processes and checks what they
 * leave behind. This covers the summary lines, headers, rows and table, the .xlsm written with
 * -macro and its VBA project, and the message and exit code for bad arguments or a missing input.
 * Each test writes INPUT_JSON into its own temporary folder, passes paths to Run, and then opens
 * the output with ClosedXML or the Open XML SDK. AssertExportRows holds the row checks shared by
 * the plain and macro exports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

namespace OBVAVIK.Excel.Tests
{
    /// <summary>
    /// Starts the two console programs from their built output, as a user runs them.
    /// </summary>
    public class ProgramTests
    {
        // The exporter puts the user story first, then its test cases with IDs ascending.
        private const string INPUT_JSON = @"[
  { ""ID"": 11, ""ParentID"": 1, ""Data"": { ""Work Item Type"": ""Test Case"", ""Title"": ""Second"" },
    ""Children"": [ { ""Data"": { ""TransactionStep"": ""GIVEN a page"" } } ] },
  { ""ID"": 1, ""Data"": { ""Work Item Type"": ""User Story"", ""Title"": ""Story"" } },
  { ""ID"": 10, ""ParentID"": 1, ""Data"": { ""Work Item Type"": ""Test Case"", ""Title"": ""First"" } }
]";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh, empty folder and
        /// the File.Exists checks can't see another test's output.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// Runs program.dll from the test output folder through dotnet, so the programs must be
        /// built beside the tests. It returns the exit code and all of standard output.
        /// </summary>
        private (int ExitCode, string Output) Run(string program, string workingDirectory, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true };
            // ArgumentList quotes each argument on its own, so paths with spaces reach the program
            // intact.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (var process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, because waiting first
                // could block if the child fills the pipe buffer.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        private string WriteInput()
        {
            // The fixed name lets the relative input.json in the mistake cases resolve against the
            // working folder.
            var inputPath = Path.Combine(_folder, "input.json");
            File.WriteAllText(inputPath, INPUT_JSON);
            return inputPath;
        }

        private static void AssertExportRows(IXLWorksheet sheet)
        {
            // IDs compare as doubles, so they must be written as numbers, not text. Rows 6 to 8
            // hold story 1 and then cases 10 and 11 in ascending order, though the input lists 11
            // first.
            Assert.Equal(new object[] { 1.0, 10.0, 11.0 }, new[] { 6, 7, 8 }.Select(x => sheet.Cell(x, 1).Value));
            Assert.Equal("User Story", sheet.Cell(6, 2).GetString());
            Assert.Equal("Story", sheet.Cell(6, 3).GetString());
            // The story's title goes in column 3 and its cases' titles in column 4, leaving the
            // other column empty.
            Assert.Equal("", sheet.Cell(6, 4).GetString());
            Assert.Equal("", sheet.Cell(7, 3).GetString());
            Assert.Equal("First", sheet.Cell(7, 4).GetString());
            Assert.Equal("Second", sheet.Cell(8, 4).GetString());
            // Case 10 has no Children, so its Steps cell is empty; case 11's single step gives id
            // 0 and last 0.
            Assert.Equal("", sheet.Cell(7, 5).GetString());
            Assert.StartsWith("<steps id=\"0\" last=\"0\">", sheet.Cell(8, 5).GetString());
        }

        [Theory]
        [InlineData("001_OBVAVIKExcelConsole")]
        [InlineData("003_OBVAVIKExcelConsole")]
        public void Export_WritesSummaryHeadersRowsAndTable(string program)
        {
            var outputPath = Path.Combine(_folder, "output.xlsx");

            Assert.Equal(0, Run(program, _folder, WriteInput(), outputPath).ExitCode);

            using (var workbook = new XLWorkbook(outputPath))
            {
                var sheet = workbook.Worksheet("OBVAVIK Export");
                Assert.Equal("Columns:", sheet.Cell("A2").GetString());
                Assert.Equal("ID, Work Item Type, Title 1, Title 2, Steps", sheet.Cell("B2").GetString());
                Assert.Equal("IDs:", sheet.Cell("A3").GetString());
                // The IDs line keeps the input order, 11,1,10, not the sorted row order.
                Assert.Equal("11,1,10", sheet.Cell("B3").GetString());
                var headers = sheet.Range("A5:E5").Cells();
                Assert.Equal(new[] { "ID", "Work Item Type", "Title 1", "Title 2", "Steps" }, headers.Select(x => x.GetString()));
                Assert.All(headers, x => Assert.True(x.Style.Font.Bold));
                AssertExportRows(sheet);
                // The table spans the header row and the three data rows.
                Assert.Equal("A5:E8", sheet.Tables.Single().RangeAddress.ToString());
            }
        }

        [Fact]
        public void Macro_WritesXlsmWithTheTemplatesVbaProject()
        {
            var programFolder = AppContext.BaseDirectory;
            // Walks up from the test output folder until a parent holds the
            // 001_OBVAVIKExcelConsole folder, which is where Template.xlsm is read from below.
            while (!Directory.Exists(Path.Combine(programFolder, "001_OBVAVIKExcelConsole")))
            {
                programFolder = Path.GetDirectoryName(programFolder.TrimEnd(Path.DirectorySeparatorChar));
            }
            programFolder = Path.Combine(programFolder, "001_OBVAVIKExcelConsole");

            // The program runs in that folder and is given an .xlsx path with -macro. The asserts
            // below expect output.xlsm beside that path and no .xlsx.
            Assert.Equal(0, Run("001_OBVAVIKExcelConsole", programFolder, WriteInput(), Path.Combine(_folder, "output.xlsx"), "-macro").ExitCode);

            var outputPath = Path.Combine(_folder, "output.xlsm");
            Assert.False(File.Exists(Path.Combine(_folder, "output.xlsx")));
            using (var workbook = new XLWorkbook(outputPath))
            {
                AssertExportRows(workbook.Worksheets.Single(x => x.Name == "OBVAVIK Export"));
            }
            using (var template = SpreadsheetDocument.Open(Path.Combine(programFolder, "Template.xlsm"), false))
            using (var output = SpreadsheetDocument.Open(outputPath, false))
            using (var templateVba = new MemoryStream())
            using (var outputVba = new MemoryStream())
            {
                template.WorkbookPart.VbaProjectPart.GetStream().CopyTo(templateVba);
                output.WorkbookPart.VbaProjectPart.GetStream().CopyTo(outputVba);
                // The VBA project bytes must match the template's exactly.
                Assert.Equal(templateVba.ToArray(), outputVba.ToArray());
            }
        }

        [Theory]
        [InlineData("001_OBVAVIKExcelConsole", "Invalid arguements provided!", "input.json")]
        [InlineData("003_OBVAVIKExcelConsole", "Invalid arguements provided!", "input.json")]
        [InlineData("003_OBVAVIKExcelConsole", "Invalid arguements provided!", "input.json", "output.xlsx", "-macro")]
        [InlineData("001_OBVAVIKExcelConsole", "Input JSON file not found!", "missing.json", "output.xlsx")]
        [InlineData("003_OBVAVIKExcelConsole", "Input JSON file not found!", "missing.json", "output.xlsx")]
        public void Mistakes_PrintMessageAndExit1(string program, string message, params string[] args)
        {
            // input.json exists, so in each case only the arguments are wrong: too few of them,
            // -macro passed to 003, or the missing.json name.
            WriteInput();

            var result = Run(program, _folder, args);

            Assert.Equal(1, result.ExitCode);
            // The message must open standard output, and no output.xlsx may be left behind.
            Assert.StartsWith(message, result.Output);
            Assert.False(File.Exists(Path.Combine(_folder, "output.xlsx")));
        }
    }
}
