/*
 * Turns an exception and its chain of inner exceptions into an XML fragment for log entries, and
 * flattens such a chain into a list. SerializeException builds a temporary document and calls
 * SerializeExceptionTo, which recurses once per inner exception and uses the two Append helpers to
 * add elements. Each level gets a Message element, an ExtraMessage element for a
 * DatabaseException, an Errors list for a SqlException, and a StackTrace element. If building the
 * XML throws, the exception's ToString text goes through XmlDocumentEx.GetInnerXml instead.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Xml;
using ZENLEVIO.DorneMex.Common.SqlServer;

namespace WelsaLor.Utilities
{
    public static class LogUtil
    {
        #region Functions for Serializing Exceptions

        /// <summary>
        /// Creates the element through the node's owner document, because a node can only take
        /// children created by its own document, and returns it so callers can add attributes or
        /// text.
        /// </summary>
        private static XmlElement AppendElement(XmlNode node, string elementName)
        {
            XmlElement element;
            node.AppendChild(element = node.OwnerDocument.CreateElement(elementName));
            return element;
        }
        private static XmlElement AppendTextElement(XmlNode node, string elementName, string elementText)
        {
            XmlElement element = AppendElement(node, elementName);
            element.AppendChild(node.OwnerDocument.CreateTextNode(elementText));
            return element;
        }
        /// <summary>
        /// Each level writes its own elements and then nests the inner exception in an
        /// InnerException element tagged with its class name, so a chain of three exceptions yields
        /// InnerException inside InnerException.
        /// </summary>
        private static void SerializeExceptionTo(XmlNode parent, Exception ex)
        {
            XmlDocument doc = parent.OwnerDocument;
            AppendTextElement(parent, "Message", ex.Message);
            DatabaseException dbEx = ex as DatabaseException;
            if (dbEx != null)
                AppendTextElement(parent, "ExtraMessage", dbEx.GetExtraMessage());

            SqlException sqlEx = ex as SqlException;
            if (sqlEx != null)
            {
                XmlElement errors = AppendElement(parent, "Errors");
                foreach (SqlError error in sqlEx.Errors)
                {
                    XmlElement xmlError = AppendTextElement(errors, "SqlError", error.Message);
                    xmlError.SetAttribute("number", error.Number.ToString());
                    xmlError.SetAttribute("class", error.Class.ToString());
                    xmlError.SetAttribute("state", error.State.ToString());
                    xmlError.SetAttribute("lineNumber", error.LineNumber.ToString());
                    // Optional SqlError fields are written as attributes only when non-empty, so
                    // absent values leave no empty attribute.
                    if (!string.IsNullOrEmpty(error.Procedure)) xmlError.SetAttribute("procedure", error.Procedure);
                    if (!string.IsNullOrEmpty(error.Server)) xmlError.SetAttribute("server", error.Server);
                    if (!string.IsNullOrEmpty(error.Source)) xmlError.SetAttribute("source", error.Source);
                }
            }

            // An exception that was created but never thrown has a null StackTrace, so no empty
            // element is written for it.
            if (ex.StackTrace != null)
                AppendTextElement(parent, "StackTrace", ex.StackTrace);
            if (ex.InnerException != null)
            {
                XmlElement child = AppendElement(parent, "InnerException");
                child.SetAttribute("type", ex.InnerException.GetType().Name);
                SerializeExceptionTo(child, ex.InnerException);
            }
        }
        /// <summary>
        /// Returns the root's InnerXml, so the result is a run of sibling elements without the
        /// Exception wrapper, and the caller supplies its own enclosing element.
        /// </summary>
        public static string SerializeException(Exception ex)
        {
            // generate a clean exception message; fall back to the escaped plain text if that fails
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement xmlException;
                doc.AppendChild(xmlException = doc.CreateElement("Exception"));
                SerializeExceptionTo(xmlException, ex);
                return xmlException.InnerXml;
            }
            catch
            {
                return XmlDocumentEx.GetInnerXml(ex.ToString());
            }
        }
        /// <summary>
        /// Recursion adds the innermost exception first: A wrapping B wrapping C returns [C, B, A],
        /// so the last item is always the exception passed in.
        /// </summary>
        public static List<Exception> UnravelExceptions(Exception ex)
        {
            List<Exception> rs = new List<Exception>();
            if (ex.InnerException != null)
                rs.AddRange(UnravelExceptions(ex.InnerException));
            rs.Add(ex);
            return rs;
        }
        #endregion
    }
}
