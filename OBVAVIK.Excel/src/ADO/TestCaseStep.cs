/*
 * Describes one step element of the steps XML: id and type attributes, a description element, and
 * any number of parameterizedString children.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace OBVAVIK.Excel.ADO
{
    public class TestCaseStep
    {
        [XmlAttribute(AttributeName = "id")]
        public int ID { get; set; } = 0;

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; } = "ActionStep";

        [XmlElement(ElementName = "description")]
        public string Description { get; set; } = "";

        /// <summary>
        /// StepsColumnFormatter adds two per step: action text first, expected text second.
        /// </summary>
        [XmlElement(ElementName = "parameterizedString")]
        public List<TestCaseStepParameterizedString> ParameterizedStrings { get; set; } = new List<TestCaseStepParameterizedString>();
    }
}
