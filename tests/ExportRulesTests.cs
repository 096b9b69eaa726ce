/*
 * Checks two export rules using inputs built in memory. The first is the row order that
 * ExcelExporter gives a flat, shuffled item list, read back from the saved workbook. The second is
 * the steps XML that StepsColumnFormatter writes into a single cell. Both tests build their
 * DataItem lists from short JSON literals through Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ClosedXML.Excel;
using Newtonsoft.Json;
using OBVAVIK.Excel.Formatters;
using Xunit;

namespace OBVAVIK.Excel.Tests
{
    public class ExportRulesTests
    {
        private static List<DataItem> Read(string json)
        {
            // Every single quote is swapped for a double quote, so the test JSON can use single
            // quotes inside verbatim strings; values must not contain apostrophes, since those
            // would be swapped too.
            return JsonConvert.DeserializeObject<List<DataItem>>(json.Replace('\'', '"'));
        }

        [Fact]
        public void ProcessData_OrdersParentsThenChildrenByIdThenChildrenWithoutIdThenItemsWithoutParent_EachOnce()
        {
            // The input is scrambled: children come before their parents, 12 comes before 11,
            // c13's parent 12 is itself a child, and p3 has no children.
            var items = Read(@"[
  { 'ID': 21, 'ParentID': 2, 'Data': { 'Work Item Type': 'Test Case', 'Title': 'c21' } },
  { 'Data': { 'Work Item Type': 'Test Case', 'Title': 'loose' } },
  { 'ID': 2, 'Data': { 'Work Item Type': 'User Story', 'Title': 'p2' } },
  { 'ParentID': 1, 'Data': { 'Work Item Type': 'Test Case', 'Title': 'no id' } },
  { 'ID': 12, 'ParentID': 1, 'Data': { 'Work Item Type': 'Test Case', 'Title': 'c12' } },
  { 'ID': 11, 'ParentID': 1, 'Data': { 'Work Item Type': 'Test Case', 'Title': 'c11' } },
  { 'ID': 13, 'ParentID': 12, 'Data': { 'Work Item Type': 'Test Case', 'Title': 'c13' } },
  { 'ID': 1, 'Data': { 'Work Item Type': 'User Story', 'Title': 'p1' } },
  { 'ID': 3, 'Data': { 'Work Item Type': 'User Story', 'Title': 'p3' } }
]");
            var outputPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");

            new ExcelExporter().Export(items, outputPath);

            using (var workbook = new XLWorkbook(outputPath))
            {
                var sheet = workbook.Worksheet("OBVAVIK Export");
                // Rows 6 to 15 are read, and columns 3 and 4 are joined because a title sits in
                // one or the other, so only the order is checked. The empty tenth value shows that
                // the nine items fill exactly nine rows, each once.
                var titles = Enumerable.Range(6, 10).Select(x => sheet.Cell(x, 3).GetString() + sheet.Cell(x, 4).GetString());
                // p1 is followed by c11 then c12, against the input order, and then by the ID-less
                // child; c13 follows p2's child; loose and the childless p3 come last.
                Assert.Equal(new[] { "p1", "c11", "c12", "no id", "p2", "c21", "c13", "loose", "p3", "" }, titles);
            }
        }

        [Fact]
        public void StepsColumn_BuildsStepsXmlWithValidationStepsActionsBoldingAndParagraphs()
        {
            // Four children: one with StepAction grandchildren, one with Expected, one with only
            // TransactionAction, and one with null fields.
            var item = Read(@"[ { 'ID': 1, 'Data': { 'Work Item Type': 'Test Case' }, 'Children': [
  { 'Data': { 'TransactionStep': 'GIVEN a page' }, 'Children': [ { 'Data': { 'StepAction': 'click a' } }, { 'Data': { 'StepAction': 'click b' } }, { 'Data': { 'StepAction': null } } ] },
  { 'Data': { 'TransactionStep': 'it shows R&D THEN', 'Expected': 'WHEN done' } },
  { 'Data': { 'TransactionAction': '&#x3C;P&#x3E;AND more' } },
  { 'Data': { 'TransactionStep': 'WHEN again', 'TransactionAction': null, 'Expected': null } }
] } ]").Single();
            var formatter = new StepsColumnFormatter();
            // Index 0 is read back from Cell(1), so the index is zero-based while ClosedXML cells
            // are one-based.
            formatter.SetColumnIndex(0);
            var row = new XLWorkbook().AddWorksheet("Steps").Row(1);

            formatter.Process(row, item);
            // An item with null Children must leave its cell empty, as the last assert checks.
            formatter.Process(row.RowBelow(), new DataItem { Children = null });

            // Parsing succeeds only if the ampersand in R&D was escaped in the cell text.
            var steps = XElement.Parse(row.Cell(1).GetString());
            Assert.Equal("4", steps.Attribute("last").Value);
            // Four children give five steps, and last equals the highest id.
            Assert.Equal(new[] { "0", "1", "2", "3", "4" }, steps.Elements("step").Select(x => x.Attribute("id").Value));
            Assert.Equal(new[] { "ActionStep", "ValidateStep", "ValidateStep", "ActionStep", "ActionStep" }, steps.Elements("step").Select(x => x.Attribute("type").Value));
            // Each step holds two parameterizedString elements, action then expected, and they are
            // flattened here in pairs. GIVEN and WHEN are bolded only when they lead the text, so
            // THEN at the end is not. Each StepAction grandchild adds a break and four spaces, the
            // null one included.
            Assert.Equal(new[] {
                "<P><B>GIVEN</B> a page<BR/>    click a<BR/>    click b<BR/>    </P>", "",
                "<P>it shows R&D THEN</P>", "<P><B>WHEN</B> done</P>",
                "<P>AND more", "",
                "<P><B>WHEN</B> again</P>", "",
                "<P></P>", ""
            }, steps.Elements("step").SelectMany(x => x.Elements("parameterizedString")).Select(x => x.Value));
            Assert.Equal("", row.RowBelow().Cell(1).GetString());
        }
    }
}
