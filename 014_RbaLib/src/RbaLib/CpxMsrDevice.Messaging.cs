/*
 * Builds and drives the driver for one payment terminal reached through a Telium stream. It holds
 * the default scripted configuration, per-transaction state, and the messaging layer that
 * exchanges text and byte commands with the device. Outgoing commands go through `dev`. Each reply
 * is first offered to an optional filter; if the filter leaves it unhandled, a handler is chosen
 * by the reply's three-character prefix and run on the thread pool. A mutex makes callers take
 * turns on the device. Two opposed events switch the idle thread on and off, and a separate engine
 * runs command scripts on its own thread.
 */
using System;
using System.Threading;
using System.IO;
using static RbaLib.RbaUtil;
using MsrLib;
using MsrLib.Logging;

namespace RbaLib
{
	internal partial class CpxMsrDevice : MsrLib.MsrDeviceDriverBase, MsrLib.IMsrDeviceDriver, IArgvBuilderVariableProvider
	{
		private IMsrLogger log { get { return LogTarget; } }
		
		/// <summary>
		/// Builds a complete configuration from scratch. Every `B2ConfigObject` sub-object is
		/// created empty, so the `Terminal` settings that `ClearTransState` and the Is*Allowed
		/// checks read are never null. Default scripts are set for init, idle, each read phase and
		/// completion. Each script is an array of `CpxScriptCommand`; `\x1C` is the ASCII file
		/// separator that splits display fields. Text in braces is left as written here and is not
		/// expanded by this method.
		/// </summary>
		private static DeviceConfiguration GetBlankConfiguration()
		{
			var dc = new DeviceConfiguration();
			dc.B2ConfigObject = new ZalroNo.ConfigObject();
			dc.B2ConfigObject.EMV = new ZalroNo.ConfigObject.EMVProperties();
			dc.B2ConfigObject.Host = new ZalroNo.ConfigObject.HostProperties();
			dc.B2ConfigObject.Terminal = new ZalroNo.ConfigObject.TerminalProperties();
			dc.B2ConfigObject.Contactless = new ZalroNo.ConfigObject.ContactlessProperties();

			dc.Init = new InitConfiguration();
			dc.Init.InitScript = new CpxScriptCommand[] {
				new CpxScriptCommand(0, "DISP.C\x1C\x1CInitializing\x1C\x1C"),
				new CpxScriptCommand(0, "EMV.INIT"),
				new CpxScriptCommand(0, "6S.AE")
			};

			// One `NOP` instance ends several scripts below, so those arrays share the same object
			// rather than holding copies.
			var NOP = new CpxScriptCommand("NOP", -1);

			dc.Idle = new IdleConfiguration();
			dc.Idle.IdleScript = new CpxScriptCommand[] {
				new CpxScriptCommand(-1, "DISP.C\x1C\x1CHave a\x1Cnice day\x1C")
			};

			dc.Read = new ReadConfiguration();
			// In try/retry/fail mode with a limit of 3, the retry script can run up to three times
			// before the fail script is used.
			dc.Read.Mode = ReadOperationMode.TryRetryFail;
			dc.Read.RetryLimit = 3;
			dc.Read.TryScript = new CpxScriptCommand[] {
				new CpxScriptCommand(0, "SC.07"),
				new CpxScriptCommand(0, "READ.IS"),
				NOP
			};
			dc.Read.RequireInsertScript = new CpxScriptCommand[] {
				new CpxScriptCommand(0, "5B.20"),
				new CpxScriptCommand(0, "SC.07"),
				new CpxScriptCommand(0, "READ.I"),
				NOP
			};
			dc.Read.RetryScript = new CpxScriptCommand[] {
				new CpxScriptCommand(750, "5B.51"),
				new CpxScriptCommand(0, "READ.S"),
				NOP
			};
			dc.Read.FailScript = new CpxScriptCommand[] {
				new CpxScriptCommand(0, "SC.12"),
				// I don't know why, but the CPX sometimes doesn't play this particular video
				// the first time. Repeating it two more times works more reliably.
				new CpxScriptCommand(500, "5B.20"),
				new CpxScriptCommand(375, "5B.20"),
				new CpxScriptCommand(0, "6K.6CARD NO  & OK                   0CEXPIRY MMYY & OK                0E"),
				NOP
			};
			dc.Read.SuccessScript = new CpxScriptCommand[] {
				new CpxScriptCommand(-1, "DISP.C\x1C\x1C{PP.PLEASE_WAIT}\x1C\x1C"),
			};
			dc.Read.ClessFallbackScript = new CpxScriptCommand[] {
				new CpxScriptCommand(0, "EMV.CLOSE_SESSION"),
				new CpxScriptCommand(0, "59.0"),
				new CpxScriptCommand(0, "READ.IS"),
				NOP
			};
			// The fallback script is the same array object as the try script, not a copy, so
			// changing an element of either one changes both.
			dc.Read.FallbackScript = dc.Read.TryScript;
			dc.Read.EmvStartScript = new CpxScriptCommand[] {
				new CpxScriptCommand(0, "EMV.CLOSE_SESSION"),
				new CpxScriptCommand(0, "59.0"), // disable contactless
				new CpxScriptCommand(0, "EMV.OPEN_SESSION"),
				new CpxScriptCommand(-1, "EMV.START"),
				NOP
			};

			dc.Completion = new CompletionConfiguration();
			dc.Completion.ApprovalScript = new CpxScriptCommand[] {
				new CpxScriptCommand(3000, "DISP.C\x1C\x1C{PP.APPROVED}\x1C\x1C{appamount:C}"),
				new CpxScriptCommand(0, "ENDTRANS.")
			};
			dc.Completion.PartialScript = new CpxScriptCommand[] {
				new CpxScriptCommand(3000, "DISP.C\x1C{PP.APPROVED}\x1C{appamount:C}\x1CAMOUNT DUE\x1C{remamount:C}"),
				new CpxScriptCommand(0, "ENDTRANS.")
			};
			dc.Completion.DeclineScript = new CpxScriptCommand[] {
				new CpxScriptCommand(3000, "DISP.C\x1C\x1C{PP.DECLINED}\x1C\x1C"),
				new CpxScriptCommand(0, "ENDTRANS.")
			};
			return dc;
		}

		/// <summary>
		/// Applies each INI entry from the reader to `configuration` in place, through a
		/// `V2ConfigFileParser` bound to it. The parser's collected error strings are returned, so
		/// the caller gets both the updated configuration and any problems found.
		/// </summary>
		private String[] ParseV2ConfigFile(TextReader r, DeviceConfiguration configuration)
		{
			V2ConfigFileParser p = new V2ConfigFileParser(configuration);
			IniFileParser.Parse(r, p.ProcessIniEntry);
			return p.GetErrors();
		}

		#region configuration options
		/// <summary>
		/// The second constructor argument is 0 to 3 for the tip and cashback prompts and 255 for
		/// both PIN prompts.
		/// </summary>
		static CpxSecurePrompt TipAmountPromptEnglish = new CpxSecurePrompt(TipAmountEnglish, 0);
		static CpxSecurePrompt TipAmountPromptFrench = new CpxSecurePrompt(TipAmountFrench, 1);
		static CpxSecurePrompt CashbackAmountPromptEnglish = new CpxSecurePrompt(CashbackAmountEnglish, 2);
		static CpxSecurePrompt CashbackAmountPromptFrench = new CpxSecurePrompt(CashbackAmountFrench, 3);
		/// <summary>
		/// Both PIN prompt texts are padded to exactly 16 characters, the same width as
		/// `SixteenSpaces` and `CpxBlankLine`.
		/// </summary>
		static CpxSecurePrompt EnterPinPromptEnglish = new CpxSecurePrompt("ENTER PIN & OK  ", 255);
		static CpxSecurePrompt EnterPinPromptFrench = new CpxSecurePrompt("ENTRER NIP & OK ", 255);
		static String GP_CAKey_txt = "A000000003,92,20221231,996AF56F569187D09293C14810450ED8EE3357397B18A2458EFAA92DA3B6DF6514EC060195318FD43BE9B8F0CC669E3F844057CBDDF8BDA191BB64473BC8DC9A730DB8F6B4EDE3924186FFD9B8C7735789C23A36BA0B8AF65372EB57EA5D89E7D14E9C7B6B557460F10885DA16AC923F15AF3758F0F03EBD3C5C2C949CBA306DB44E6A2C076C5F67E281D7EF56785DC4D75945E491F01918800A9E2DC66F60080566CE0DAF8D17EAD46AD8E30A247C9F,03,429C954A3859CEF91295F663C963E582ED6EB253\r\nA000000003,94,20221231,ACD2B12302EE644F3F835ABD1FC7A6F62CCE48FFEC622AA8EF062BEF6FB8BA8BC68BBF6AB5870EED579BC3973E121303D34841A796D6DCBC41DBF9E52C4609795C0CCF7EE86FA1D5CB041071ED2C51D2202F63F1156C58A92D38BC60BDF424E1776E2BC9648078A03B36FB554375FC53D57C73F5160EA59F3AFC5398EC7B67758D65C9BFF7828B6B82D4BE124A416AB7301914311EA462C19F771F31B3B57336000DFF732D3B83DE07052D730354D297BEC72871DCCF0E193F171ABA27EE464C6A97690943D59BDABB2A27EB71CEEBDAFA1176046478FD62FEC452D5CA393296530AA3F41927ADFE434A2DF2AE3054F8840657A26E0FC617,03,C4A3C43CCF87327D136B804160E47D43B60E6E0F\r\nA000000003,95,20171231,BE9E1FA5E9A803852999C4AB432DB28600DCD9DAB76DFAAA47355A0FE37B1508AC6BF38860D3C6C2E5B12A3CAAF2A7005A7241EBAA7771112C74CF9A0634652FBCA0E5980C54A64761EA101A114E0F0B5572ADD57D010B7C9C887E104CA4EE1272DA66D997B9A90B5A6D624AB6C57E73C8F919000EB5F684898EF8C3DBEFB330C62660BED88EA78E909AFF05F6DA627B,03,EE1511CEC71020A9B90443B37B1D5F6E703030F6\r\nA000000003,99,20141231,AB79FCC9520896967E776E64444E5DCDD6E13611874F3985722520425295EEA4BD0C2781DE7F31CD3D041F565F747306EED62954B17EDABA3A6C5B85A1DE1BEB9A34141AF38FCF8279C9DEA0D5A6710D08DB4124F041945587E20359BAB47B7575AD94262D4B25F264AF33DEDCF28E09615E937DE32EDC03C54445FE7E382777,03,4ABFFD6B1C51212D05552E431C5B17007D2F5E6D\r\nA000000004,EF,20221231,A191CB87473F29349B5D60A88B3EAEE0973AA6F1A082F358D849FDDFF9C091F899EDA9792CAF09EF28F5D22404B88A2293EEBBC1949C43BEA4D60CFD879A1539544E09E0F09F60F065B2BF2A13ECC705F3D468B9D33AE77AD9D3F19CA40F23DCF5EB7C04DC8F69EBA565B1EBCB4686CD274785530FF6F6E9EE43AA43FDB02CE00DAEC15C7B8FD6A9B394BABA419D3F6DC85E16569BE8E76989688EFEA2DF22FF7D35C043338DEAA982A02B866DE5328519EBBCD6F03CDD686673847F84DB651AB86C28CF1462562C577B853564A290C8556D818531268D25CC98A4CC6A0BDFFFDA2DCCA3A94C998559E307FDDF915006D9A987B07DDAEB3B,03,21766EBB0EE122AFB65D7845B73DB46BAB65427A\r\nA000000004,F1,20221231,A0DCF4BDE19C3546B4B6F0414D174DDE294AABBB828C5A834D73AAE27C99B0B053A90278007239B6459FF0BBCD7B4B9C6C50AC02CE91368DA1BD21AAEADBC65347337D89B68F5C99A09D05BE02DD1F8C5BA20E2F13FB2A27C41D3F85CAD5CF6668E75851EC66EDBF98851FD4E42C44C1D59F5984703B27D5B9F21B8FA0D93279FBBF69E090642909C9EA27F898959541AA6757F5F624104F6E1D3A9532F2A6E51515AEAD1B43B3D7835088A2FAFA7BE7,03,D8E68DA167AB5A85D8C3D55ECB9B0517A1A5B4BB\r\nA000000004,FA,20171231,A90FCD55AA2D5D9963E35ED0F440177699832F49C6BAB15CDAE5794BE93F934D4462D5D12762E48C38BA83D8445DEAA74195A301A102B2F114EADA0D180EE5E7A5C73E0C4E11F67A43DDAB5D55683B1474CC0627F44B8D3088A492FFAADAD4F42422D0E7013536C3C49AD3D0FAE96459B0F6B1B6056538A3D6D44640F94467B108867DEC40FAAECD740C00E2B7A8852D,03,5BED4068D96EA16D2D77E03D6036FC7A160EA99C\r\nA000000277,02,20221231,E0FFBEE77CEE02ADEE8B4B004D26FB46FAF3CE033E3B874D73D099A966A0657497CEE214E95DF2BF5C9D359A3B10C05CFC9929BEF3070036FD19AE661B173E486CBC9B04E4B2E2D0D8209CAF5C200929FA252A21BD69A9A47488844A1DE5BF8729CE5E5E92117047BDDE9FBE72397FD9FC3BE459D8ED06FD6CADF0AFF39C93CC07B312EE2ACB3D4A15E919F57481CFEF,010001,BAF3652A9F5D0FF45EECECA55B4597B1F53BE283\r\nA000000277,03,20221231,E51505CCECDD0799BAFE097200DF40FFC2154836B8D67F1E99D4D415F73C04A9FAD73825D32AE5BA77FCD02597393CE4D8104B6010D5A8F28F2B47BB8298DAFD63C9C0BEF62AF937265614E31AE2AB45B60B968DB9DEE55602C169F6C16D4579BAA24765560300A3056F894BA8FFA566D9CCD79453D804B97DA14F21F9C3528ED8B8A368A9FACF05C46C13A9BA020618425EF1ACF6CB4DD5DCD050273502114B59EE90EBD833F70C2F324741E79A19A1,010001,0FB60A1BCA38095F3CC578D2DEC95F779840A343\r\nA000000277,07,20221231,B2CE89726B6B2D1690A0F8CA75CD0B6B1ACDFBE66D53BA00C500BE612FB421423684FF1868554A7722258012E588ED1CD206C67BB2F7598F3CE67F23A888B8ED7421C49A2EBA224DFBD866F62E59338E9F626D0DFD4C9ACC626E42EC0375EE424C93E5DB5773FC98E4AC9FCDEBD0521B15295C797DCABB4679C055AC374A81B245ABF1092A3D46E1CCE10A84F9FC2FC6ED91025121589C9AA68B56B7FBF0D86B4C8E3C9C08406DBB4609BBFC5308F325A8273CB6D36F3E0AF772507BF8A2A9F5A749B5AF98CCEAB2826C2D9C2AB9103B1BAB0DE92099C8072477EC564062AC38184C60DAD298EF352D92DFA041DDE3DB260CE5302B47A7E9,010001,44F2C13373A5068B63C9334E914DDE6AB70CE0F1\r\nA000000277,40,20221231,F802C308544873AD2225A81943732A4B7CFFA4E3157D17CD5A7723F858F0B11E636D2930FA933778F27C7C49127E0CCA317021CFE8E0F773785EB3FF07587E98CE8ED4FE9E1CA1859F41A9CF2572D8A093C5465F5A29612A45B1700F4DA13814C3D4DF075EAADE8DB4BE4D7B3AE0256F7A0C12E34BD416CAC4F9250C38B7E13B,010001,2015497BE4B86F104BBF337691825EED64E101CA\r\nA000000277,09,20221231,F802C308544873AD2225A81943732A4B7CFFA4E3157D17CD5A7723F858F0B11E636D2930FA933778F27C7C49127E0CCA317021CFE8E0F773785EB3FF07587E98CE8ED4FE9E1CA1859F41A9CF2572D8A093C5465F5A29612A45B1700F4DA13814C3D4DF075EAADE8DB4BE4D7B3AE0256F7A0C12E34BD416CAC4F9250C38B7E13B,010001,A2974D6B8F302A923740E2BC6217075202037B8B\r\nA000000025,0E,20171231,AA94A8C6DAD24F9BA56A27C09B01020819568B81A026BE9FD0A3416CA9A71166ED5084ED91CED47DD457DB7E6CBCD53E560BC5DF48ABC380993B6D549F5196CFA77DFB20A0296188E969A2772E8C4141665F8BB2516BA2C7B5FC91F8DA04E8D512EB0F6411516FB86FC021CE7E969DA94D33937909A53A57F907C40C22009DA7532CB3BE509AE173B39AD6A01BA5BB85,03,A7266ABAE64B42A3668851191D49856E17F8FBCD\r\nA000000025,0F,20221231,C8D5AC27A5E1FB89978C7C6479AF993AB3800EB243996FBB2AE26B67B23AC482C4B746005A51AFA7D2D83E894F591A2357B30F85B85627FF15DA12290F70F05766552BA11AD34B7109FA49DE29DCB0109670875A17EA95549E92347B948AA1F045756DE56B707E3863E59A6CBE99C1272EF65FB66CBB4CFF070F36029DD76218B21242645B51CA752AF37E70BE1A84FF31079DC0048E928883EC4FADD497A719385C2BBBEBC5A66AA5E5655D18034EC5,03,A73472B3AB557493A9BC2179CC8014053B12BAB4\r\nA000000025,10,20221231,CF98DFEDB3D3727965EE7797723355E0751C81D2D3DF4D18EBAB9FB9D49F38C8C4A826B99DC9DEA3F01043D4BF22AC3550E2962A59639B1332156422F788B9C16D40135EFD1BA94147750575E636B6EBC618734C91C1D1BF3EDC2A46A43901668E0FFC136774080E888044F6A1E65DC9AAA8928DACBEB0DB55EA3514686C6A732CEF55EE27CF877F110652694A0E3484C855D882AE191674E25C296205BBB599455176FDD7BBC549F27BA5FE35336F7E29E68D783973199436633C67EE5A680F05160ED12D1665EC83D1997F10FD05BBDBF9433E8F797AEE3E9F02A34228ACE927ABE62B8B9281AD08D3DF5C7379685045D7BA5FCDE58637,03,C729CF2FD262394ABC4CC173506502446AA9B9FD\r\nA000000065,0F,20170630,9EFBADDE4071D4EF98C969EB32AF854864602E515D6501FDE576B310964A4F7C2CE842ABEFAFC5DC9E26A619BCF2614FE07375B9249BEFA09CFEE70232E75FFD647571280C76FFCA87511AD255B98A6B577591AF01D003BD6BF7E1FCE4DFD20D0D0297ED5ECA25DE261F37EFE9E175FB5F12D2503D8CFB060A63138511FE0E125CF3A643AFD7D66DCF9682BD246DDEA1,03,2A1B82DE00F5F0C401760ADF528228D3EDE0F403\r\nA000000065,11,20220630,A2583AA40746E3A63C22478F576D1EFC5FB046135A6FC739E82B55035F71B09BEB566EDB9968DD649B94B6DEDC033899884E908C27BE1CD291E5436F762553297763DAA3B890D778C0F01E3344CECDFB3BA70D7E055B8C760D0179A403D6B55F2B3B083912B183ADB7927441BED3395A199EEFE0DEBD1F5FC3264033DA856F4A8B93916885BD42F9C1F456AAB8CFA83AC574833EB5E87BB9D4C006A4B5346BD9E17E139AB6552D9C58BC041195336485,03,D9FD62C9DD4E6DE7741E9A17FB1FF2C5DB948BCB\r\nA000000065,13,20220630,A3270868367E6E29349FC2743EE545AC53BD3029782488997650108524FD051E3B6EACA6A9A6C1441D28889A5F46413C8F62F3645AAEB30A1521EEF41FD4F3445BFA1AB29F9AC1A74D9A16B93293296CB09162B149BAC22F88AD8F322D684D6B49A12413FC1B6AC70EDEDB18EC1585519A89B50B3D03E14063C2CA58B7C2BA7FB22799A33BCDE6AFCBEB4A7D64911D08D18C47F9BD14A9FAD8805A15DE5A38945A97919B7AB88EFA11A88C0CD92C6EE7DC352AB0746ABF13585913C8A4E04464B77909C6BD94341A8976C4769EA6C0D30A60F4EE8FA19E767B170DF4FA80312DBA61DB645D5D1560873E2674E1F620083F30180BD96CA589,03,54CFAE617150DFA09D3F901C9123524523EBEDF3\r\n";

		/// <summary>
		/// An engine script with no message handler and a single command. Unlike
		/// `RunBackgroundScript`, it does not attach `ReadCardStateMessageHandler`.
		/// </summary>
		static CpxEngineScript _gotoIdleScript = new CpxEngineScript("GotoIdle",
			null,
			new CpxScriptCommand(0, "IDLE.")
		);

		#endregion

		/// <summary>
		/// These settings are static, so a value set here applies to every device instance in the
		/// process, not just one.
		/// </summary>
		public static DeviceConfiguration CustomDefaultConfiguration
		{
			get { return _customDefaultConfiguration; }
			set { _customDefaultConfiguration = value; }
		}

		/// <summary>
		/// Starts as true, from the initialiser of `_alwaysUseDefaultConfiguration`.
		/// </summary>
		public static bool AlwaysUseDefaultConfiguration
		{
			get { return _alwaysUseDefaultConfiguration; }
			set { _alwaysUseDefaultConfiguration = value; }
		}

		public static CpxRegisteredPrompt[] PromptsToRegister
		{
			get { return _promptsToRegister; }
			set { _promptsToRegister = value; }
		}

		/// <summary>
		/// Gives the same result as `GetDefaultConfiguration`; no separate error-specific
		/// configuration is built.
		/// </summary>
		public DeviceConfiguration GetErrorConfiguration() { return GetDefaultConfiguration(); }

		#region atoms / pseudo-atoms
		static bool _alwaysUseDefaultConfiguration = true;
		/// <summary>
		/// Used by `SendMessage(String)` to turn command text into the bytes written to the device.
		/// </summary>
		static System.Text.Encoding Encoding = CpxEncoding.Instance;

		static String SixteenSpaces = new String(' ', 16);
		/// <summary>
		/// A one-element separator array holding only `FS`, in the shape that `String.Split`
		/// accepts.
		/// </summary>
		static char[] FS_array = new char[] { FS };

		static byte[] pos_entrymode_emv = new byte[] { 0x05 };

		static readonly string CpxBlankLine = "                ";

		#endregion

		#region internal state
		/// <summary>
		/// Created once per device instance; `ClearTransState` does not reset it.
		/// </summary>
		private TerminalStateData _termData = new TerminalStateData();

		#endregion

		#region private members and functions

		/// <summary>
		/// Signalled whenever the transaction should be cancelled.
		/// </summary>
		ManualResetEvent _cancelPayment = new ManualResetEvent(true);

		/// <summary>
		/// Clears the transaction fields, then un-signals `_cancelPayment`. The event is created
		/// signalled, so until this runs for the first time, any wait on it returns at once as if a
		/// cancel had been requested.
		/// </summary>
		private void ResetTransState()
		{
			ClearTransState();
			_cancelPayment.Reset();
		}

		/// <summary>
		/// Brings every per-transaction field back to its starting value. `_sredData` and
		/// `_paymentState` are disposed or cleared before they are dropped. `_configuration` must
		/// be non-null because the language is read from it. After this runs `_paymentState` is
		/// null, so `IsCashbackAllowed` and `IsTipAllowed` throw until a new payment state is set.
		/// </summary>
		private void ClearTransState()
		{
			if (_sredData != null) { _sredData.Dispose(); _sredData = null; }
			_authResponseData = null;
			_stripReadAttempted = false;
			_removeCardReason = RemoveCardReason.Unspecified;
			_msrFallbackMode = FallbackMode.NoFallback;
			_langSelected = false;
			_interacMode = false;
			_aidProperties = null;
			_inReadState = false;
			_chipMode = false;
			_didClessStart = false;
			_didEmvStart = false;
			_readAttempts = 0;
			// Chained assignment sets all four decimal amounts to zero.
			_origAmountDue = _origPaymentAmount = _finalPaymentAmount = _approvedAmount = (decimal)0.0;
			_tipAmount = _cashbackAmount = null;
			_paymentMode = PaymentMode.Purchase;
			_language = _configuration.B2ConfigObject.Terminal.MerchantLanguage;
			_cardSwipeData = null;
			_swipeFallbackFields = null;
			_accountType = AccountType.Unspecified;
			_authorizing = false;
			_failureDuringAuthorization = null;
			_emvGoOnlineData = null;
			if (_paymentState != null) { _paymentState.Clear(); _paymentState = null; }
		}

		/// <summary>
		/// Both switches are needed: if the terminal switch is off, the result is false whatever
		/// the card flags are. For example, with `EnableDebitCashback` on but no
		/// `PromptForCashback` bit in `CardTypeFlags`, the result is still false.
		/// </summary>
		private Boolean IsCashbackAllowed()
		{
			if (!_configuration.B2ConfigObject.Terminal.EnableDebitCashback) return false;
			return (_paymentState.CardTypeFlags & CardTypeFlags.PromptForCashback) != 0;
		}
		
		/// <summary>
		/// Same two-switch rule as cashback, using `EnableDebitTip` and the `PromptForTip` bit.
		/// </summary>
		private Boolean IsTipAllowed()
		{
			if (!_configuration.B2ConfigObject.Terminal.EnableDebitTip) return false;
			return (_paymentState.CardTypeFlags & CardTypeFlags.PromptForTip) != 0;
		}

		/// <summary>
		/// The account-type prompt depends only on `_interacMode`; no configuration setting affects
		/// it.
		/// </summary>
		private bool ShouldPromptForAccountType()
		{
			return _interacMode;
		}
		#endregion

		ManualResetEvent _shutdownSignal;
		CpxMsrDevice.CpxEngine _engine;
		/// <summary>
		/// Lock object for `_msgfilter`; `MessageReceivedHandler` reads the filter once into a
		/// local instead of taking this lock.
		/// </summary>
		readonly object _msgfilterSyncRoot = new object();

		public CpxEmvCommManager CommManager { get { return dev; } }

		ManualResetEvent _scMessageReceived = new ManualResetEvent(false);
		readonly object _emvSyncMessageSyncRoot = new object();
		/// <summary>
		/// Starts unsignalled; it is created once, is readonly, and is never reset in this code.
		/// </summary>
		readonly ManualResetEvent _emvClosedSignal = new ManualResetEvent(false);

		#region Cpx Communication

		#region (comm) device_methods

		/// <summary>
		/// Wires the comm manager to the given stream and creates the signals and the mutex. The
		/// mutex is not owned at creation. The engine shares `_shutdownSignal` and `_deviceLock`,
		/// so engine and driver use the same device lock. The three threads are only created here,
		/// not started. They are background threads, so they do not keep the process alive, and
		/// each name includes the device path.
		/// </summary>
		public CpxMsrDevice(TeliumStreamBase igstream, MsrDeviceCreateParams cp)
			: base(cp)
		{
			_devicePath = igstream.DevicePath;
			dev = new CpxEmvCommManager("MsrLib", logShim, igstream);
			dev.DeviceRemoved += dev_DeviceRemoved;

			_shutdownSignal = new ManualResetEvent(false);
			_idleEnabled = new ManualResetEvent(false);
			_idleDisabled = new ManualResetEvent(false);
			_deviceLock = new Mutex(false);
			_engine = new CpxEngine(this, _shutdownSignal, _deviceLock);

			String dp = dev.UnderlyingStream.DevicePath;

			input_thread = new Thread(PumpDeviceInput);
			input_thread.Name = "CpxMsrDevice input pump " + dp;
			input_thread.IsBackground = true;

			idle_thread = new Thread(CpxIdleThread);
			idle_thread.Name = "CpxMsrDevice idle thread " + dp;
			idle_thread.IsBackground = true;

			script_thread = new Thread(_engine.EngineThreadProc);
			script_thread.Name = "CpxMsrDevice engine thread " + dp;
			script_thread.IsBackground = true;
		}

		/// <summary>
		/// Passing null to `RunNewScript` means no new script is given to the engine.
		/// </summary>
		private void StopEngineScript()
		{
			_engine.RunNewScript(null);
		}

		/// <summary>
		/// Stops the engine script before waiting on the mutex. `WaitOne()` has no timeout, so this
		/// blocks until the mutex is free. `_lastOwner` is written only once the lock is held. Each
		/// call must be matched by `ReleaseDevice` on the same thread, because a `Mutex` belongs to
		/// the thread that acquired it.
		/// </summary>
		private void GrabDevice(DeviceOwner newOwner)
		{
			StopEngineScript();
			if (!_deviceLock.WaitOne()) throw new Exception("Mutex.WaitOne returned false!");
			_lastOwner = newOwner;
		}

		private void ReleaseDevice()
		{
			_deviceLock.ReleaseMutex();
		}

		/// <summary>
		/// A null script array becomes a null engine script, which stops the engine. Calling with
		/// no commands passes an empty array rather than null, so a script with no commands is
		/// still run.
		/// </summary>
		private void RunBackgroundScript(string scriptName, params CpxScriptCommand[] script)
		{
			RunEngineScript(script == null ? null :
				new CpxEngineScript(scriptName, ReadCardStateMessageHandler, script));
		}

		private void RunEngineScript(CpxEngineScript newScript)
		{
			_engine.RunNewScript(newScript);
		}

		/// <summary>
		/// Sets the two idle events to opposite states, so after this call or `RunIdleScript`
		/// exactly one of them is signalled.
		/// </summary>
		private void StopIdleScript()
		{
			_idleEnabled.Reset();
			_idleDisabled.Set();
		}

		/// <summary>
		/// Leaves the read state and stops any engine script before enabling idle.
		/// `SetOperationComplete` is called only after the idle events have been switched.
		/// </summary>
		private void RunIdleScript()
		{
			_inReadState = false;
			StopEngineScript();
			_idleDisabled.Reset();
			_idleEnabled.Set();

			SetOperationComplete();
		}

		void dev_DeviceRemoved(object sender, EventArgs e)
		{
			OnDeviceRemoved();
		}

		/// <summary>
		/// Body of the input thread. It blocks inside `PumpInput` until that returns or throws.
		/// Either way `OnDeviceRemoved` runs afterwards, so a stream error is treated the same as a
		/// disconnect.
		/// </summary>
		private void PumpDeviceInput()
		{
			try
			{
				dev.PumpInput();
				log.LogMessage(MsrLogLevel.Information, "CPX PumpInput() returned; this should mean that the device has been disconnected [{0}]", DevicePath);
			}
			catch (Exception x)
			{
				log.LogMessage(MsrLogLevel.Error, "CPX PumpInput() error: {0}", x);
			}

			OnDeviceRemoved();
		}

		/// <summary>
		/// Copying the filter into a local means a filter cleared by another thread cannot turn
		/// null between the check and the call. A filter stops dispatch by setting `Handled`.
		/// Otherwise the matching prefix handler runs asynchronously with `msginfo.Message`.
		/// </summary>
		private void MessageReceivedHandler(CpxCommManager sender, byte[] message)
		{
			MessageInfo msginfo = new MessageInfo(message);

			var mf = _msgfilter;
			if (mf != null)
			{
				mf(msginfo);
				if (msginfo.Handled) return;
			}

			var mh = GetDeviceMessageHandler(msginfo.Message);
			if (mh != null)
			{
				ExecuteMessageHandler(mh, msginfo.Message);
			}
		}

		/// <summary>
		/// Wraps the callback in a `MessageHandlerExecutor` and queues it on the thread pool, so
		/// the receive path does not wait for the handler to finish.
		/// </summary>
		private void ExecuteMessageHandler(WaitCallback cb, Object arg)
		{
			MessageHandlerExecutor executor = new MessageHandlerExecutor(this, cb, arg);
			ThreadPool.QueueUserWorkItem(executor.ExecuteCallback, null);
		}

		/// <summary>
		/// Picks a handler by prefix; an unknown prefix returns null, and the message is then
		/// dropped. For example, "6K.x" maps to `Handle6KReply`. A two-byte "6K" passes the length
		/// check but fails `StartsWith`, because the prefix is three characters long.
		/// </summary>
		private WaitCallback GetDeviceMessageHandler(byte[] message)
		{
			if (message.Length < 2) return null;

			if (StartsWith(message, "6I."))
				return Handle6IReply;

			if (StartsWith(message, "6K."))
				return Handle6KReply;

			if (StartsWith(message, "F0."))
				return HandleF0Reply;

			if (StartsWith(message, "58."))
				return Handle58Reply;

			return null;
		}

		/// <summary>
		/// Logs the text, encodes it with `CpxEncoding`, and returns whatever `WriteMessage`
		/// reports.
		/// </summary>
		private bool SendMessage(String message)
		{
			log.LogMessage(MsrLogLevel.Debug2, "Sending: '{0}'", message);
			byte[] buffer = Encoding.GetBytes(message);
			return dev.WriteMessage(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Logs a printable rendering of the bytes, since raw bytes may hold control characters.
		/// </summary>
		private bool SendMessage(byte[] message)
		{
			log.LogMessage(MsrLogLevel.Debug2, "Sending: {{{0}}}", RbaUtil.PrintableString.CreatePrintableString(message, 0, message.Length, true));
			return dev.WriteMessage(message, 0, message.Length);
		}

		/// <summary>
		/// Each call builds a new `SendMessageWaitReplyHandler`, which sends the message and waits
		/// up to `timeoutMs` for a reply that the predicate accepts.
		/// </summary>
		private bool SendMessageWaitReplyBase(String message, Int32 timeoutMs, Predicate<byte[]> msghandler)
		{
			return new SendMessageWaitReplyHandler(this, message, timeoutMs, msghandler).SendAndWait();
		}

		private bool SendMessageWaitReplyBase(byte[] message, Int32 timeoutMs, Predicate<byte[]> msghandler)
		{
			return new SendMessageWaitReplyHandler(this, message, timeoutMs, msghandler).SendAndWait();
		}

		/// <summary>
		/// Returns the first reply that `testFunction` accepts, or null if none is accepted. The
		/// bool result of the base call is not used, so callers tell success from failure by null
		/// alone.
		/// </summary>
		private byte[] SendMessageWaitReply(String message, Int32 timeoutMs, Predicate<byte[]> testFunction)
		{
			byte[] retval = null;
			SendMessageWaitReplyBase(message, timeoutMs, s =>
			{
				if (testFunction(s))
				{
					retval = s;
					return true;
				}
				return false;
			});
			return retval;
		}

		private byte[] SendMessageWaitReply(byte[] message, Int32 timeoutMs, Predicate<byte[]> testFunction)
		{
			byte[] retval = null;
			SendMessageWaitReplyBase(message, timeoutMs, s =>
			{
				if (testFunction(s))
				{
					retval = s;
					return true;
				}
				return false;
			});
			return retval;
		}

		/// <summary>
		/// The parse function acts as the reply predicate. Each reply it is given overwrites
		/// `tmpres`, even when parsing fails. If nothing arrives, `result` is `default(T)`. If the
		/// last reply failed to parse, `result` holds whatever that failed attempt wrote.
		/// </summary>
		private bool SendWaitAndParseMessage<T>(String message, Int32 timeoutMs, TryParseFunc<T> parseFunction, out T result)
		{
			T tmpres = default(T);
			bool retval = SendMessageWaitReplyBase(message, timeoutMs, s =>
			{
				return parseFunction(s, out tmpres);
			});
			result = tmpres;
			return retval;
		}

		private bool SendWaitAndParseMessage<T>(byte[] message, Int32 timeoutMs, TryParseFunc<T> parseFunction, out T result)
		{
			T tmpres = default(T);
			bool retval = SendMessageWaitReplyBase(message, timeoutMs, s =>
			{
				return parseFunction(s, out tmpres);
			});
			result = tmpres;
			return retval;
		}

		/// <summary>
		/// Compares each byte to the character code of the matching prefix character, so a prefix
		/// character above 255 can never match. For example, bytes "56.1" with prefix "56." give
		/// true, and a two-byte buffer with that prefix gives false at the length check.
		/// </summary>
		private static bool StartsWith(byte[] buffer, String prefix)
		{
			if (buffer.Length < prefix.Length) return false;
			for (int i = 0; i < prefix.Length; ++i)
			{
				if (buffer[i] != prefix[i]) return false;
			}
			return true;
		}

		private static bool SrcMatches(String configSrc, String cardSrc)
		{
			return MsrLibUtil.SrcMatches(configSrc, cardSrc);
		}

		/// <summary>
		/// Only English and French are mapped; any other value throws rather than falling back to a
		/// default code.
		/// </summary>
		static string GetLanguageCode(ZalroNo.TxnObject.Language lang)
		{
			switch (lang)
			{
				case ZalroNo.TxnObject.Language.English: return "en";
				case ZalroNo.TxnObject.Language.French: return "fr";
				default: throw new Exception("No translation for " + lang.ToString());
			}
		}

		private static bool Is56Response(byte[] msg)
		{
			return StartsWith(msg, "56.");
		}

		private static bool Is61Response(byte[] msg)
		{
			return StartsWith(msg, "61.");
		}

		private static bool Is60Response(byte[] msg)
		{
			return StartsWith(msg, "60.");
		}

		private static bool Is40Response(byte[] msg)
		{
			return StartsWith(msg, "40.");
		}

		private static bool Is64Response(byte[] msg)
		{
			return StartsWith(msg, "64.");
		}

		private static bool Is66Response(byte[] msg)
		{
			return StartsWith(msg, "66.");
		}
		#endregion
		#endregion // Cpx Communication

		#region support functions for b2 transaction engine

		/// <summary>
		/// Each setting name is added to the global atom table once, when the type is first
		/// initialised.
		/// </summary>
		public static readonly Atom
			setting_TestMacFailures = MsrLibAtomTable.GlobalAtomTable.AddAtom("testMacFailures"),
			setting_SendInvalidMac = MsrLibAtomTable.GlobalAtomTable.AddAtom("sendInvalidMac"),
			setting_SendInvalidPin = MsrLibAtomTable.GlobalAtomTable.AddAtom("sendInvalidPin"),
			setting_ForceMacKeyDesync = MsrLibAtomTable.GlobalAtomTable.AddAtom("forceMacKeyDesync"),
			setting_ForcePinKeyDesync = MsrLibAtomTable.GlobalAtomTable.AddAtom("forcePinKeyDesync"),
			setting_cpx_trace_init_sequence = MsrLibAtomTable.GlobalAtomTable.AddAtom("cpx.traceInitSequence");

		#endregion

		#region transaction engine
		/// <summary>
		/// Read through `_hostSupport` on each access, so it always reflects that object's current
		/// calculator.
		/// </summary>
		MacCalculator _macCalculator { get { return _hostSupport.MacCalculator; } }
		#endregion
	}
}
