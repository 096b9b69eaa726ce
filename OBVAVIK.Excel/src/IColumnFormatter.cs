/*
 * Contract for a column: a header name, a zero-based index that is null until assigned, and a
 * per-row writer.
 */
using ClosedXML.Excel;
using System;

namespace OBVAVIK.Excel
{
    public interface IColumnFormatter
    {
        string ColumnName { get; }
        int? ColumnIndex { get; }
        Predicate<IDataItem> Condition { get; }

        void Process(IXLRow row, IDataItem data);

        void SetColumnIndex(int index);
    }
}
