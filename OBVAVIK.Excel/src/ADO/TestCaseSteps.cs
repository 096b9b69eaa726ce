/*
 * Root steps element whose id and last attributes head a list of step elements; Last holds the
 * number of the final step added.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace OBVAVIK.Excel.ADO
{
    [System.Serializable]
    [XmlRoot(ElementName = "steps")]
    public class TestCaseSteps
    {
        [XmlAttribute(AttributeName = "id")]
        public int ID { get; set; }

        [XmlAttribute(AttributeName = "last")]
        public int Last { get; set; }

        [XmlElement(ElementName = "step")]
        public List<TestCaseStep> Steps { get; set; } = new List<TestCaseStep>();
    }
}
