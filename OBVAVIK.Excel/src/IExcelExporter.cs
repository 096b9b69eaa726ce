/*
 * Writes items to a workbook file at a path, optionally macro-enabled.
 */
using System.Collections.Generic;

namespace OBVAVIK.Excel
{
    public interface IExcelExporter
    {
        void Export(IEnumerable<IDataItem> data, string outputFilePath, bool macroOutput = false);
    }
}
