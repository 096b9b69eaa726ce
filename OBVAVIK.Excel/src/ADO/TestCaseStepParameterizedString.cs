/*
 * One parameterizedString element: an isformatted attribute defaulting to true, with Value written
 * as the element's text.
 */
using System.Xml.Serialization;

namespace OBVAVIK.Excel.ADO
{
    public class TestCaseStepParameterizedString
    {
        [XmlAttribute(AttributeName = "isformatted")]
        public bool Formatted { get; set; } = true;

        [XmlText]
        public string Value { get; set; } = "";
    }
}
