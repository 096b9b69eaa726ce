/*
 * An exported item: optional ID and parent ID, named values, nested children.
 */
using System.Collections.Generic;

namespace OBVAVIK.Excel
{
    public interface IDataItem
    {
        int? ID { get; }
        int? ParentID { get; }
        Dictionary<string, object> Data { get; }

        List<IDataItem> Children { get; }
    }
}
