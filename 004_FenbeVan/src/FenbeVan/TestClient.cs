/*
 * Drives a Windows Forms test client that builds a request, sends it to a server and shows the
 * reply in several forms: an object tree, text, a hex dump, a formatted receipt and a rendered
 * signature. The interface tab picks the destination: the Transaction tab sends POSRequest
 * messages to the NVP or XML server, and the DynamicPOI tab posts one listed action request to a
 * URL built from the address, workstation id and lane. btnSubmit_Click serializes the request on
 * the UI thread, picks a codec and transport through a TestMessageHandler, and hands the send to a
 * thread-pool worker. ProcessSubmitResult then marshals the outcome back to the UI thread and
 * re-enables the controls. SubmitDirectPoiRequest can register a one-shot callback that receives
 * the response object, or null on any failure.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using MiscUtil;
using MiscUtils;
using MsrLib.SigCap;
using WelsaLor;
using FenbeVan.Formatters;
using TestClientCore;

namespace FenbeVan
{
	public partial class TestClient : System.Windows.Forms.Form
	{
		/// <summary>
		/// Bundles everything the worker needs, because ThreadPool.QueueUserWorkItem passes a
		/// single state object to DoSubmitRequest.
		/// </summary>
		private class SubmitRequestParams
		{
			public ITestMessageTransport Transport;
			public object RequestObject;
			/// <summary>
			/// Token from the _cts created for this submit; btnCancelSubmit_Click cancels it.
			/// </summary>
			public CancellationToken CancellationToken;
			/// <summary>
			/// The same factory that produced the request codec, so the response codec comes from
			/// the same family once the reply's encoding is known.
			/// </summary>
			public ITestMessageCodecFactory ResponseCodecFactory;
		}

		/// <summary>
		/// Broad family of a wire format. On the Transaction tab GetSelectedTestMessageHandler
		/// accepts only Xml and Nvp and throws for Unknown or Json.
		/// </summary>
		private enum WireFormatClass
		{
			Unknown,
			Xml,
			Nvp,
			Json
		}

		/// <summary>
		/// Describes the selected text format. When the user typed a value that matches no list
		/// item, Class is Unknown and MimeType is the typed text.
		/// </summary>
		private class WireFormatSpec
		{
			public WireFormatClass Class;
			public string MimeType;
			public string DisplayName;

			public override string ToString()
			{
				// With a display name the result reads like "XML (application/xml)"; without one,
				// only the MIME type is shown.
				if (DisplayName != null)
					return string.Format("{0} ({1})", DisplayName, MimeType);
				else
					return MimeType;
			}
		}

		/// <summary>
		/// Text-format entry shown in lstTextMessageFormat. Its MIME type becomes the codec
		/// encoding and, for DynamicPOI, the content type given to the transport.
		/// </summary>
		private class TestMessageEncoding
		{
			public readonly string DisplayName;
			public readonly string MimeType;
			public readonly WireFormatClass WireFormatClass;

			public TestMessageEncoding(string displayName, string mimeType, WireFormatClass wireFormatClass)
			{
				DisplayName = displayName;
				MimeType = mimeType;
				this.WireFormatClass = wireFormatClass;
			}

			public override string ToString()
			{
				return string.Format("{0} ({1})", DisplayName, MimeType);
			}

			/// <summary>
			/// Of these three instances, the constructor adds only Xml and Nvp to
			/// lstTextMessageFormat.
			/// </summary>
			public static readonly TestMessageEncoding Json = new TestMessageEncoding("JSON", "application/json", TestClient.WireFormatClass.Json);
			public static readonly TestMessageEncoding Xml = new TestMessageEncoding("XML", "application/xml", TestClient.WireFormatClass.Xml);
			public static readonly TestMessageEncoding Nvp = new TestMessageEncoding("NVP", "application/vnd.nvp", TestClient.WireFormatClass.Nvp);
		}

		/// <summary>
		/// Pieces parsed from the credentials box. A default value has every field null, which is
		/// the case IsEmpty tests for.
		/// </summary>
		private struct ClientCredentials
		{
			public readonly string ClientId;
			public readonly string StoreId;
			public readonly string TerminalId;
			public readonly string EsToken;

			public ClientCredentials(string clientId, string storeId, string terminalId, string esToken)
			{
				ClientId = clientId;
				StoreId = storeId;
				TerminalId = terminalId;
				EsToken = esToken;
			}

			/// <summary>
			/// Anchored pattern with four optional parts: a client id ending in a comma, a store
			/// part up to a '+', a terminal part after '+' up to ';', and a token of digits and
			/// capital letters after ';'. For "12,345+T1;AB" the groups are "12", "345", "T1" and
			/// "AB". The store part stops only at '+', so input without '+', such as "12,345;AB",
			/// puts "345;AB" in the store group and leaves the token empty.
			/// </summary>
			static readonly System.Text.RegularExpressions.Regex CredRegex = new System.Text.RegularExpressions.Regex(
				"^" +
				"(?:([^,]+),)?" +
				"(?:([^+]+))?" +
				"(?:\\+([^;]+))?" +
				"(?:;([0-9A-Z]+))?" +
				"$");

			/// <summary>
			/// Strips an optional "cst:" prefix before matching. A failed match returns
			/// default(ClientCredentials) with all fields null. A successful match yields empty
			/// strings, not nulls, for absent parts, because an unmatched group's Value is the
			/// empty string.
			/// </summary>
			public static ClientCredentials Parse(string str)
			{
				if (str.StartsWith("cst:"))
					str = str.Substring(4);
				var match = CredRegex.Match(str);
				if (!match.Success)
					return default(ClientCredentials);

				return new ClientCredentials(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value, match.Groups[4].Value);

			}

			/// <summary>
			/// True only for a default value. Any string that matches, even an empty one, fills
			/// every field with at least an empty string, so the result is not empty.
			/// </summary>
			public bool IsEmpty
			{
				get { return ClientId == null && StoreId == null && TerminalId == null && EsToken == null; }
			}
		}

		/// <summary>
		/// Replaced with a new source on each submit in btnSubmit_Click and cancelled by
		/// btnCancelSubmit_Click; null until the first submit.
		/// </summary>
		private CancellationTokenSource _cts;

		/// <summary>
		/// Strategy record that tells btnSubmit_Click how to filter, encode, validate and send a
		/// request. PreFilter, PopulateMetadata and Validate are skipped when null; CodecFactory
		/// and TransportFactory are always used.
		/// </summary>
		private class TestMessageHandler
		{
			public string Name;
			public Type Type;
			public Type ResponseType;
			public Action<object> PreFilter;
			public Action<TestMessageCodecMeta> PopulateMetadata;
			public ITestMessageCodecFactory CodecFactory;
			public Action<object> Validate;
			public Func<ITestMessageTransport> TransportFactory;

			/// <summary>
			/// Falls back to the request type's name when no Name is set.
			/// </summary>
			public override string ToString()
			{
				return Name ?? Type.Name;
			}
		}

		/// <summary>
		/// One-shot completion callback registered by SubmitDirectPoiRequest; OnSubmitComplete
		/// invokes it at most once and then clears it.
		/// </summary>
		private Action<object> _submitCompleteCallback;

		/// <summary>
		/// The single open TransactionFlowForm, or null. btnTransFlow_Click reuses it and
		/// Tff_FormClosed clears it.
		/// </summary>
		private TransactionFlowForm _tff;

		private System.Windows.Forms.PropertyGrid pgResponse;

		private System.Windows.Forms.SplitContainer splitContainer1;
		private System.Windows.Forms.Button btnClear;
		private System.Windows.Forms.Button btnSubmit;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtInterfaceName;
		private System.Windows.Forms.TextBox txtTransportData;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox lstObjectMessageFormat;
		private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txtNVPServer;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TabControl tcRequest;
		private System.Windows.Forms.TabPage tabRequestObject;
		private System.Windows.Forms.TabPage tabRequestRaw;
		private System.Windows.Forms.TextBox txtRawRequest;
		private System.Windows.Forms.TabControl tcResponse;
		private System.Windows.Forms.TabPage tabResponseRaw;
		private System.Windows.Forms.TabPage tabResponseObject;
		private System.Windows.Forms.TextBox txtRawResponse;
		private System.Windows.Forms.TabPage tabRequestText;
		private System.Windows.Forms.TextBox txtTextRequest;
		private System.Windows.Forms.TabPage tabResponseText;
		private System.Windows.Forms.TextBox txtTextResponse;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.ComboBox lstTextMessageFormat;
		private System.Windows.Forms.TextBox txtXMLServer;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.TabPage tabReceipt;
		private System.Windows.Forms.TextBox txtReceipt;
		private System.Windows.Forms.TabPage tabSignature;
		private System.Windows.Forms.PictureBox sigBox;
		private System.Windows.Forms.Label lblSigDataFormat;
		private System.Windows.Forms.Panel pnlSigBox;
		private System.Windows.Forms.TabControl tcInterface;
		private System.Windows.Forms.TabPage tabTransMode;
		private System.Windows.Forms.TabPage tabPoiDirect;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.TextBox txtPoiDirectAddress;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.ComboBox lstDirectPoiAction;
		private System.Windows.Forms.Button btnCancelSubmit;
		private System.Windows.Forms.Button btnMock;
		private System.Windows.Forms.CheckBox chkUseProxy;
		private System.Windows.Forms.TextBox txtDirectPoiProxyServer;
		private System.Windows.Forms.Button btnTransFlow;
		private PropertyGridContextMenu propertyGridContextMenu1;
		private System.Windows.Forms.TextBox txtCredentials;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.TabPage tabXSD;
		private System.Windows.Forms.Button btnShowXsd;
		private FenbeVanPropertyGrid pgRequest;
		private Label lblLane;
		private Label lblWsId;
		private TextBox txtWsId;
		private TextBox txtLaneId;

        /// <summary>
        /// Request body posted by DoSubmitXML. It is sent exactly as stored and is not rebuilt from
        /// the request grid.
        /// </summary>
        public string xml { get; set; }
        /// <summary>
        /// Receipt header lines are read straight from app settings in the constructor, so each is
        /// null when its key is missing. WriteReceiptHeader skips null or empty ones.
        /// </summary>
        public string MerchantName { get; set; }
        public string Address1 { get; set; }
		public string Address2 { get; set; }
		public string Address3 { get; set; }
        public string Footer { get; set; }
        /// <summary>
        /// Receipt labels are loaded through GetStringSetting, so a missing key falls back to the
        /// built-in English text.
        /// </summary>
        public string dateText { get; set; }
		public string dateFormat { get; set; }
        public string merchantCopyText { get; set; }
        public string customerCopyText { get; set; }
		public string cardAcceptorNumberText { get; set; }
        public string terminalIDText { get; set; }
        public string messageNumberText { get; set; }
		public string customerCopyFooterExtraLineText { get; set; }
		public string merchantCopyFooterExtraLineWasReturnText { get; set; }
		public string merchantCopyFooterExtraLineNotYetReturnText { get; set; }
        public string Agreement { get; set; }
        public string Disclaimer { get; set; }
        public string DCCMCDisclaimer { get; set; }
        public string DCCVSDisclaimer { get; set; }

		/// <summary>
		/// Order matters here. NewRequest runs before the POI action list is filled, which works
		/// because the Transaction tab is selected at start-up and NewRequest then builds a
		/// POSRequest. The tab Tags must be set before btnSubmit.Enabled is computed, since
		/// GetSubmitSource reads them.
		/// </summary>
		public TestClient()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Both property grids share one context menu strip.
			pgRequest.ContextMenuStrip = pgResponse.ContextMenuStrip = propertyGridContextMenu1.ContextMenuStrip;

			// Register ctrl+a handler on code-populated boxes
			MiscUtils.TextBoxUtil.RegisterSelectAllHandler(txtRawRequest, txtRawResponse, txtTextRequest, txtTextResponse);
			// Register ctrl+a handler on designer-populated boxes
			MiscUtils.TextBoxUtil.RegisterSelectAllHandler(txtNVPServer, txtXMLServer, txtDirectPoiProxyServer, txtPoiDirectAddress, txtCredentials);

			// Create initial blank request so everything shows properly
			NewRequest();

			// Only the Object and Text request tabs carry a SubmitSource tag. The Raw tab has
			// none, so selecting it disables Submit.
			tabRequestObject.Tag = SubmitSource.Object;
			tabRequestText.Tag = SubmitSource.Text;
			btnSubmit.Enabled = GetSubmitSource() != SubmitSource.Unknown;

			// The single object format pairs a POSRequest codec with a POSResponse codec.
			lstObjectMessageFormat.Items.AddRange(new object[] {
				new StandardMessageFormatter("POS_REQ", () => new Synolix.Codec.Standard.POSRequestCodec("POS_REQ"), () => new Synolix.Codec.Standard.POSResponseCodec()),
			});
			lstObjectMessageFormat.SelectedIndex = 0;
			lstTextMessageFormat.Items.AddRange(new object[] {
				TestMessageEncoding.Xml,
				TestMessageEncoding.Nvp,
			});
			lstTextMessageFormat.SelectedIndex = 0;

			txtNVPServer.Text = System.Configuration.ConfigurationManager.AppSettings["address"] + ":" + System.Configuration.ConfigurationManager.AppSettings["NVPport"];
			txtXMLServer.Text = System.Configuration.ConfigurationManager.AppSettings["address"] + ":" + System.Configuration.ConfigurationManager.AppSettings["XMLport"];

			MakeMonospace(txtRawRequest);
			MakeMonospace(txtRawResponse);
			MakeMonospace(txtTextRequest);
			MakeMonospace(txtTextResponse);
            MerchantName = System.Configuration.ConfigurationManager.AppSettings["MerchantName"];
            Address1 = System.Configuration.ConfigurationManager.AppSettings["Address1"];
            Address2 = System.Configuration.ConfigurationManager.AppSettings["Address2"];
            Address3 = System.Configuration.ConfigurationManager.AppSettings["Address3"];
            Footer = System.Configuration.ConfigurationManager.AppSettings["footer"];
            Agreement = System.Configuration.ConfigurationManager.AppSettings["agreement"];
			dateText = GetStringSetting("dateText", "Date");
			dateFormat = GetStringSetting("dateFormat", "yyyy-MMM-dd HH:mm:ss tt");
			merchantCopyText = GetStringSetting("merchantCopyText", "MERCHANT COPY");
			customerCopyText = GetStringSetting("customerCopyText", "CUSTOMER COPY");
			cardAcceptorNumberText = GetStringSetting("cardAcceptorNumberText", "Card Acceptor Number");
			terminalIDText = GetStringSetting("terminalIDText", "Terminal ID");
			messageNumberText = GetStringSetting("messageNumberText", "Message Number");
			customerCopyFooterExtraLineText = GetStringSetting("customerCopyFooterExtraLineText", "PLEASE RETAIN FOR YOUR RECORDS");
			merchantCopyFooterExtraLineWasReturnText = GetStringSetting("merchantCopyFooterExtraLineWasReturnText", "PLEASE CREDIT MY ACCOUNT WITH TOTAL SHOWN");
			merchantCopyFooterExtraLineNotYetReturnText = GetStringSetting("merchantCopyFooterExtraLineNotYetReturnText", "PLEASE DEBIT MY ACCOUNT WITH TOTAL SHOWN");

			// Each entry maps a URL path to a factory for a blank request, plus the request and
			// response types that DirectPoiCodecFactory needs. SubmitDirectPoiRequest finds
			// entries by this exact path.
			lstDirectPoiAction.Items.AddRange(new object[] {
				new DirectPoiActionSetting("/poi/formEntry", () => new FormEntryRequest(), typeof(FormEntryRequest), typeof(FormEntryResponse)),
				new DirectPoiActionSetting("/poi/devInfo", () => new DevInfoRequest(), typeof(DevInfoRequest), typeof(DevInfoResponse)),
				new DirectPoiActionSetting("/poi/lineDisplay", () => new LineDisplayRequest(), typeof(LineDisplayRequest), typeof(LineDisplayResponse)),
				new DirectPoiActionSetting("/poi/showTerms", () => new ShowTermsRequest(), typeof(ShowTermsRequest), typeof(ShowTermsResponse)),
				new DirectPoiActionSetting("/poi/sigCap", () => new SigCapRequest(), typeof(SigCapRequest), typeof(SigCapResponse)),
				new DirectPoiActionSetting("/poi/resetDevice", () => new ResetDeviceRequest(), typeof(ResetDeviceRequest), typeof(ResetDeviceResponse)),

                new DirectPoiActionSetting("/poi/signOn", () => new WelsaLor.TransFlow.SignOnRequest(), typeof(WelsaLor.TransFlow.SignOnRequest), typeof(WelsaLor.TransFlow.SignOnResponse)),
                new DirectPoiActionSetting("/poi/signOff", () => new WelsaLor.TransFlow.SignOffRequest(), typeof(WelsaLor.TransFlow.SignOffRequest), typeof(WelsaLor.TransFlow.SignOffResponse)),
                new DirectPoiActionSetting("/poi/beginTrans", () => new WelsaLor.TransFlow.BeginTransRequest(), typeof(WelsaLor.TransFlow.BeginTransRequest), typeof(WelsaLor.TransFlow.BeginTransResponse)),
                new DirectPoiActionSetting("/poi/updateDisplay", () => new WelsaLor.TransFlow.UpdateDisplayRequest(), typeof(WelsaLor.TransFlow.UpdateDisplayRequest), typeof(WelsaLor.TransFlow.UpdateDisplayResponse)),
                new DirectPoiActionSetting("/poi/endTrans", () => new WelsaLor.TransFlow.EndTransRequest(), typeof(WelsaLor.TransFlow.EndTransRequest), typeof(WelsaLor.TransFlow.EndTransResponse)),
                new DirectPoiActionSetting("/poi/beginRead", () => new WelsaLor.TransFlow.BeginReadRequest(), typeof(WelsaLor.TransFlow.BeginReadRequest), typeof(WelsaLor.TransFlow.BeginReadResponse)),
                new DirectPoiActionSetting("/poi/abortFlow", () => new WelsaLor.TransFlow.AbortFlowRequest(), typeof(WelsaLor.TransFlow.AbortFlowRequest), typeof(WelsaLor.TransFlow.AbortFlowResponse)),
                new DirectPoiActionSetting("/poi/beginPayment", () => new WelsaLor.TransFlow.BeginPaymentRequest(), typeof(WelsaLor.TransFlow.BeginPaymentRequest), typeof(WelsaLor.TransFlow.BeginPaymentResponse)),
                new DirectPoiActionSetting("/poi/completeReferral", () => new WelsaLor.TransFlow.CompleteReferralRequest(), typeof(WelsaLor.TransFlow.CompleteReferralRequest), typeof(WelsaLor.TransFlow.CompleteReferralResponse)),
                new DirectPoiActionSetting("/poi/completeSignature", () => new WelsaLor.TransFlow.CompleteSignatureRequest(), typeof(WelsaLor.TransFlow.CompleteSignatureRequest), typeof(WelsaLor.TransFlow.CompleteSignatureResponse)),
                new DirectPoiActionSetting("/poi/waitEvent", () => new WelsaLor.TransFlow.WaitEventRequest(), typeof(WelsaLor.TransFlow.WaitEventRequest), typeof(WelsaLor.TransFlow.WaitEventResponse)),
                new DirectPoiActionSetting("/poi/endPayment", () => new WelsaLor.TransFlow.EndPaymentRequest(), typeof(WelsaLor.TransFlow.EndPaymentRequest), typeof(WelsaLor.TransFlow.EndPaymentResponse)),

			});
			lstDirectPoiAction.SelectedIndex = 0;

			// The designer builds the XSD tab, but it is taken out of the interface tab control
			// here.
			tcInterface.TabPages.Remove(tabXSD);
		}

		private static void MakeMonospace(Control c)
		{
			c.Font = MakeMonospace(c.Font);
		}

		/// <summary>
		/// Builds a new font from the generic monospace family, keeping the old size and unit.
		/// </summary>
		private static Font MakeMonospace(Font f)
		{
			return new Font(FontFamily.GenericMonospace, f.Size, f.Unit);
		}

		/// <summary>
		/// Wraps the object so the grid expands nested members; null clears the grid.
		/// GetCurrentRequest undoes the wrapping.
		/// </summary>
		private void SetRequestObject(object o)
		{
			pgRequest.SelectedObject = o == null ? null : new AutoExpandableTypeDescriptor(o);
		}

		private void SetResponseObject(object o)
		{
			pgResponse.SelectedObject = o == null ? null : new AutoExpandableTypeDescriptor(o);
		}

		/// <summary>
		/// Returns the default only when the key is absent; a key set to an empty string yields the
		/// empty string.
		/// </summary>
		private static string GetStringSetting(string index, string defValue = "")
		{
			return System.Configuration.ConfigurationManager.AppSettings[index] ?? defValue;
		}

		/// <summary>
		/// The "n" format gives 32 hex digits with no hyphens. The first 16 are kept and
		/// uppercased, so the code is 16 characters from 0-9 and A-F.
		/// </summary>
		private static string GenerateMerchantReferenceCode()
		{
			return Guid.NewGuid().ToString("n").Substring(0, 16).ToUpper();
		}

		private ClientCredentials GetCredentials()
		{
			return ClientCredentials.Parse(txtCredentials.Text);
		}

		/// <summary>
		/// Builds the blank POSRequest shown on the Transaction tab. Ids come from the credentials
		/// box, so a failed parse leaves them null. ClientEnvironment is the assembly name, a space
		/// and its file version. InvoiceNumber is the local time as HHmmss, so 14:05:09 gives
		/// "140509". The type defaults to Sale.
		/// </summary>
		public POSRequest CreateNewPosRequest()
		{
			var cred = ClientCredentials.Parse(txtCredentials.Text);

			var assembly = System.Reflection.Assembly.GetExecutingAssembly();
			var ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
			return new POSRequest
			{
				ClientId = cred.ClientId,
				StoreId = cred.StoreId,
				TerminalId = cred.TerminalId,
				ClientEnvironment = assembly.GetName().Name + " " + ver,
				MerchantReferenceCode = GenerateMerchantReferenceCode(),
				InvoiceNumber = DateTime.Now.ToString("HHmmss"),
				RequestType = POSRequestType.Sale
			};
		}

		/// <summary>
		/// Replaces the grid's request with a fresh one for whichever interface tab is active. If
		/// no POI action is selected, the grid is left unchanged.
		/// </summary>
		private void NewRequest()
		{
			if (tcInterface.SelectedTab == tabTransMode)
			{
				var req = CreateNewPosRequest();
                SetRequestObject(req);
			}
			else if (tcInterface.SelectedTab == tabPoiDirect)
			{
				var setting = lstDirectPoiAction.SelectedItem as DirectPoiActionSetting;
				if (setting != null)
				{
					var req = setting.CreateRequest();

					// Hack: inject authToken as needed
					if (req is FormEntryRequest && txtCredentials.TextLength > 0)
					{
						// A value such as "abc" becomes "cst:abc", while "cst:abc" is left alone.
						var authToken = txtCredentials.Text;
						if (!authToken.StartsWith("cst:"))
							authToken = "cst:" + authToken;
						((FormEntryRequest)req).authToken = authToken;
					}
					
					SetRequestObject(req);
				}
			}
		}

		private void btnClear_Click(object sender, System.EventArgs e)
		{
			NewRequest();
		}

		/// <summary>
		/// The grid holds an AutoExpandableTypeDescriptor wrapper, so the request must be unwrapped
		/// from it. Mono's PropertyGrid hands back the wrapped object itself.
		/// </summary>
		private object GetCurrentRequest()
		{
			var wrapper = pgRequest.SelectedObject as AutoExpandableTypeDescriptor;
			if (wrapper == null)
				return pgRequest.SelectedObject;
			return wrapper.WrappedObject;
		}

		private IPEndPoint ParseEndPoint(string s)
		{
			var uri = new Uri("http://" + s + "/", UriKind.Absolute);

			var address = uri.Host;
			IPAddress ipAddress;
			if (!IPAddress.TryParse(address, out ipAddress))
				ipAddress = Dns.GetHostEntry(address).AddressList[0]; // Not pretty but should be good enough for the test client

			int port = uri.IsDefaultPort ? 0 : uri.Port;

			return new IPEndPoint(ipAddress, port);
		}

		private enum SubmitSource
		{
			Unknown = 0,
			Object = 1,
			Text = 2,
		}

		/// <summary>
		/// Reads the SubmitSource stored in the selected request tab's Tag. A tab without a Tag
		/// unboxes to a null nullable and maps to Unknown.
		/// </summary>
		private SubmitSource GetSubmitSource()
		{
			var tabPage = tcRequest.SelectedTab;
			if (tabPage == null)
				return SubmitSource.Unknown;

			return ((SubmitSource?)tabPage.Tag) ?? SubmitSource.Unknown;
		}

		private bool IsObjectMode()
		{
			return GetSubmitSource() == SubmitSource.Object;
		}

		/// <summary>
		/// Interface name and transport data come from boxes the designer caps at 16 characters.
		/// </summary>
		private MessageMetadata GetMessageMetadata()
		{
			return new MessageMetadata
			{
				InterfaceName = txtInterfaceName.Text,
				TransportData = txtTransportData.Text,
			};
		}

		/// <summary>
		/// Renders bytes as a hex dump with an ASCII character column, using HexDumper to write
		/// into a string.
		/// </summary>
		private static string HexDump(byte[] buffer)
		{
			var hd = new HexDumper(buffer);
			hd.Charset = System.Text.Encoding.ASCII;
			var sw = new StringWriter();
			hd.Dump(sw);
			return sw.ToString();
		}

		/// <summary>
		/// Concatenates both buffers so a length header and its body appear in one continuous dump.
		/// </summary>
		private static string HexDump(byte[] buf1, byte[] buf2)
		{
			var combined = new byte[buf1.Length + buf2.Length];
			buf1.CopyTo(combined, 0);
			buf2.CopyTo(combined, buf1.Length);
			return HexDump(combined);
		}

		/// <summary>
		/// Frames the request, sends it over a new TCP connection to the NVP server and reads back
		/// one framed reply, showing both on the Raw tabs. COBOL framing prefixes "CBL1" plus the
		/// length as eight decimal digits, so 250 bytes gives "CBL100000250". Otherwise the prefix
		/// is the length as a 4-byte big-endian integer, 00 00 00 FA. The reply is expected in the
		/// same framing, and only its body is returned.
		/// </summary>
		private byte[] SendRequestToServer(MessageFormatter formatter, byte[] raw_treq)
		{
			// Padd with length
			var memStream = new MemoryStream();
			byte[] lenBytes;
			if (formatter.IsCobolFormat)
			{
				var header = "CBL1" + raw_treq.Length.ToString("D8");
				lenBytes = System.Text.Encoding.ASCII.GetBytes(header);
			}
			else
			{
				// HostToNetworkOrder makes the length big-endian regardless of the machine's byte
				// order.
				lenBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(raw_treq.Length));
			}
			memStream.Write(lenBytes, 0, lenBytes.Length);
			memStream.Write(raw_treq, 0, raw_treq.Length);
			var data = memStream.ToArray();
			txtRawRequest.Text = HexDump(data);

			//Setup and send to server
			var endpoint = ParseEndPoint(txtNVPServer.Text);
			var client = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			client.Connect(endpoint);
			client.Send(data);

			// Read response
			byte[] rsp_buf;
			// Header size for the reply: 12 bytes for COBOL framing, 4 otherwise.
			if (formatter.IsCobolFormat)
				rsp_buf = new byte[4 + 8];
			else
				rsp_buf = new byte[4];
			// Receive may return fewer bytes than requested, so both header and body are read in
			// loops until full. A zero return means the peer closed early and raises an exception.
			for (int pos = 0; pos < rsp_buf.Length; )
			{
				int nbytes = client.Receive(rsp_buf, pos, rsp_buf.Length - pos, SocketFlags.None);
				if (nbytes == 0)
					throw new Exception("Premature connection close");
				pos += nbytes;
			}
			int treq_len;
			if (formatter.IsCobolFormat)
			{
				// The eight characters after "CBL1" are parsed as a decimal body length.
				var lengthDigits = System.Text.Encoding.ASCII.GetString(rsp_buf, 4, 8);
				treq_len = int.Parse(lengthDigits);
			}
			else
				treq_len = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(rsp_buf, 0));

			var raw_trsp = new byte[treq_len];
			int readSoFar = 0;
			while (readSoFar < raw_trsp.Length)
			{
				int nbytes = client.Receive(raw_trsp, readSoFar, raw_trsp.Length - readSoFar, SocketFlags.None);
				if (nbytes == 0)
					throw new Exception("Premature connection close");
				readSoFar += nbytes;
			}
			txtRawResponse.Text = HexDump(rsp_buf, raw_trsp);
			return raw_trsp;
		}

		/// <summary>
		/// Posts the xml property to the XML server and shows the reply. The grid must hold a
		/// POSRequest, since the cast throws otherwise; that request is paired with the response
		/// for the receipt.
		/// </summary>
		private void DoSubmitXML()
		{
			// Parse text, and submit as raw bytes
			var endpoint = ParseEndPoint(txtXMLServer.Text);
			var currentRequest = GetCurrentRequest();
			var request = (POSRequest)GetCurrentRequest();

			// Show text request
			txtTextRequest.Text = "";
			txtTextRequest.Text = xml;
			txtRawRequest.Text = HexDump(System.Text.Encoding.ASCII.GetBytes(xml));

			//Send request and get response
			string destination = "http://" + endpoint.Address.ToString() + ":" + endpoint.Port.ToString();
			string responseXml = postXMLData(destination, xml);

			//Decode the xml message
			XmlSerializer ser = new XmlSerializer(typeof(POSResponse));
			POSResponse response = (POSResponse)ser.Deserialize(new StringReader(responseXml));

			txtTextResponse.Text = PrettyPrint(responseXml);
			txtRawResponse.Text = HexDump(System.Text.Encoding.ASCII.GetBytes(responseXml));
			pgResponse.SelectedObject = new AutoExpandableTypeDescriptor(response);
			MakeReceipt(request, response);
		}

		/// <summary>
		/// Deserializes the text box first, so malformed XML is reported before any network call.
		/// The trimmed text is then posted unchanged, and the reply is decoded as a POSResponse,
		/// shown and turned into a receipt.
		/// </summary>
		private void DoSubmitXMLText()
		{
			POSRequest request;
			try
			{
				var ser = new XmlSerializer(typeof(POSRequest));
				var posReq = (POSRequest)ser.Deserialize(new StringReader(txtTextRequest.Text.Trim()));
				request = posReq;
				txtRawRequest.Text = HexDump(System.Text.Encoding.ASCII.GetBytes(txtTextRequest.Text));
				pgRequest.SelectedObject = new AutoExpandableTypeDescriptor(posReq);
			}
			catch (Exception exc)
			{
				MessageBox.Show(exc.Message, "Invalid XML", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			var endpoint = ParseEndPoint(txtXMLServer.Text);

			//Send request and get response
			string destination = "http://" + endpoint.Address.ToString() + ":" + endpoint.Port.ToString();
			string responseXml = postXMLData(destination, txtTextRequest.Text.Trim());

			//Decode the xml message
			XmlSerializer responseSerializer = new XmlSerializer(typeof(POSResponse));
			POSResponse response = (POSResponse)responseSerializer.Deserialize(new StringReader(responseXml));

			txtTextResponse.Text = PrettyPrint(responseXml);
			txtRawResponse.Text = HexDump(System.Text.Encoding.ASCII.GetBytes(responseXml));
			pgResponse.SelectedObject = new AutoExpandableTypeDescriptor(response);
			MakeReceipt(request, response);
		}

		/// <summary>
		/// Encodes the grid's POSRequest with the selected object formatter and sends it framed
		/// over TCP. Empty string fields are first set to null directly on the grid's own object.
		/// </summary>
		private void DoSubmitObject()
		{
			var metadata = GetMessageMetadata();

			var request = GetCurrentRequest();
			POSRequest posReq = (POSRequest)request;
			// Strip out empty strings
			foreach (var f in typeof(POSRequest).GetFields(System.Reflection.BindingFlags.NonPublic
				| System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.Instance))
			{
				if (f.FieldType == typeof(string) &&
					"".Equals(f.GetValue(posReq)))
				{
					f.SetValue(posReq, null);
				}
			}

			try
			{
				String storeId = posReq.StoreId;
				// Rejects a store id that starts with '1' and whose characters before the last one
				// end in "00". "1004" is rejected because "100" ends in "00", while "1234" passes.
				// A one-character id gives an empty prefix and passes.
				if (!string.IsNullOrEmpty(storeId) && storeId[0] == '1' && storeId.Substring(0, storeId.Length - 1).EndsWith("00"))
				{
					MessageBox.Show("Invalid Store ID", "Invalid Store ID", MessageBoxButtons.OK, MessageBoxIcon.Warning);

					return;
				}
			}
			catch (Exception)
			{
			}

			var formatter = (MessageFormatter)lstObjectMessageFormat.SelectedItem;

			// Generate outgoing request
			var treqText = new StringWriter();
			var memStream = new MemoryStream();
			formatter.EncodeRequest(memStream, request, treqText, metadata);
			var raw_treq = memStream.ToArray();
			txtTextRequest.Text = treqText.ToString();

			//Send the reqest
			var raw_trsp = SendRequestToServer(formatter, raw_treq);

			// Decode the responsive message
			var trspText = new StringWriter();
			var trsp = formatter.DecodeReply(raw_trsp, trspText);
			txtTextResponse.Text = trspText.ToString();

			pgResponse.SelectedObject = new AutoExpandableTypeDescriptor(trsp);
			MakeReceipt(posReq, (POSResponse)trsp);
		}

		private void DoSubmitText()
		{
			var metadata = GetMessageMetadata();

			var formatter = (MessageFormatter)lstTextMessageFormat.SelectedItem;
			// Encode request
			var treqText = txtTextRequest.Text;

			//Check for Store = 0
			String str_tReq = treqText;
			// The match Value includes the "storeId=" prefix, so for "storeId=1005" the test looks
			// at "storeId=100", which ends in "00" and is rejected. Unlike the object path, no
			// leading '1' is required. With no match, Value is empty, Substring gets length -1 and
			// throws, and the catch reports a missing store id.
			String pattern = "storeId=(\\d*)";
			var storeId = System.Text.RegularExpressions.Regex.Match(str_tReq, pattern);
			try
			{
				if (storeId.Value.Substring(0, storeId.Value.Length - 1).EndsWith("00"))
				{
					MessageBox.Show("Invalid Store ID", "Invalid Store ID", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
			}
			catch (Exception)
			{
				MessageBox.Show("Missing Store ID", "Incomplete Request", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			var memStream = new MemoryStream();
			formatter.EncodeRequest(memStream, metadata, treqText);
			var raw_treq = memStream.ToArray();

			//Send the reqest
			var raw_trsp = SendRequestToServer(formatter, raw_treq);

			// Decode the responsive message
			var trspText = new StringWriter();
			var trsp = formatter.DecodeReply(raw_trsp, trspText);
			txtTextResponse.Text = trspText.ToString();

			// A text reply may decode to no object, in which case the response grid is cleared.
			pgResponse.SelectedObject = trsp == null ? null : new AutoExpandableTypeDescriptor(trsp);
		}

		/// <summary>
		/// lstTextMessageFormat keeps the default editable drop-down style, so SelectedItem can be
		/// null after typing. The typed text then becomes the MIME type with an Unknown class.
		/// </summary>
		private WireFormatSpec GetSelectedWireFormat()
		{
			var item = lstTextMessageFormat.SelectedItem as TestMessageEncoding;
			if (item == null)
				return new WireFormatSpec
				{
					Class = WireFormatClass.Unknown,
					MimeType = lstTextMessageFormat.Text
				};
			return new WireFormatSpec
			{
				Class = item.WireFormatClass,
				MimeType = item.MimeType,
				DisplayName = item.DisplayName
			};
		}

		/// <summary>
		/// Throws MessageException for a client id that starts with '3', or a store id that starts
		/// with '1', whose characters before the last one end in "00". For example, "3001" fails
		/// because "300" ends in "00". Empty or null ids pass.
		/// </summary>
		private void ValidatePosRequest(object o)
		{
			POSRequest posReq = (POSRequest)o;

			String clientId = posReq.ClientId;
			if (!string.IsNullOrEmpty(clientId) && clientId[0] == '3' && clientId.Substring(0, clientId.Length - 1).EndsWith("00"))
			{
				throw new MessageException("Invalid Client ID", MessageBoxIcon.Warning);
			}

			string storeId = posReq.StoreId;
			if (!string.IsNullOrEmpty(storeId) && storeId[0] == '1' && storeId.Substring(0, storeId.Length - 1).EndsWith("00"))
			{
				throw new MessageException("Invalid Store ID", MessageBoxIcon.Warning);
			}
		}

		/// <summary>
		/// On the Transaction tab the wire format chooses the XML or NVP handler, and any other
		/// class throws. On the DynamicPOI tab any format is accepted and its MIME type passes
		/// through to the transport.
		/// </summary>
		private TestMessageHandler GetSelectedTestMessageHandler(WireFormatSpec spec)
		{
			if (tcInterface.SelectedTab == tabTransMode)
			{
				switch (spec.Class)
				{
					case WireFormatClass.Xml:
						return GetPosRequestHandler_Xml();
					case WireFormatClass.Nvp:
						return GetPosRequestHandler_Nvp();
					default:
						throw new MessageException("Transaction requests do not support format: " + spec.ToString());
				}
			}
			else if (tcInterface.SelectedTab == tabPoiDirect)
			{
				// Workstation and lane ids are read here, when the handler is built, and captured
				// by the transport factory.
				return GetDirectPoiHandler(spec, (DirectPoiActionSetting)lstDirectPoiAction.SelectedItem, txtWsId.Text, txtLaneId.Text);
			}
			throw new NotSupportedException("Unsupported interface tab");
		}

		/// <summary>
		/// Sets every empty string field of the object's runtime type to null, public or not, which
		/// includes the backing fields of auto-implemented properties. Nested objects are not
		/// visited, and null input is ignored.
		/// </summary>
		private void StripBlanks(object o)
		{
			if (o == null)
				return;
			// Strip out empty strings
			foreach (var f in o.GetType().GetFields(System.Reflection.BindingFlags.NonPublic
				| System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.Instance))
			{
				if (f.FieldType == typeof(string) &&
					"".Equals(f.GetValue(o)))
				{
					f.SetValue(o, null);
				}
			}
		}

		/// <summary>
		/// The POI handler has no Validate or PopulateMetadata step. Its codec factory is built
		/// from the chosen action's request and response types.
		/// </summary>
		private TestMessageHandler GetDirectPoiHandler(WireFormatSpec spec, DirectPoiActionSetting setting, string wsid, string laneId)
		{
			return new TestMessageHandler
			{
				Type = null,
				ResponseType = null,
				PreFilter = StripBlanks,
				CodecFactory = new DirectPoiCodecFactory(setting.RequestType, setting.ResponseType),
				TransportFactory = () => DirectPoiTransportFactory(spec, setting, wsid, laneId),
			};
		}

		private ITestMessageTransport DirectPoiTransportFactory(WireFormatSpec spec, DirectPoiActionSetting setting, string wsid, string laneId)
		{
			var path = string.Empty;
			if (!string.IsNullOrEmpty(wsid))
				path += "/wsid/" + wsid;
			if (!string.IsNullOrEmpty(laneId))
				path += "/lane/" + laneId;
			var url = txtPoiDirectAddress.Text + path + setting.UrlText;
			var useProxy = chkUseProxy.Checked ? txtDirectPoiProxyServer.Text : null;
			return new DirectPoiTransport(url, spec.MimeType, useProxy);
		}

		private TestMessageHandler GetPosRequestHandler_Xml()
		{
			return new TestMessageHandler
				{
					Type = typeof(POSRequest),
					ResponseType = typeof(POSResponse),
					PreFilter = StripBlanks,
					CodecFactory = new PosRequestCodecFactory(),
					PopulateMetadata = GetPosRequestMetadata_Xml,
					Validate = ValidatePosRequest,
					TransportFactory = PosRequestTransportFactory_Xml,
				};
		}

		/// <summary>
		/// The XML path adds no transport metadata.
		/// </summary>
		private void GetPosRequestMetadata_Xml(TestMessageCodecMeta meta)
		{
		}

		/// <summary>
		/// Resolves the XML server box and rebuilds an http URL from the IP and port, so a box with
		/// no port yields ":0" in the URL.
		/// </summary>
		private ITestMessageTransport PosRequestTransportFactory_Xml()
		{
			var endpoint = ParseEndPoint(txtXMLServer.Text);
			return new FigaroXmlTransport("http://" + endpoint.Address.ToString() + ":" + endpoint.Port.ToString());
		}

		private TestMessageHandler GetPosRequestHandler_Nvp()
		{
			return new TestMessageHandler
				{
					Type = typeof(POSRequest),
					ResponseType = typeof(POSResponse),
					PreFilter = StripBlanks,
					CodecFactory = new PosRequestCodecFactory(),
					PopulateMetadata = GetPosRequestMetadata_Nvp,
					Validate = ValidatePosRequest,
					TransportFactory = PosRequestTransportFactory_Nvp,
				};
		}

		/// <summary>
		/// Stores the interface name and transport data under the "meta" key for the NVP transport
		/// or codec to read.
		/// </summary>
		private void GetPosRequestMetadata_Nvp(TestMessageCodecMeta meta)
		{
			meta.TransportData["meta"] = GetMessageMetadata();
		}

		private ITestMessageTransport PosRequestTransportFactory_Nvp()
		{
			return new FigaroNvpTransport(ParseEndPoint(txtNVPServer.Text), false);
		}

		/// <summary>
		/// Clearing after the call means a callback runs at most once per registration, even though
		/// both the failure path in btnSubmit_Click and ProcessSubmitResult call this.
		/// </summary>
		private void OnSubmitComplete(object result)
		{
			if (_submitCompleteCallback != null)
			{
				_submitCompleteCallback(result);
				_submitCompleteCallback = null;
			}
		}

		/// <summary>
		/// Lets other code drive a DynamicPOI call. It selects the action whose path equals action
		/// exactly, loads the given request into the grid and clicks Submit. When no action
		/// matches, the callback is called with null at once. The callback is stored before the
		/// click, so either the failed-submit path or the eventual response completes it.
		/// </summary>
		public void SubmitDirectPoiRequest(string action, object request, Action<object> completeCallback)
		{
			bool found = false;
			foreach (DirectPoiActionSetting item in lstDirectPoiAction.Items)
			{
				if (item.UrlText == action)
				{
					lstDirectPoiAction.SelectedItem = item;
					found = true;
					break;
				}
			}
			if (!found)
			{
				MessageBox.Show(this, "No mapping for action '" + action + "'", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				completeCallback(null);
				return;
			}
			_submitCompleteCallback = completeCallback;
			tcInterface.SelectedTab = tabPoiDirect;
			lstDirectPoiAction.Text = action;
			SetRequestObject(request);
			btnSubmit.PerformClick();
		}

		public void CancelDirectPoiRequest()
		{
			btnCancelSubmit.PerformClick();
		}

		/// <summary>
		/// Runs on the UI thread. It chooses the handler, builds codec metadata with the selected
		/// MIME type, serializes the request from the Object or Text tab while updating the other
		/// views, validates, gets a transport and queues the send. A failure before queueing is
		/// shown in a message box and completes any pending callback with null. After queueing,
		/// completion is left to ProcessSubmitResult.
		/// </summary>
		private void btnSubmit_Click(object sender, System.EventArgs e)
		{
			bool success = false;
			try
			{
				var spec = GetSelectedWireFormat();
				var testMessageHandler = GetSelectedTestMessageHandler(spec);

				var codecFactory = testMessageHandler.CodecFactory;
				var codecMeta = new TestMessageCodecMeta();
				codecMeta.Encoding = spec.MimeType;
				codecMeta.TransportData = new Hashtable();
				if (testMessageHandler.PopulateMetadata != null)
					testMessageHandler.PopulateMetadata(codecMeta);

				var requestCodec = codecFactory.GetRequestCodec(codecMeta);
				if (requestCodec == null)
					throw new MessageException("No request codec found");

				var requestSource = GetSubmitSource();
				SerializedTestMessage serializedRequest;
				switch (requestSource)
				{
					case SubmitSource.Object:
						var request = GetCurrentRequest();
						if (testMessageHandler.PreFilter != null)
							testMessageHandler.PreFilter(request);
						// From the Object tab the request is prefiltered in place, then the Text
						// and Raw views show its serialized forms.
						serializedRequest = requestCodec.SerializeMessage(request, codecMeta);
						txtTextRequest.Text = serializedRequest.TextMessage;
						txtRawRequest.Text = serializedRequest.RawMessageText;
						break;
					case SubmitSource.Text:
						// From the Text tab the trimmed text is parsed, and the resulting object
						// replaces the one in the request grid.
						serializedRequest = requestCodec.SerializeMessage(txtTextRequest.Text.Trim(), codecMeta);
						SetRequestObject(serializedRequest.ObjectMessage);
						txtRawRequest.Text = serializedRequest.RawMessageText;
						break;
					default:
						throw new MessageException("Cannot determine how to construct message, please activate either the 'Object' or 'Text' tab");
				}

				// Validation sees the codec's object form, so requests from both tabs are checked
				// the same way.
				if (testMessageHandler.Validate != null)
					testMessageHandler.Validate(serializedRequest.ObjectMessage);

				var transport = testMessageHandler.TransportFactory();
				if (transport == null)
					throw new MessageException("No transport factory found");

				// Controls are disabled before the work is queued and are re-enabled only by
				// ProcessSubmitResult.
				DisableControlsDuringSubmit(true);
				_cts = new CancellationTokenSource();

				SubmitRequestParams srp = new SubmitRequestParams();
				srp.Transport = transport;
				// The worker sends the codec's raw data, not the grid object.
				srp.RequestObject = serializedRequest.RawMessageData;
				srp.CancellationToken = _cts.Token;
				srp.ResponseCodecFactory = codecFactory;
				ThreadPool.QueueUserWorkItem(DoSubmitRequest, srp);

				success = true;
			}
			catch (InvalidOperationException ioe)
			{
				new MessageException(ioe.Message, MessageBoxIcon.Error).DisplayMessageBox(this, "Error");
			}
			catch (Exception exc)
			{
				MessageException.DisplayMessageBox(exc, this, "Error", MessageBoxIcon.Error);
			}
			finally
			{
				if (!success)
					OnSubmitComplete(null);
			}
		}

		/// <summary>
		/// Every control that could start or alter another submit is disabled while one is in
		/// flight. Cancel is the only control enabled just during that time.
		/// </summary>
		private void DisableControlsDuringSubmit(bool submitting)
		{
			btnSubmit.Enabled = !submitting;
			btnClear.Enabled = !submitting;
			pgRequest.Enabled = pgResponse.Enabled = !submitting;
			tcInterface.Enabled = !submitting;
			this.UseWaitCursor = submitting;
			btnCancelSubmit.Enabled = submitting;
		}

		/// <summary>
		/// Runs on a thread-pool thread. It sends the request, then picks a response codec from the
		/// reply's own encoding and transport data. Success passes the decoded message and failure
		/// passes the exception to ProcessSubmitResult, so no exception escapes the worker.
		/// </summary>
		private void DoSubmitRequest(object _srp)
		{
			var srp = (SubmitRequestParams)_srp;
			try
			{
				var response = srp.Transport.SubmitRequest(srp.RequestObject, srp.CancellationToken);
				var codecMeta = new TestMessageCodecMeta
				{
					Encoding = response.Encoding,
					TransportData = response.TransportData,
				};
				var responseCodec = srp.ResponseCodecFactory.GetResponseCodec(codecMeta);
				if (responseCodec == null)
					throw new MessageException("No response codec found for " + codecMeta.Encoding);

				var serializedResponse = responseCodec.DeserializeResponse(response.RawMessage, codecMeta);
				ProcessSubmitResult(serializedResponse);
			}
			catch (Exception exc)
			{
				ProcessSubmitResult(exc);
			}
		}

		/// <summary>
		/// Called from the worker, it re-posts itself to the UI thread with BeginInvoke before
		/// touching any control. An exception result clears two text views, shows the exception in
		/// the response grid and completes the callback with null. A response updates the views and
		/// completes the callback with the object. It then renders a signature for a
		/// FormEntryResponse or a receipt for a POSResponse.
		/// </summary>
		private void ProcessSubmitResult(object result)
		{
			if (InvokeRequired)
			{
				BeginInvoke((WaitCallback)ProcessSubmitResult, result);
				return;
			}

			DisableControlsDuringSubmit(false);
			if (result is Exception)
			{
				txtRawRequest.Text = txtTextResponse.Text = "";
				SetResponseObject(result);
				OnSubmitComplete(null);
				MessageException.DisplayMessageBox((Exception)result, this, "Communication error");
				return;
			}

			var response = (SerializedTestMessage)result;
			try
			{
				var responseObject = response.ObjectMessage;
				SetResponseObject(responseObject);
				// The callback fires before the raw and text views and the receipt are updated.
				OnSubmitComplete(responseObject);
				txtRawResponse.Text = response.RawMessageText;
				txtTextResponse.Text = response.TextMessage;
				var fersp = responseObject as FormEntryResponse;
				if (fersp != null)
				{
					ProcessResponseMessage(fersp);
					return;
				}
				var posrsp = responseObject as POSResponse;
				if (posrsp != null)
				{
					ProcessResponseMessage(posrsp);
					return;
				}
			}
			catch (Exception exc)
			{
				MessageException.DisplayMessageBox(exc, this, "Error decoding response", MessageBoxIcon.Warning);
			}
		}

		private struct ResponseInfo
		{
			public object RawResponse;
			public string ResponseEncoding;
			public Hashtable AdditionalData;
		}

		private void ProcessResponseMessage(FormEntryResponse fersp)
		{
			MakeSignature(new SignatureInfo { SignatureFormat = fersp.sigFormat, Signature = fersp.signature });
		}

		/// <summary>
		/// Common shape for signature data, so both FormEntryResponse and POSResponse feed the same
		/// MakeSignature path.
		/// </summary>
		private class SignatureInfo
		{
			public SignatureFormatType SignatureFormat;
			public string Signature;
		}

		/// <summary>
		/// The receipt pairs the response with whatever POSRequest the grid holds at this moment.
		/// If the grid holds another type, no receipt is made.
		/// </summary>
		private void ProcessResponseMessage(POSResponse posrsp)
		{
			var posreq = GetCurrentRequest() as POSRequest;
			if (posreq != null)
				MakeReceipt(posreq, posrsp);
		}

		/// <summary>
		/// Shared Ctrl+A handler for several text boxes. It does nothing if another handler already
		/// marked the key handled.
		/// </summary>
		private void txtRawRequest_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (!e.Handled && e.KeyData == (Keys.A | Keys.Control))
			{
				var box = (TextBoxBase)sender;
				box.SelectAll();
				e.Handled = true;
			}
		}

		/// <summary>
		/// Keeps Submit enabled only on a request tab that carries a SubmitSource tag.
		/// </summary>
		private void tcRequest_SelectedIndexChanged(object sender, EventArgs e)
		{
			btnSubmit.Enabled = GetSubmitSource() != SubmitSource.Unknown;
		}

		private void lstObjectMessageFormat_SelectedIndexChanged(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// POSTs the XML as ASCII bytes with an exact Content-Length and infinite timeouts (-1),
		/// then reads the body as UTF-8. Only 200 OK returns text; another success status returns
		/// null, and error statuses surface as a WebException from GetResponse.
		/// </summary>
		public string postXMLData(string destinationUrl, string requestXml)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(destinationUrl);
			request.ReadWriteTimeout = -1;
			request.Timeout = -1;
			byte[] bytes = System.Text.Encoding.ASCII.GetBytes(requestXml);
			request.ContentType = "text/xml; encoding='utf-8'";
			request.ContentLength = bytes.Length;
			request.Method = "POST";
			Stream requestStream = request.GetRequestStream();
			requestStream.Write(bytes, 0, bytes.Length);
			requestStream.Close();
			HttpWebResponse response;
			response = (HttpWebResponse)request.GetResponse();
			if (response.StatusCode == HttpStatusCode.OK)
			{
				Stream responseStream = response.GetResponseStream();
				string responseStr = new StreamReader(responseStream, System.Text.Encoding.UTF8).ReadToEnd();
				return responseStr;
			}
			return null;
		}

		private static string PrettyPrint(string xml)
		{
			return TestMessageCodec.PrettyPrintXml(xml);
		}

		/// <summary>
		/// Renders the signature tab first, so it updates even when the response has no receipt
		/// text. Receipt lines are split on the request's ReceiptEol ("\n" by default) and rejoined
		/// with CRLF. Print width is ReceiptWidth plus ReceiptMargin, 40 and 0 by default. Any
		/// exception, including one from saving the file, is shown in the receipt box instead.
		/// </summary>
		private void MakeReceipt(POSRequest req, POSResponse resp)
		{
			//Set signature tab
			MakeSignature(resp);

			if (resp.ReceiptText == null)
			{
				txtReceipt.Text = "No receipt data returned for this transaction";
				return;
			}
			try
			{
				string eol = req.ReceiptEol ?? "\n";

				//Create receipt
				var _rf = new WelsaLor.ReceiptData.ReceiptFormatter();
				_rf.EOL = "\r\n";
				int width = req.ReceiptWidth ?? 40;
				int margin = req.ReceiptMargin ?? 0;
				_rf.SetPrintWidth(width + margin, margin, 0);
				// With receiptFormat "uk" in any case, a customer copy and then a merchant copy
				// are written, each with header, sub-header, body and footer. Any other value, or
				// a missing key, writes one copy with header and body only.
				if (((System.Configuration.ConfigurationManager.AppSettings["receiptFormat"] ?? "us").ToLower() == "uk"))
				{
					//Write the customer copy
					WriteReceiptHeader(_rf);
					WriteReceiptSubHeaderUk(_rf, true);

					var receiptBody = resp.ReceiptText.Replace(eol, "\r\n");
					_rf.WriteRaw(receiptBody);

					WriteReceiptFooterUk(_rf, req, resp, true);

					//Write the merchant copy
					WriteReceiptHeader(_rf);
					WriteReceiptSubHeaderUk(_rf, false);

					receiptBody = resp.ReceiptText.Replace(eol, "\r\n");
					_rf.WriteRaw(receiptBody);

					WriteReceiptFooterUk(_rf, req, resp, false);
				}
				else
				{
					//Write the customer copy
					WriteReceiptHeader(_rf);

					var receiptBody = resp.ReceiptText.Replace(eol, "\r\n");
					_rf.WriteRaw(receiptBody);
				}
				txtReceipt.Text = _rf.ToString();

				//Check if we should write the receipt
				bool shouldWriteReceiptToDesktop = false;
				// A missing or unparsable setting leaves the flag false.
				bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["printReceiptsToDesktop"], out shouldWriteReceiptToDesktop);
				if (shouldWriteReceiptToDesktop == true)
				{
					//Make the file name
					string fileName = req.MerchantReferenceCode + (resp.RequestId != null ? " " + resp.RequestId.ToString() : string.Empty) + ".txt";

					//Make the file directory
					string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Receipt Folder");
					// Files go to a "Receipt Folder" on the desktop, named from the merchant
					// reference code plus the request id when present, such as "ABCDEF0123456789
					// 42.txt". CreateDirectory does nothing if the folder exists, and an existing
					// file is overwritten.
					Directory.CreateDirectory(filePath);

					//Write the receipt
					File.WriteAllText(Path.Combine(filePath, fileName), txtReceipt.Text);
				}
			}
			catch (Exception e)
			{
				txtReceipt.Text = "Error generating receipt data: " + e.ToString();
			}
		}

		/// <summary>
		/// Writes two blank lines, then each non-empty merchant and address line, then a date line
		/// showing the current time formatted with dateFormat.
		/// </summary>
		private void WriteReceiptHeader(WelsaLor.ReceiptData.ReceiptFormatter rf)
		{
			rf.WriteBlankLine();
			rf.WriteBlankLine();

			if (!string.IsNullOrEmpty(this.MerchantName))
			{
				rf.WriteLine(null, this.MerchantName, null);
			}
			if (!string.IsNullOrEmpty(this.Address1))
			{
				rf.WriteLine(null, this.Address1, null);
			}
			if (!string.IsNullOrEmpty(this.Address2))
			{
				rf.WriteLine(null, this.Address2, null);
			}
			if (!string.IsNullOrEmpty(this.Address3))
			{
				rf.WriteLine(null, this.Address3, null);
			}
			rf.WriteBlankLine();
			rf.WriteLine(null, dateText + ": " + DateTime.Now.ToLocalTime().ToString(dateFormat), null);
			rf.WriteBlankLine();
		}

		/// <summary>
		/// The customer copy masks all but the last 5 characters of mid and the last 4 of tid, so
		/// "123456789" becomes "****56789". This needs a mid of at least 5 and a tid of at least 4
		/// characters; shorter values throw into MakeReceipt's catch. The merchant copy prints both
		/// in full.
		/// </summary>
		private void WriteReceiptSubHeaderUk(WelsaLor.ReceiptData.ReceiptFormatter rf, bool isCustomerCopy)
		{
			//Get mid and tid
			string mid = System.Configuration.ConfigurationManager.AppSettings["mid"];
			string tid = System.Configuration.ConfigurationManager.AppSettings["tid"];

			//Write mid and tid
			if (isCustomerCopy == true)
			{
				if (!string.IsNullOrEmpty(mid))
					rf.Write2Col(cardAcceptorNumberText, new string('*', mid.Length - 5) + mid.Substring(mid.Length - 5, 5));
				if (!string.IsNullOrEmpty(tid))
					rf.Write2Col(terminalIDText, new string('*', tid.Length - 4) + tid.Substring(tid.Length - 4, 4));
			}
			else
			{
				if (!string.IsNullOrEmpty(mid))
					rf.Write2Col(cardAcceptorNumberText, mid);
				if (!string.IsNullOrEmpty(tid))
					rf.Write2Col(terminalIDText, tid);
			}

			//Write message number
			DateTime utc = DateTime.UtcNow;
			// The message number is the current UTC time as HHmm, so 14:07 UTC gives "1407".
			rf.Write2Col(messageNumberText, utc.ToString("HHmm"));

			//Blank line
			rf.WriteBlankLine();
		}

		/// <summary>
		/// A Decision of "a" or "A" counts as approved. Only Refund counts as a
		/// return, which selects the credit wording on the merchant copy.
		/// </summary>
		private void WriteReceiptFooterUk(WelsaLor.ReceiptData.ReceiptFormatter rf, POSRequest req, POSResponse resp, bool isCustomerCopy)
		{
			//Check if transaction is approved
			bool isTransApproved = resp.Decision.ToUpper() == "A";

			//Check if transaction is a return
			bool isTransReturn = req.RequestType == POSRequestType.Refund;

			// Each copy ends with a starred banner. The extra line after it appears only for an
			// approved transaction, and on the merchant copy its wording depends on whether the
			// request was a refund.
			if (isCustomerCopy == true)
			{
				//Customer footer
				rf.WriteBanner('*', customerCopyText);
				if (isTransApproved == true)
				{
					rf.WriteBlankLine();
					rf.WriteLine(null, customerCopyFooterExtraLineText, null);
				}
			}
			else
			{
				//Merchant footer
				rf.WriteBanner('*', merchantCopyText);
				if (isTransApproved == true)
				{
					rf.WriteBlankLine();
					if (isTransReturn == true)
						rf.WriteLine(null, merchantCopyFooterExtraLineWasReturnText, null);
					else
						rf.WriteLine(null, merchantCopyFooterExtraLineNotYetReturnText, null);
				}
			}
			rf.WriteBlankLine();
		}

		/// <summary>
		/// True when the data is longer than 5 bytes and starts with "SCD1:".
		/// </summary>
		private static bool IsScdPoints(byte[] data)
		{
			return data.Length > 5 &&
				data[0] == 'S' &&
				data[1] == 'C' &&
				data[2] == 'D' &&
				data[3] == '1' &&
				data[4] == ':';
		}

		/// <summary>
		/// Parses one "x,y" pair as 16-bit integers. "-1,-1" marks a pen lift, and "120,45" gives
		/// the point (120, 45).
		/// </summary>
		private static MsrLib.SigCapPoint ParseScdPoint(string s)
		{
			var comma = s.IndexOf(',');
			var x = short.Parse(s.Substring(0, comma));
			var y = short.Parse(s.Substring(comma + 1));
			if (x == -1 && y == -1)
				return MsrLib.SigCapPoint.PenUp;
			else
				return new MsrLib.SigCapPoint(x, y);
		}

		/// <summary>
		/// Splits on ':' and uses section 0 as the format name and section 4 as the ';'-separated
		/// point list; sections 1 to 3 are not read. For "SCD1:a:b:c:10,20;11,21;-1,-1" this gives
		/// two points and then a pen lift, named "SCD1".
		/// </summary>
		private FccSignatureDataPoints ParseScdPoints(string scd_string)
		{
			var sections = scd_string.Split(':');
			var sigCapData = new MsrLib.SigCap.SimpleSigCapData(
				Array.ConvertAll(sections[4].Split(';'), ParseScdPoint));
			return new FccSignatureDataPoints(sections[0], sigCapData);

		}

		/// <summary>
		/// Parses only SCD1-prefixed bytes; anything else gives null.
		/// </summary>
		private FccSignatureData ParseSigCapData(byte[] scdBytes)
		{
			if (IsScdPoints(scdBytes))
			{
				return ParseScdPoints(System.Text.Encoding.ASCII.GetString(scdBytes));
			}
			return null;
		}

		/// <summary>
		/// Dispatches on the declared signature format: png is base64 image bytes, oldpoints and
		/// scd1 are point text, and sde308200 is base64 binary decoded by SigCapDataEncoding308200.
		/// Formats with no case, such as unspecified, throw, and MakeSignature shows the error in
		/// its label.
		/// </summary>
		private FccSignatureData ParseSignatureData(SignatureInfo resp)
		{
			var sigFmt = resp.SignatureFormat;
			string fmtData = resp.Signature;
			switch (sigFmt)
			{
				case SignatureFormatType.png:
					{
						var bmp = Image.FromStream(new MemoryStream(Convert.FromBase64String(fmtData)));
						return new FccSignatureDataImage(sigFmt.ToString(), bmp);
					}
				case SignatureFormatType.oldpoints:
				case SignatureFormatType.scd1:
					{
						// oldpoints is decoded to ASCII first and then parsed exactly like
						// scd1.
						if (sigFmt == SignatureFormatType.oldpoints)
						{
							var bytes = Convert.FromBase64String(fmtData);
							fmtData = System.Text.Encoding.ASCII.GetString(bytes);
						}
						var sigData = ParseScdPoints(fmtData);
						sigData.FormatName = sigFmt.ToString();
						return sigData;
					}
				case SignatureFormatType.sde308200:
					{
						var bytes = Convert.FromBase64String(fmtData);
						var scd = new MsrLib.SigCap.SigCapDataEncoding308200().Decode(bytes);
						return new FccSignatureDataPoints(sigFmt.ToString(), scd);
					}
				case SignatureFormatType.none:
					return null;
				// sigbin2 returns a no-op object rather than null, so MakeSignature can still
				// describe and render it.
				case SignatureFormatType.sigbin2:
					return new NoOpSignatureData();
				default:
					throw new Exception("Unknown signature format ID: '" + sigFmt.ToString() + "'");
			}
		}

		/// <summary>
		/// Tries the decoded bytes as SCD1 points first and labels them "oldpoints"; otherwise it
		/// loads them as an image labelled "oldpng".
		/// </summary>
		private FccSignatureData TryParseOldSignatureData(POSResponse resp)
		{
			byte[] dataBytes = Convert.FromBase64String(resp.Signature);

			//Check if we can parse it as sigcap data first
			var ssd = ParseSigCapData(dataBytes);
			if (ssd != null)
			{
				ssd.FormatName = "oldpoints";
				return ssd;
			}

			//Check if we can parse it as image data
			var img = Image.FromStream(new MemoryStream(dataBytes));
			if (img != null)
				return new FccSignatureDataImage("oldpng", img);

			return null;
		}

		/// <summary>
		/// Writes one line such as "Format: scd1 Size: 1,234", adding the format description in
		/// parentheses when there is one. Size counts the characters of the signature string as
		/// received.
		/// </summary>
		private void DescribeSignatureData(System.IO.TextWriter tw, string rawSigData, FccSignatureData sigData)
		{
			tw.Write("Format: {0}", sigData.FormatName);
			var fmtd = sigData.FormatDescription;
			if (fmtd != null)
				tw.Write(" ({0})", fmtd);
			tw.WriteLine(" Size: {0:N0}", rawSigData.Length);
		}

		/// <summary>
		/// For comparison, re-serializes the same points in every other format except none,
		/// unspecified and sigbin2, and prints each resulting size.
		/// </summary>
		private void DescribeOtherSignatureFormats(System.IO.TextWriter tw, SignatureFormatType originalFormat, MsrLib.ISigCapData sigCapData)
		{
			foreach (SignatureFormatType otherFormat in Enum.GetValues(typeof(SignatureFormatType)))
			{
				if (otherFormat == SignatureFormatType.none ||
					otherFormat == SignatureFormatType.unspecified ||
					otherFormat == originalFormat ||
					otherFormat == SignatureFormatType.sigbin2)
				{
					continue;
				}
				var otherRawSigData = SignatureUtil.SerializeSignature(sigCapData, otherFormat);
				tw.WriteLine("If sent as {0}, size is {1:N0}", otherFormat, otherRawSigData.Length);
			}
		}

		/// <summary>
		/// Adapts a POSResponse to the shared SignatureInfo path.
		/// </summary>
		private void MakeSignature(POSResponse resp)
		{
			MakeSignature(new SignatureInfo { SignatureFormat = resp.SignatureFormat, Signature = resp.Signature });
		}

		/// <summary>
		/// An empty signature hides the picture. Otherwise the label describes the data, adds size
		/// comparisons for point data, and the rendered image is shown. Any parse or render error
		/// is written to the label and hides the picture.
		/// </summary>
		private void MakeSignature(SignatureInfo resp)
		{
			try
			{
				if (string.IsNullOrEmpty(resp.Signature))
				{
					lblSigDataFormat.Text = "No signature data";
					ClearSignature();
					return;
				}

				var sigData = ParseSignatureData(resp);
				var sw = new System.IO.StringWriter();
				DescribeSignatureData(sw, resp.Signature, sigData);

				if (sigData is FccSignatureDataPoints &&
					((FccSignatureDataPoints)sigData).SigCapData != null)
				{
					DescribeOtherSignatureFormats(sw, resp.SignatureFormat, ((FccSignatureDataPoints)sigData).SigCapData);
				}
				lblSigDataFormat.Text = sw.ToString();

				var renderedSigData = sigData.Render();
				sigBox.Visible = true;
				sigBox.Image = renderedSigData;
			}
			catch (Exception e)
			{
				lblSigDataFormat.Text = "Error parsing signature data: " + e.ToString();
				ClearSignature();
			}
		}

		private void ClearSignature()
		{
			sigBox.Visible = false;
		}

		/// <summary>
		/// Scales the image to at most newSize wide; an image narrower than newSize keeps its
		/// width. For example, 800x200 with newSize 400 gives 400x100.
		/// </summary>
		private static Image ResizeImage(int newSize, Image originalImage)
		{
			//Adjust so that we stay proportional 
			if (originalImage.Width <= newSize)
				newSize = originalImage.Width;
			int imageHeightNew = (originalImage.Height * newSize) / originalImage.Width;
			if (imageHeightNew > newSize)
			{
				newSize = (originalImage.Width * newSize) / originalImage.Height;
				imageHeightNew = newSize;
			}
			return originalImage.GetThumbnailImage(newSize, imageHeightNew, null, IntPtr.Zero);
		}

		private void sigBox_Click(object sender, EventArgs e)
		{
			var picbox = sigBox;
		}

		/// <summary>
		/// Cancelling only signals the token given to the transport. The other controls come back
		/// when ProcessSubmitResult runs.
		/// </summary>
		private void btnCancelSubmit_Click(object sender, EventArgs e)
		{
			// Cancel submit
			if (_cts != null)
				_cts.Cancel();
			// Disable self
			btnCancelSubmit.Enabled = false;
		}

		/// <summary>
		/// Opens the list on any click, not only on the arrow.
		/// </summary>
		private void lstTextMessageFormat_MouseClick(object sender, MouseEventArgs e)
		{
			((ComboBox)sender).DroppedDown = true;
		}

		private void lstDirectPoiAction_MouseClick(object sender, MouseEventArgs e)
		{
			((ComboBox)sender).DroppedDown = true;
		}

		/// <summary>
		/// Each click opens a new StateMachineUI window.
		/// </summary>
		private void btnMock_Click(object sender, EventArgs e)
		{
			var client = new global::FenbeVan.TransactionFlow.StateMachineUI();
			client.Show();
		}

		/// <summary>
		/// One DynamicPOI action: the URL path, a factory for a blank request, and the request and
		/// response types for the codec. ToString shows the path in the combo.
		/// </summary>
		private class DirectPoiActionSetting
		{
			public readonly string UrlText;
			public readonly Func<object> CreateRequest;
			public readonly Type RequestType;
			public readonly Type ResponseType;

			public DirectPoiActionSetting(string urlText, Func<object> createRequest, Type requestType, Type responseType)
			{
				UrlText = urlText;
				CreateRequest = createRequest;
				RequestType = requestType;
				ResponseType = responseType;
			}

			public override string ToString()
			{
				return UrlText;
			}
		}

		/// <summary>
		/// The proxy box is editable only while Proxy is checked. DirectPoiTransportFactory reads
		/// the checkbox itself when choosing whether to pass the proxy.
		/// </summary>
		private void chkUseProxy_CheckedChanged(object sender, EventArgs e)
		{
			txtDirectPoiProxyServer.Enabled = chkUseProxy.Checked;
		}

		/// <summary>
		/// Keeps at most one flow window open: a second click activates the one already open.
		/// </summary>
		private void btnTransFlow_Click(object sender, EventArgs e)
		{
			if (_tff != null)
			{
				_tff.Activate();
				return;
			}

			_tff = new TransactionFlowForm();
			_tff.FormClosed += Tff_FormClosed;
			_tff.Show(this.FindForm());
		}

		/// <summary>
		/// Disposing and clearing the field lets the next click create a fresh window.
		/// </summary>
		private void Tff_FormClosed(object sender, FormClosedEventArgs e)
		{
			_tff.Dispose();
			_tff = null;
		}

		/// <summary>
		/// Switches both panes to their Text tabs and exports the POSRequest XML type mapping into
		/// a new schema set; any failure is shown in a message box.
		/// </summary>
		private void btnShowXsd_Click(object sender, EventArgs e)
		{
			try
			{
				tcRequest.SelectedTab = tabRequestText;
				tcResponse.SelectedTab = tabResponseText;

				var exporter = new XmlSchemaExporter(new XmlSchemas());
				var importer = new XmlReflectionImporter();
				var map = importer.ImportTypeMapping(typeof(POSRequest));
				exporter.ExportTypeMapping(map);
			}
			catch (Exception exc)
			{
				MessageException.DisplayMessageBox(exc, this, "Error");
			}
		}
	}
}
