/*
 * Static helpers that the logger calls as sinks. Start must run first: it reads the bin-range
 * refresh settings and creates and starts the foreign-BIN manager that IsForeignCard and
 * BinRangeSink use, and it hands that manager the Logger, so Logger must be set beforehand.
 * DatabaseLogSink turns each log document into a LogDatabase row. It pulls fields out of the
 * embedded POS request and response for non-Info entries and stores the raw XML for Info ones.
 */
using Atlas.Utilities;
using WelsaLor;
using WelsaLor.Utilities;
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace OperaServiceLibrary {
  using static OperaServiceLibrary.Data.Database;

  internal class LogSinks {
    private const string DefaultBinRangeFilePath = @"%PROGRAMDATA%\PellaRen\Freeway Commerce Connect\HFEX.DAT";

    public static Logger Logger { get; set; }

    private static ForeignBinRangeManager BinRange { get; set; }

    ///<summary>
    ///Determines if a given card number is a foreign card
    ///</summary>
    public static bool IsForeignCard(string cardNo) {
			// BinRange stays null until Start has run.
			return BinRange.isForeignCard(cardNo);
		}

    public static void Start() {
			var timeParts = ConfigurationManagerEx.GetStringSetting("binRefreshTime", "2:30").Split(':');
			int hours, min;

			// The "H:M" setting is parsed leniently. "2:30" gives 2 h 30 min and "4" gives 4 h 30
			// min. "x:15" fails on the hour, so both parts fall back to 2:30.
			if (!int.TryParse(timeParts[0], out hours)) {
				hours = 2;
				min = 30;
			} else if (timeParts.Length < 2 || !int.TryParse(timeParts[1], out min)) {
				min = 30;
			}

			var binRangeFile = Environment.ExpandEnvironmentVariables(ConfigurationManagerEx.GetStringSetting("binRangeFile", DefaultBinRangeFilePath));
			// A relative path from configuration is not used; the expanded default path replaces
			// it.
			if (!System.IO.Path.IsPathRooted(binRangeFile)) {
				binRangeFile = Environment.ExpandEnvironmentVariables(DefaultBinRangeFilePath);
			}

			BinRange = new ForeignBinRangeManager() {
				logger = Logger,
				url = ConfigurationManagerEx.GetStringSetting("binRangeURL", ""),
				file = binRangeFile,
				checkTime = new TimeSpan(ConfigurationManagerEx.GetIntSetting("binRangeFileAge", 1), 0, 0, 0),
				timeOffset = new TimeSpan(hours, min, 0)
			};

			BinRange.Start();
		}

    /// <summary>
    /// All three arguments are ignored. Any message routed to this sink only triggers a bin-range
    /// update.
    /// </summary>
    internal static void BinRangeSink(string message, XmlDocumentEx doc, string formattedMessage) {
			BinRange.Update();
		}

    internal static void DatabaseLogSink(string message, XmlDocumentEx doc, string formattedMessage) {
			try {
				var attributes = doc.DocumentElement.Attributes;

				var type = attributes.GetNamedItem("type").InnerText;
				var timeStamp = DateTimeEx.StringToDate(attributes.GetNamedItem("timeStamp").InnerText);

				// Info entries skip parsing. They store the document element's inner XML, with
				// DateTime.MaxValue as finish time and 0 as processor time.
				if (!type.Equals("Info")) {
					string requestId = null;
          var originTime = DateTimeEx.XmlNodeToDate(attributes.GetNamedItem("OriginDate"));
          var finishTime = DateTimeEx.XmlNodeToDate(attributes.GetNamedItem("finishTime"));
          long? tranNo = null;
          var resvID = ConvertEx.XmlNodeToInt64(attributes.GetNamedItem("ResvNameID"));
          string responseMessage = null;
					string errorCode = null;
					string merchTran = null;
					string requestType = null;

					var responseReader = new XmlTextReader(new StringReader(doc.InnerXml("PosRequest")));
					// Namespace processing is off, so prefixed or namespaced fragments still load,
					// and tags are matched by their literal names.
					responseReader.Namespaces = false;
					var xDoc = new XmlDocument();
					xDoc.Load(responseReader);

					requestType = xDoc.GetElementsByTagName("RequestType").Item(0).InnerText;

					var requestReader = new XmlTextReader(new StringReader(doc.InnerXml("PosResponse")));
					requestReader.Namespaces = false;
					var reqDoc = new XmlDocument();
					reqDoc.Load(requestReader);
					requestId = reqDoc.GetElementsByTagName("RequestId").Item(0).InnerText;
					responseMessage = reqDoc.GetElementsByTagName("Message").Item(0).InnerText;
					errorCode = reqDoc.GetElementsByTagName("ErrorCode").Item(0).InnerText;
					// Item(0) is null when a tag is absent, and Convert.ToInt64 throws on
					// non-numeric text. Either failure lands in the catch, and no row is written.
					tranNo = Convert.ToInt64(reqDoc.GetElementsByTagName("TransactionId").Item(0).InnerText);
					merchTran = reqDoc.GetElementsByTagName("MerchantReferenceCode").Item(0).InnerText;

					// ProcessorTime is multiplied by 1000 and truncated to long, so 0.2345 is
					// stored as 234. Processor request and response fall back from the
					// Client/Susanna element to the Freeway one.
					LogDatabase.Add(timeStamp, type, tranNo, merchTran, (long)(ConvertEx.XmlNodeToDouble64(attributes.GetNamedItem("ProcessorTime")) * 1e3), requestId, finishTime, doc.InnerXml("PosRequest"), doc.InnerXml("PosResponse"), GetProcessorEntry(doc, "ClientRequest", "FreewayRequest"), GetProcessorEntry(doc, "SusannaResponse", "FreewayResponse"), responseMessage, errorCode, requestType);
				} else
					LogDatabase.Add(timeStamp, type, null, null, 0, null, DateTime.MaxValue, doc.DocumentElement.InnerXml, null, null, null, null, null, null);
			} catch (Exception ex) {
				// Every failure, whether from parsing or from the database, is reported as
				// DatabaseAccessFailure with only the exception message.
				Logger.WriteEventLog(ErrorCode.DatabaseAccessFailure, ex.Message);
			}
		}

    internal static string GetProcessorEntry(XmlDocumentEx doc, string nameA, string nameB) {
			var tempA = doc.InnerXml(nameA);
			// An element that is absent or empty gives "", so nameB is consulted in both cases.
			if (tempA != "")
				return tempA;

			return doc.InnerXml(nameB);
		}

    private static void RemoveNils(XElement elem) {
			string nilNamespace = "{http://www.w3.org/2001/XMLSchema-instance}nil";
			// Only a childless, self-closing element carrying xsi:nil loses its attributes, and
			// all of them are removed, not just nil. Otherwise the method recurses into every
			// child.
			if (elem.Attributes().Any(name => name.Name == nilNamespace) && elem.Elements().Count() == 0 && elem.IsEmpty) {
				elem.Attributes().Remove();
				return;
			}

			foreach (var childElem in elem.Elements()) {
				RemoveNils(childElem);
			}
		}

    /// <summary>
    /// Merges every element with the given tag into one. Two
    /// &lt;A&gt;1&lt;/A&gt;&lt;A&gt;2&lt;/A&gt; nodes yield "&lt;A&gt;12&lt;/A&gt;". No match
    /// yields "".
    /// </summary>
    internal static string GetElementList(XmlDocumentEx doc, string key) {
			var value = doc.GetElementsByTagName(key);
			if (value.Count == 0)
				return "";

			var retVal = "<" + key + ">";
			foreach (XmlNode item in value)
				retVal += item.InnerXml.ToString();

			return retVal + "</" + key + ">";
		}
  }
}
