/*
 * Turns an item's child rows into a steps XML string and writes it into the Steps column. Process
 * builds the XML only when some child carries one of the step field keys. BuildStepsXml walks the
 * children in order, making a step from each TransactionStep and TransactionAction value with
 * nested StepAction lines appended, then serializes the TestCaseSteps tree. The helpers insert
 * HTML tags as hex entities, which pass through serialization as escaped text and are unescaped
 * once afterwards.
 */
using ClosedXML.Excel;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using OBVAVIK.Excel.ADO;

namespace OBVAVIK.Excel.Formatters
{
    public class StepsColumnFormatter : DefaultColumnFormatter, IColumnFormatter
    {

        /// <summary>
        /// A child with any of these keys makes the item eligible; only the last two produce steps.
        /// </summary>
        private readonly string[] STEP_DATA_FIELDS = new string[]{
            "Steps",
            "TransactionStep",
            "TransactionAction"
        };

        /// <summary>
        /// Anchored at the start of the string and case-sensitive, so only a leading upper-case
        /// keyword is bolded.
        /// </summary>
        private readonly Regex STEP_KEYWORD_REGEX = new Regex(@"^(GIVEN|WHEN|THEN|AND)");

        /// <summary>
        /// No fixed index: BuildColumnHeaders assigns one after the indexed columns.
        /// </summary>
        public StepsColumnFormatter() : base("Steps")
        {
        }

        private bool ContainsFields(IDataItem data)
        {
            // False when Children is null or no child has any of the step keys, and then no XML is
            // written.
            return data.Children != null && data.Children.Any(x => x.Data.Keys.Intersect(STEP_DATA_FIELDS).Any());
        }

        public override void Process(IXLRow row, IDataItem item)
        {
            if (ParseCondition(item))
            {
                if (ColumnIndex.HasValue)
                {
                    if (ContainsFields(item))
                    {
                        row.Cell(ColumnIndex.Value + 1).Value = BuildStepsXml(item);
                    }
                }
            }
        }

        /// <summary>
        /// Steps are numbered from 0 in child order and Last ends as the final step's number, or 0
        /// with no steps. Example: children with TransactionStep "GIVEN a", TransactionAction "x",
        /// TransactionStep "THEN b", TransactionAction "y" give steps 0 to 3 typed Action, Action,
        /// Validate, Validate, and Last 3.
        /// </summary>
        private string BuildStepsXml(IDataItem data)
        {
            var testCaseSteps = new TestCaseSteps
            {
                ID = 0
            };

            var stepIndex = 0;

            // identify whether transaction is our "validation" step
            var isValidationStep = false;

            if (data.Children != null)
            {
                foreach (var obvavikItem in data.Children)
                {
                    if (obvavikItem.Data.ContainsKey("TransactionStep"))
                    {
                        // A null value is replaced in the item's own Data, so the input is
                        // changed.
                        if (obvavikItem.Data["TransactionStep"] == null)
                            obvavikItem.Data["TransactionStep"] = "";

                        // The flag persists across children, so each TransactionAction takes the
                        // type set by the nearest TransactionStep before it; THEN anywhere in the
                        // text counts.
                        isValidationStep = obvavikItem.Data["TransactionStep"].ToString().Contains("THEN");

                        var testCaseStep = new TestCaseStep
                        {
                            ID = stepIndex,
                            Type = isValidationStep ? "ValidateStep" : "ActionStep"
                        };

                        // First string is the action text: keyword bolded, then each StepAction
                        // child on its own line, all wrapped in a paragraph.
                        var parameterizedString = new TestCaseStepParameterizedString
                        {
                            Value = ReplaceStepKeywords(obvavikItem.Data["TransactionStep"].ToString())
                        };

                        if (obvavikItem.Children != null
                            && obvavikItem.Children.Count > 0)
                        {
                            foreach (var stepAction in obvavikItem.Children)
                            {
                                if (stepAction.Data.ContainsKey("StepAction"))
                                {
                                    parameterizedString.Value = AddStepAction(parameterizedString.Value, stepAction.Data["StepAction"]?.ToString());
                                }
                            }
                        }
                        parameterizedString.Value = EncodeStepParagraph(parameterizedString.Value);
                        testCaseStep.ParameterizedStrings.Add(parameterizedString);

                        // Second string is the expected result, or empty when the child has no
                        // Expected key.
                        testCaseStep.ParameterizedStrings.Add(new TestCaseStepParameterizedString
                        {
                            Value = obvavikItem.Data.ContainsKey("Expected") ? EncodeStepParagraph(ReplaceStepKeywords(obvavikItem.Data["Expected"]?.ToString())) : ""
                        });

                        testCaseSteps.Steps.Add(testCaseStep);
                        // Last gets the current number before the increment.
                        testCaseSteps.Last = stepIndex++;
                    }

                    // Checked independently, so a child with both keys yields two steps, the
                    // action using the flag just set by its TransactionStep.
                    if (obvavikItem.Data.ContainsKey("TransactionAction"))
                    {
                        if (obvavikItem.Data["TransactionAction"] == null)
                            obvavikItem.Data["TransactionAction"] = "";

                        var testCaseStep = new TestCaseStep
                        {
                            ID = stepIndex,
                            Type = isValidationStep ? "ValidateStep" : "ActionStep"
                        };

                        var parameterizedString = new TestCaseStepParameterizedString
                        {
                            Value = ReplaceStepKeywords(obvavikItem.Data["TransactionAction"].ToString())
                        };

                        if (obvavikItem.Children != null && obvavikItem.Children.Count > 0)
                        {
                            foreach (var stepAction in obvavikItem.Children)
                            {
                                if (stepAction.Data.ContainsKey("StepAction"))
                                {
                                    parameterizedString.Value = AddStepAction(parameterizedString.Value, stepAction.Data["StepAction"]?.ToString());
                                }
                            }
                        }
                        parameterizedString.Value = EncodeStepParagraph(parameterizedString.Value);
                        testCaseStep.ParameterizedStrings.Add(parameterizedString);

                        testCaseStep.ParameterizedStrings.Add(new TestCaseStepParameterizedString
                        {
                            Value = obvavikItem.Data.ContainsKey("Expected") ? EncodeStepParagraph(ReplaceStepKeywords(obvavikItem.Data["Expected"]?.ToString())) : ""
                        });

                        testCaseSteps.Steps.Add(testCaseStep);
                        testCaseSteps.Last = stepIndex++;
                    }
                }
            }

            var xmlSerializer = new XmlSerializer(typeof(TestCaseSteps));

            // tell the XML writer to ignore any specified namespaces
            var noNamespace = new XmlSerializerNamespaces();
            // An empty prefix-to-namespace pair stops the serializer adding xmlns:xsi and
            // xmlns:xsd to the root.
            noNamespace.Add("", "");

            // tell the XML writer not include <?xml version="1.0" encoding="utf-16"?> as the first line
            var xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = true;
            xmlSettings.OmitXmlDeclaration = true;
            using (var output = new StringWriter())
            using (var xmlWriter = XmlWriter.Create(output, xmlSettings))
            {
                xmlSerializer.Serialize(xmlWriter, testCaseSteps, noNamespace);
                var xml = output.ToString();
                // The serializer escapes the "&" of the hex entities to "&amp;"; undoing that
                // leaves entities such as "&#x3C;B&#x3E;" in the cell text. Literal ampersands stay
                // escaped.
                return xml.Replace("&amp;#x", "&#x");
            }
        }

        /// <summary>
        /// Wraps a leading GIVEN, WHEN, THEN or AND in encoded bold tags; null passes through
        /// unchanged.
        /// </summary>
        private string ReplaceStepKeywords(string value)
        {
            if (value != null)
            {
                // The HTML tags are written as hex entities so that, once the "&amp;" is undone,
                // they remain encoded markup in the XML. For example, "WHEN x" becomes
                // "&#x3C;B&#x3E;WHEN&#x3C;/B&#x3E; x".
                return STEP_KEYWORD_REGEX.Replace(value, x => @"&#x3C;B&#x3E;" + x.Value + @"&#x3C;/B&#x3E;");
            }

            return value;
        }

        /// <summary>
        /// Appends an encoded line break and four spaces before the action: "x" and "click" give
        /// "x&amp;#x3C;BR/&amp;#x3E;    click"; a null action adds nothing after the spaces.
        /// </summary>
        private string AddStepAction(string input, string stepAction)
        {
            return input + "&#x3C;BR/&#x3E;    " + stepAction;
        }

        /// <summary>
        /// Wraps in encoded paragraph tags only when the value neither starts with the opening tag
        /// nor ends with the closing tag; null stays null.
        /// </summary>
        private string EncodeStepParagraph(string value)
        {
            if (value != null)
            {
                if (!value.StartsWith(@"&#x3C;P&#x3E;")
                    && !value.EndsWith(@"&#x3C;/P&#x3E;"))
                {
                      value = @"&#x3C;P&#x3E;" + value + @"&#x3C;/P&#x3E;";
                }
            }


            return value;
        }
    }
}
