/*
 * Carries one diagnostic outcome: a name, a status, short result text and a log message, with
 * optional child results when it covers a whole set. Evaluate and Act implementations build it
 * through the constructors or FromException, and the engine nests each diagnostic's result under
 * one result per set. ToXml serializes the whole tree, children included, with XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace PellaRen.Diagnostics.Framework
{
    [Serializable]
    public class DiagnosticResult
    {
        public string Name { get; set; }
        public DiagnosticStatus Status { get; set; }
        public string Result { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Only set by the constructor taking children; otherwise it stays null. XmlSerializer
        /// writes the children through ChildResultsForXml.
        /// </summary>
        [XmlIgnore]
        public IList<DiagnosticResult> ChildResults { get; private set; }

        /// <summary>
        /// Concrete-typed view of ChildResults used by XmlSerializer in ToXml.
        /// </summary>
        [XmlArray("ChildResults")]
        public List<DiagnosticResult> ChildResultsForXml
        {
            get { return ChildResults == null ? null : new List<DiagnosticResult>(ChildResults); }
            set { ChildResults = value; }
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor on this type, and ToXml depends
        /// on it.
        /// </summary>
        public DiagnosticResult()
        {
        }

        /// <summary>
        /// Maps true to Passed and false to Failed, so this form can never produce Running or
        /// Warning.
        /// </summary>
        public DiagnosticResult(string name, bool passed, string result, string message)
            :this(name, passed ? DiagnosticStatus.Passed : DiagnosticStatus.Failed, result, message)
        { }

        public DiagnosticResult(string name, DiagnosticStatus passed, string result, string message)
        {
            Name = name;
            Status = passed;
            Message = message;
            Result = result;
        }

        public DiagnosticResult(string name, DiagnosticStatus passed, string result, string message, IList<DiagnosticResult> childResults)
            :this(name, passed, result, message)
        {
            ChildResults = childResults;
        }

        public static DiagnosticResult FromException(string name, Exception e)
        {
            return FromException(name, new StringBuilder(), e);
        }

        /// <summary>
        /// Appends two UTC-stamped lines to the caller's builder, so any log lines gathered before
        /// the exception stay above them in Message. The result text becomes, for example, "Failed:
        /// Access is denied." with status Failed.
        /// </summary>
        public static DiagnosticResult FromException(string name, StringBuilder message, Exception e)
        {
            message.AppendLine($"{DateTime.UtcNow}: Exception encountered: {e.Message}");
            message.AppendLine($"{DateTime.UtcNow}: Stack Trace: {e.StackTrace}");

            return new DiagnosticResult(name, false, $"Failed: {e.Message}", message.ToString());
        }

        public override string ToString()
        {
            // Example: a set named Web whose diagnostics all passed gives "Web: Passed; Passed",
            // because the engine uses the status name as Result.
            return $"{Name}: {Status}; {Result}";
        }

        public string ToXml()
        {
            var serializer = new XmlSerializer(typeof(DiagnosticResult));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }
    }
}
