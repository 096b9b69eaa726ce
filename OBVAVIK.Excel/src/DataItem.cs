/*
 * Concrete item read from JSON: optional IDs, named field values and child items.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using OBVAVIK.Excel.Coverters;

namespace OBVAVIK.Excel
{
    public class DataItem : IDataItem
    {
        public int? ID { get; set; }
        public int? ParentID { get; set; }

        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Json.NET cannot create the interface element type itself, so each child is read through
        /// the converter as a DataItem.
        /// </summary>
        [JsonProperty("Children", ItemConverterType = typeof(ConcreteConverter<IDataItem, DataItem>))]
        public List<IDataItem> Children { get; set; } = new List<IDataItem>();
    }
}
