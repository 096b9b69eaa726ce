/*
 * Writes a list of items into one worksheet, optionally inside a macro-enabled workbook built from
 * Template.xlsm. Export runs the steps in order: header cells from the formatter list, one row per
 * item in parent-then-child order, column auto-fit, two summary rows above the table, and finally
 * a worksheet table over headers and data. Each formatter in Columns both names a header and
 * writes its own cell in every data row, using the column index fixed when headers are built. In
 * the macro case the saved file is reopened and the template's VBA project is copied into it.
 */
using DocumentFormat.OpenXml.Packaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OBVAVIK.Excel.Formatters;
using ClosedXML.Excel;

namespace OBVAVIK.Excel
{
    public class ExcelExporter : IExcelExporter
    {
        /// <summary>
        /// Row offsets are zero-based and each use adds one: column list on row 2, IDs on row 3,
        /// headers on row 5, data from row 6; rows 1 and 4 stay empty.
        /// </summary>
        private const int COL_ORDER_OUTPUT_ROW_INDEX = 1;
        private const int ID_OUTPUT_ROW_INDEX = 2;
        private const int HEADER_ROW_INDEX = 4;
        private const int DATA_ROW_INDEX = 5;
        /// <summary>
        /// Filled by BuildColumnHeaders in header order and read by OutputSummary; it is never
        /// cleared.
        /// </summary>
        private List<string> _columnNames = new List<string>();
        /// <summary>
        /// Array order sets the order of columns without a fixed index and the order formatters
        /// write into each row; the two title columns write only for rows whose Work Item Type is
        /// User Story or Test Case respectively.
        /// </summary>
        private readonly IColumnFormatter[] Columns = new IColumnFormatter[] {
            new IDColumnFormatter(),
            new DefaultColumnFormatter("Work Item Type"),
            new DefaultColumnFormatter("Title 1") { Condition = (x) => x.Data["Work Item Type"].Equals("User Story") },
            new DefaultColumnFormatter("Title 2") { Condition = (x) => x.Data["Work Item Type"].Equals("Test Case") },
            new StepsColumnFormatter()
        };

        public void Export(IEnumerable<IDataItem> data, string outputFilePath, bool macroOutput = false)
        {
            // The macro workbook starts from Template.xlsm in the working directory, the same file
            // InsertVbaPart later reads.
            using (var workbook = macroOutput ? XLWorkbook.OpenFromTemplate("Template.xlsm") : new XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add("OBVAVIK Export");

                // remove all other worksheets in macro version
                if (macroOutput)
                {
                    foreach (var sheet in workbook.Worksheets)
                    {
                        if (sheet.Name != "OBVAVIK Export")
                        {
                            sheet.Delete();
                        }
                    }
                }

                // create an Excel header row from the formatters
                var headerRange = BuildColumnHeaders(worksheet);

                // create an Excel row for each item
                var obvavikTableRange = ProcessData(worksheet, data);

                // set all columns to auto-fit
                AdjustColumnSizeToContents(worksheet);

                // output the summary area
                OutputSummary(worksheet, data);

                // create a table out of the new range
                var fullExportRange = worksheet.Range(headerRange.FirstCell(), obvavikTableRange.LastCellUsed());
                // The table spans the header row through the bottom-right used cell of the data
                // rows, for example from A5 down into row 8 for three items.
                fullExportRange.CreateTable("OBVAVIK Export");

                if (macroOutput)
                {
                    // Replaces each ".xlsx" in the path, so report.xlsx becomes report.xlsm; a
                    // path without it keeps its name.
                    outputFilePath = outputFilePath.Replace(".xlsx", ".xlsm");
                }

                // The file must be on disk before InsertVbaPart reopens it by path.
                workbook.SaveAs(outputFilePath);

                if (macroOutput)
                {
                    // set the vba part manually since the template was blank
                    InsertVbaPart(outputFilePath);
                }
            }
        }

        /// <summary>
        /// Assigns every formatter its zero-based column and writes the bold headers on row 5, and
        /// must run before ProcessData because formatters without an index write nothing.
        /// Formatters with a fixed index come first in index order, the rest follow in array order:
        /// ID has index 0 and lands in A, the other four get 1 to 4, columns B to E, and the
        /// returned range is A5:E5.
        /// </summary>
        private IXLRange BuildColumnHeaders(IXLWorksheet worksheet)
        {
            int columnIndex = 0;
            foreach (var column in Columns.Where(x => x.ColumnIndex.HasValue).OrderBy(x => x.ColumnIndex))
            {
                _columnNames.Add(column.ColumnName);
                worksheet.Row(HEADER_ROW_INDEX + 1).Cell(columnIndex + 1).Value = column.ColumnName;
                worksheet.Row(HEADER_ROW_INDEX + 1).Cell(columnIndex + 1).Style.Font.SetBold();

                columnIndex++;
            }
            foreach (var column in Columns.Where(x => !x.ColumnIndex.HasValue))
            {
                _columnNames.Add(column.ColumnName);
                column.SetColumnIndex(columnIndex);
                worksheet.Row(HEADER_ROW_INDEX + 1).Cell(columnIndex + 1).Value = column.ColumnName;
                worksheet.Row(HEADER_ROW_INDEX + 1).Cell(columnIndex + 1).Style.Font.SetBold();

                columnIndex++;
            }

            var columnRow = worksheet.Row(HEADER_ROW_INDEX + 1);
            // After both loops columnIndex equals the header count, which as a one-based cell
            // number is the last header cell.
            var headerRange = worksheet.Range(columnRow.FirstCell(), columnRow.Cell(columnIndex));

            return headerRange;
        }

        /// <summary>
        /// Writes each item once, starting at row 6, and returns the range of the written rows.
        /// Example: items 1 (no parent), 2 and 3 (parent 1) give parent IDs {1}, the list 1, 2, 3,
        /// then 1 again for having no parent; Distinct leaves rows 6 to 8 holding 1, 2, 3.
        /// </summary>
        private IXLRange ProcessData(IXLWorksheet worksheet, IEnumerable<IDataItem> data)
        {
            int rowIndex = DATA_ROW_INDEX;

            // Output order is each distinct ParentID ascending, then that parent item, its
            // children with IDs ascending, then children without IDs; items whose parent never
            // appears as an ID still add their children.
            var parentIds = data.Where(x => x.ParentID.HasValue).Select(x => x.ParentID).Distinct().OrderBy(x => x);
            var items = new List<IDataItem>();
            foreach (var id in parentIds)
            {
                items.AddRange(data.Where(x => x.ID == id));
                items.AddRange(data.Where(x => x.ParentID == id && x.ID.HasValue).OrderBy(x => x.ID));
                items.AddRange(data.Where(x => x.ParentID == id && !x.ID.HasValue));
            }
            // Items without a ParentID go last; each item is written only at its first place.
            items.AddRange(data.Where(x => !x.ParentID.HasValue));

            // Distinct uses each item's Equals; DataItem does not override it, so only repeats of
            // the same instance are dropped.
            foreach (var obvavikItem in items.Distinct())
            {
                ProcessDataColumns(worksheet, obvavikItem, rowIndex);

                rowIndex++;
            }

            var dataStartRow = worksheet.Row(DATA_ROW_INDEX + 1);
            var dataEndRow = worksheet.Row(rowIndex);
            // Row rowIndex is the last written data row because ProcessDataColumns writes to
            // rowIndex + 1.
            var dataRange = worksheet.Range(dataStartRow.FirstCell(), dataEndRow.LastCell());

            return dataRange;
        }

        /// <summary>
        /// Writes the column list on row 2 and the ID list on row 3, each label in A and its text
        /// merged from B to the last header column.
        /// </summary>
        private void OutputSummary(IXLWorksheet worksheet, IEnumerable<IDataItem> data)
        {
            var headerRow = worksheet.Row(HEADER_ROW_INDEX + 1);
            var colOrderRow = worksheet.Row(COL_ORDER_OUTPUT_ROW_INDEX + 1);
            colOrderRow.Cell(1).Value = "Columns:";
            // Joined in header order, for example "ID, Work Item Type, Title 1, Title 2, Steps".
            var columns = string.Join(", ", _columnNames);
            colOrderRow.Cell(2).Value = columns;
            worksheet.Range(colOrderRow.Cell(2), colOrderRow.Cell(headerRow.LastCellUsed().Address.ColumnNumber)).Merge();

            var idRow = worksheet.Row(ID_OUTPUT_ROW_INDEX + 1);
            idRow.Cell(1).Value = "IDs:";
            // IDs follow the input order, not the row order, and a missing ID joins as an empty
            // entry: IDs 1, none, 3 give "1,,3".
            var ids = string.Join(",", data.Select(x => x.ID));
            // SetValue keeps the list as text; assigning Value would read a list such as "11,1,10"
            // as a date.
            idRow.Cell(2).SetValue(ids);
            worksheet.Range(idRow.Cell(2), idRow.Cell(headerRow.LastCellUsed().Address.ColumnNumber)).Merge();
        }

        /// <summary>
        /// Every formatter sees every row; each decides by its own Condition and index whether to
        /// write a cell in that row.
        /// </summary>
        private void ProcessDataColumns(IXLWorksheet worksheet, IDataItem data, int rowIndex)
        {
            foreach (var column in Columns)
            {
                column.Process(worksheet.Row(rowIndex + 1), data);
            }
        }

        /// <summary>
        /// Runs before OutputSummary, so the long merged summary text is not measured when widths
        /// are set.
        /// </summary>
        private void AdjustColumnSizeToContents(IXLWorksheet worksheet)
        {
            foreach (var column in worksheet.Columns())
            {
                column.AdjustToContents();
            }
        }

        /// <remarks>The template for the excel file must be prepared with any worksheets removed.</remarks>
        public static void InsertVbaPart(string outputFilePath)
        {
            // Template.xlsm is opened from the working directory without write access; its VBA
            // project part supplies the bytes copied into the saved file.
            using (var templateDocument = SpreadsheetDocument.Open("Template.xlsm", false))
            {
                var workbookPart = templateDocument.WorkbookPart;
                var vbaPart = templateDocument.WorkbookPart.VbaProjectPart;
                var vbaPartId = workbookPart.GetIdOfPart(vbaPart);

                var stream = new MemoryStream();
                // Buffered into memory with CopyStream while the template is still open.
                CopyStream(vbaPart.GetStream(), stream);

                using (var outputDocument = SpreadsheetDocument.Open(outputFilePath, true))
                {
                    // Reuses the output's VBA part if one exists, otherwise adds one under the
                    // relationship ID given here.
                    var destPart = outputDocument.WorkbookPart.VbaProjectPart
                        ?? outputDocument.WorkbookPart.AddNewPart<VbaProjectPart>("rdl2");

                    var vba = destPart.GetStream();
                    // WriteTo writes the whole buffer whatever its position, which CopyStream has
                    // left at the end.
                    stream.WriteTo(vba);
                }
            }
        }
        /// <summary>
        /// Copies input to output in 32 KB chunks until Read returns 0, writing only the count read
        /// each time so a short final chunk is not padded.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            byte[] b = new byte[32768];
            int r;
            while ((r = input.Read(b, 0, b.Length)) > 0)
                output.Write(b, 0, r);
        }
    }
}
