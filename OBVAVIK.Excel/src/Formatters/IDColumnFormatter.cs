/*
 * ID column fixed at index 0, column A, writing the item's ID directly instead of a Data lookup.
 */
using ClosedXML.Excel;

namespace OBVAVIK.Excel.Formatters
{
    public class IDColumnFormatter : DefaultColumnFormatter, IColumnFormatter
    {
        public IDColumnFormatter() : base("ID", 0)
        {
        }

        public override void Process(IXLRow row, IDataItem item)
        {
            if (ParseCondition(item))
            {
                row.Cell(ColumnIndex.Value + 1).Value = item.ID;
            }
        }
    }
}
