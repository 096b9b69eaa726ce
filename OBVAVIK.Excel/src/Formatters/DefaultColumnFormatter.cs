/*
 * Writes one Data value per row into its own column when the optional Condition allows; the index
 * comes from the constructor or later from SetColumnIndex, exactly once.
 */
using ClosedXML.Excel;
using System;
using System.Linq;

namespace OBVAVIK.Excel.Formatters
{
    public class DefaultColumnFormatter : IColumnFormatter
    {
        public DefaultColumnFormatter(string columnName, int? columnIndex = null)
        {
            ColumnName = columnName;
            ColumnIndex = columnIndex;
        }
        public string ColumnName { get; private set; }
        public int? ColumnIndex { get; private set; }
        public Predicate<IDataItem> Condition { get; set; }

        protected bool ParseCondition(IDataItem item)
        {
            // A missing Condition admits every item.
            return Condition == null ? true : Condition(item);
        }


        public virtual void Process(IXLRow row, IDataItem input)
        {
            if (ParseCondition(input))
            {
                // Takes the first key, in dictionary order, contained in the column name: key
                // "Title" matches column "Title 1", key "Work Item Type" matches itself.
                var field = input.Data.Keys.Where(x => ColumnName.Contains(x)).FirstOrDefault();
                if (field != null && ColumnIndex.HasValue)
                {

                    // Index is zero-based, cells one-based: index 2 writes column C.
                    row.Cell(ColumnIndex.Value + 1).Value = input.Data[field];
                }
            }
        }


        public void SetColumnIndex(int index)
        {
            if (ColumnIndex.HasValue)
            {
                throw new Exception($"Column Formatter for '{ColumnName}' already has an index!");
            }
            ColumnIndex = index;
        }
    }
}
