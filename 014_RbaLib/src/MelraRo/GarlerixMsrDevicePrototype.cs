/*
 * Drives a payment terminal's screens and transaction flow over a GarlerixCommManager. Outgoing
 * messages are built with PosPortalMessageBuilder, each starting with 'v', and are written through
 * Stream, so Stream must be assigned before Start or any other call that sends. Incoming bytes go
 * to HandlePosPortalMessage, which parses them into PosPortalMessageData and routes EMV and normal
 * events to handlers that mostly log the event they stand for. An EMV status can set a fallback
 * mode that HandleTransSwipe later reads to decide whether to accept a swiped chip card. Logging
 * goes through a LogShim whose target is the Logger property.
 */
using System.IO;
using System.Text;
using MsrLib;
using MsrLib.Logging;

namespace MelraRo
{
	internal class GarlerixMsrDevicePrototype
	{
		#region Properties
		private GarlerixCommManager _s;
		/// <summary>
		/// Filled from _binCardType on an accepted swipe while it is still null.
		/// </summary>
		private string _cardType;
		private string _binCardType;
		/// <summary>
		/// Written by SetFallbackMode and by HandleTransSwipe, and read by HandleTransSwipe to
		/// decide whether a chip-card swipe is allowed.
		/// </summary>
		private FallbackMode _fallback;
		public GarlerixCommManager Stream {
			get { return _s; }
			set { _s = value; }
		}
		#endregion


		#region private convenience methods
		/// <summary>
		/// The string overloads encode text as Latin-1 (codepage 28591), so each character below
		/// U+0100 becomes one byte; the options default to None.
		/// </summary>
		private bool SendMessage(string msg) { return SendMessage(msg, RbaLib.SendMessageOptions.None); }
		private bool SendMessage(byte[] msgbytes) { return SendMessage(msgbytes, RbaLib.SendMessageOptions.None); }
		private bool SendMessage(string msg, RbaLib.SendMessageOptions opts) {
			var b = TextEncoding.GetBytes(msg);
			return _s.WriteMessage(b, 0, b.Length, opts);
		}
		private bool SendMessage(byte[] msgbytes, RbaLib.SendMessageOptions opts) {
			return _s.WriteMessage(msgbytes, 0, msgbytes.Length, opts);
		}
		#endregion

		#region Logging
		public LogShim _logShim = new LogShim();

		protected void LogMessage(MsrLogLevel level, string message)
		{
			_logShim.LogMessage(level, message);
		}

		protected void LogMessage(MsrLogLevel level, string format, params object[] args)
		{
			_logShim.LogMessage(level, format, args);
		}

		protected bool WillLog(MsrLogLevel level)
		{
			return _logShim.WillLog(level);
		}

		public IMsrLogger Logger { get { return _logShim._logTarget; } set { _logShim._logTarget = value; } }
		#endregion

		#region Message Handlers

		private static readonly Encoding TextEncoding = Encoding.GetEncoding(28591);

		public void HandlePosPortalMessage(byte[] msg)
		{
			var ppmd = PosPortalMessageData.Parse(msg);
			string temp;

			ppmd.TryGetValue(Var_binName, out temp);
			ppmd.TryGetValue(Var_cardType, out temp);

			if (ppmd.HasEmvData) {
				var cdp = GarlerixChipDataParser.ParseChipData(_logShim, ppmd);
				if (cdp != null) {
					cdp.GetChipData();
				}
			}

			// Messages classed Other are dropped, and a normal event whose name matches no case
			// below is ignored as well.
			switch (ppmd.EventClass) {
				default: break; // Just ignore it

				case PosPortalEventClass.EmvEvent:
					HandleEmvEvent(ppmd);
					break;

				case PosPortalEventClass.NormalEvent:
					// Items holds only non-empty values, so a missing or empty event name reads as
					// null and matches no case.
					switch (ppmd.Items[Var_event])
					{
						case Event_cancel: HandleCancel(ppmd); break;
						case Event_idle: HandleIdle(ppmd); break;
						case Event_transwipe: HandleTransSwipe(ppmd); break;
						case Event_authorize: HandleAuthorize(ppmd); break;
					}
					break;
			}
		}

		private void SetFallbackMode(FallbackMode fallbackMode)
		{
			_fallback = fallbackMode;
			LogMessage(MsrLogLevel.Verbose, "Setting fallback mode to {0}", fallbackMode);
		}

		private void HandleEmvEvent(PosPortalMessageData ppmd)
		{
			// Items returns null for a missing or empty Emv.Status, and the method then returns
			// with no outcome.
			string emvStatus = ppmd.Items[GarlerixVar_emvStatus];
			if (emvStatus == null) return;    // should never happen, really

			int status;

			if (!MsrLibUtil.TryParseDigits(emvStatus, out status))
			{
				LogMessage(MsrLogLevel.Warning, "Unable to parse Emv.Status field! Abort transaction");
				return;
			}

			// Each listed status fails the transaction with a mapped result, sets a fallback mode,
			// approves or goes online, and 0x00 does nothing. Any unlisted value fails as
			// DeviceError, with the raw status text in the message.
			switch (status)
			{
				default: FailEmvTransaction(MsrOperationResult.DeviceError, "EMV status " + emvStatus); break;

				case 0x00: break;
				case 0x0A: FailEmvTransaction(MsrOperationResult.CardBlocked); break;
				case 0x18: SetFallbackMode(FallbackMode.BrandNotPresent); break;
				case 0x19: SetFallbackMode(FallbackMode.Technical); break;
				case 0x1F: FailEmvTransaction(MsrOperationResult.AppBlocked); break;
				case 0x54: FailEmvTransaction(MsrOperationResult.UserTimeout); break;
				case 0x55: FailEmvTransaction(MsrOperationResult.UserCancel); break;
				case 0x51: FailEmvTransaction(MsrOperationResult.CardRemoved); break;
				case 0x52: SetFallbackMode(FallbackMode.Technical); break;
				case 0x58: FailEmvTransaction(MsrOperationResult.SredEncryptionError); break;
				case 0x80: FailEmvTransaction(MsrOperationResult.ChipDecline); break;
				case 0x81: ApproveEmvTransaction(ppmd); break;
				case 0x82: EmvGoOnline(ppmd); break;
				
			}
		}

		/// <summary>
		/// Like the other event handlers below, this only writes the event name to the log at
		/// Verbose level.
		/// </summary>
		private void EmvGoOnline(PosPortalMessageData ppmd)
		{
			LogMessage(MsrLogLevel.Verbose, "RAISE EVENT: Authorize");
		}

		private void ApproveEmvTransaction(PosPortalMessageData ppmd)
		{
			LogMessage(MsrLogLevel.Verbose, "RAISE EVENT: PaymentComplete");
		}

		private void FailEmvTransaction(MsrOperationResult result) { FailEmvTransaction(result, null); }

		private void FailEmvTransaction(MsrOperationResult result, string message)
		{
			LogMessage(MsrLogLevel.Verbose, "RAISE EVENT: OperationFailed {0} [{1}]", result, message);
		}

		private void HandleAuthorize(PosPortalMessageData unused)
		{
			LogMessage(MsrLogLevel.Verbose, "RAISE EVENT: Authorize");
		}

		private void HandleCancel(PosPortalMessageData unused)
		{
			LogMessage(MsrLogLevel.Verbose, "RAISE EVENT: OperationFailed: UserCancel");
		}

		private void HandleIdle(PosPortalMessageData unused)
		{
			LogMessage(MsrLogLevel.Verbose, "RAISE EVENT: DeviceIdle");
		}

		/// <summary>
		/// Only the first digit of the service code matters: '2' or '6' counts as chip, so "201" is
		/// a chip card and "101" is not. A missing or empty code counts as non-chip.
		/// </summary>
		private static bool IsChipCard(PosPortalMessageData ppmd) {
			string serviceCode = ppmd.Items[Var_serviceCode];
			if (string.IsNullOrEmpty(serviceCode))
				return false;
			char topdigit = serviceCode[0];
			return (topdigit == '2' || topdigit == '6');
		}

		/// <summary>
		/// A swiped chip card is accepted only while a fallback mode is active, and a non-chip
		/// swipe clears fallback. Either accepted path then takes the BIN card type if no card type
		/// is set and shows the card-type screen.
		/// </summary>
		private void HandleTransSwipe(PosPortalMessageData ppmd) {
			if (IsChipCard(ppmd)) {
				if (_fallback == FallbackMode.NoFallback) {
					LogMessage(MsrLogLevel.Debug1, "Ignoring swiped chip card during non-fallback");
					return;
				}
				LogMessage(MsrLogLevel.Debug1, "Fallback swipe for chip card");
			} else {
				LogMessage(MsrLogLevel.Debug1, "Non-chip-card swiped");
				_fallback = FallbackMode.NoFallback;
			}
			if (_cardType == null)
				_cardType = _binCardType;

			LogMessage(MsrLogLevel.Debug1, "Need to prompt user for card type");
			GotoScreen(GarlerixForm_CardType);
		}

		#endregion







		// For the 'v' version of initialize
		private static PosPortalMessageBuilder Begin_v()
		{
			return PosPortalMessageBuilder.Create();
		}

		private void GotoScreen(string name) {
			var mb = PosPortalMessageBuilder.Create();
			mb.GotoScreen(name);
			SendMessage(mb.ToByteArray());
		}

		private const string
			Var_cardType = "cardType",
			Var_binName = "BIN.Name",

			Event_cancel = "cancel", Event_idle = "idle",
			Event_transwipe = "tswipe", Event_authorize = "authorize",
			Var_event = "event",
			Var_serviceCode = "ServiceCode",
			GarlerixVar_emvStatus = "Emv.Status",
			GarlerixVar_message = "message";


		/// <summary>
		/// Start ends on the lane-closed screen; LaneOpen later switches the terminal to idle.
		/// </summary>
		public void Start()
		{
			this.LogMessage(MsrLogLevel.Verbose, "GARLERIX Starting");
			LaneClosed();
		}

		public void LaneClosed() {
			this.LogMessage(MsrLogLevel.Debug1, "GARLERIX Lane Closed");
			GotoScreen(GarlerixForm_LaneClosed);
		}

		public void LaneOpen() {
			this.LogMessage(MsrLogLevel.Debug1, "GARLERIX Lane Open");
			GotoScreen("idle");
		}

		const string
			GarlerixVar_begintrans = "gc:begintrans",
			GarlerixVar_next_form = "next_form",
			GarlerixVar_cancel_form = "cancel_form",
			GarlerixVar_back_form = "back_form",
			GarlerixVar_busyMode = "busyMode";

		const string
			GarlerixForm_InsertSwipeTap = "EMV_InsertCard",
			GarlerixForm_Idle = "idle",
			GarlerixForm_LaneClosed = "laneclosed",
			GarlerixForm_Busy = "busy",
			GarlerixForm_CardType = "cardtype";

		const int n2 = 2, n12 = 12;

		private void SendPosPortalMessage(PosPortalMessageBuilder mb)
		{
			SendMessage(mb.ToByteArray());
		}


		public void StartTransaction(PaymentOptions options) {
			// Casting the decimal to long truncates toward zero, so 12.345 becomes 1234 cents; an
			// amount outside the long range throws OverflowException.
			long cents = (long)(options.TenderAmount * 100m);

			// All settings below travel in one message, so the terminal gets the begin-transaction
			// flag, the EMV tags and the screen change together.
			var ppmb = Begin_v();
			{
				ppmb.SetVariable(GarlerixVar_begintrans, "1");
				ppmb.SetEmvTag(0x9C, 0, 2); // sale
				// The amount is passed with a size of 12, and the other amount is passed as zero
				// with the same size.
				ppmb.SetEmvTag(0x9F02, cents, 12); // amount
				ppmb.SetEmvTag(0x9F03, 0, 12); // other amount
				ppmb.SetEmvEQTag("EQ07", "3500"); // timeout
				ppmb.GotoScreen(GarlerixForm_InsertSwipeTap);
			}
			SendPosPortalMessage(ppmb);
		}

		private void OnCardSwiped()
		{
		}

		private void OnCardTapped()
		{

		}

		private void DisplayCardTypeForm()
		{
			// The same message sets the cancel form to idle, the next form to busy and the back
			// form to the card-type form itself, then switches to that screen.
			var mb = Begin_v()
				.SetVariable(GarlerixVar_cancel_form, Event_idle)
				.SetVariable(GarlerixVar_next_form, GarlerixForm_Busy)
				.SetVariable(GarlerixVar_back_form, GarlerixForm_CardType)
				.GotoScreen(GarlerixForm_CardType);
			SendPosPortalMessage(mb);
		}

		private void OnCardTypeSelected()
		{
		}


	}
}
