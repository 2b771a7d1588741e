/*
 * Nested helper types for the device driver live here: INI section handlers that turn AID and
 * CA-key sections into the shared configuration object, a one-shot send-and-wait helper, the
 * DeviceConfiguration record with its AID, BIN and string lookups, and the message, result and
 * script types the script engine passes around. The AID handler keeps its in-progress AID in
 * parser state across calls, so a section's start, key entries and end must arrive in that order.
 * SendMessageWaitReplyHandler installs itself as the owner's message filter under a lock, sends,
 * and waits for the filter to signal an event. EmvAppSelectionManager builds a scroll-select
 * prompt script whose handler tail-calls a reply script that commits the chosen AID's card type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using ZalroNo;
using LorroTra;
using static ZalroNo.ConfigObject;

namespace RbaLib {
    internal partial class CpxMsrDevice: MsrDeviceDriverBase, IMsrDeviceDriver, IArgvBuilderVariableProvider {

		private partial class V2ConfigFileParser {
			/// <summary>
			/// Handles one INI entry of an AID section at a time; currentAid carries state between
			/// the SectionStart, Entry and SectionEnd calls. A "Defaults" section fills a fresh
			/// object that becomes defaultAid at its end, and every later AID section starts as a
			/// clone of it, so Defaults must precede the AIDs it should affect.
			/// </summary>
			private void ProcessAidEntry(IniFileEntry entry) {
				switch(entry.EntryType) {
				default:
					// ignore
					break;

				case IniEntryType.SectionStart:
					{
						// Upper-casing makes the cache keys and the RID prefix case-insensitive,
						// so "a000000003..." and "A000000003..." count as the same AID.
						String sectionName = entry.SectionName.ToUpperInvariant();

						// Defaults is not checked for duplicates, not tied to a RID and not added
						// to aidCache.
						if(sectionName == "DEFAULTS") {
							currentAid = new AIDPropertiesEx();
							break;
						}

						// Initialize the AIDPropertiesEx with the values in [Apps] Defaults.
						currentAid = (AIDPropertiesEx) defaultAid.Clone();

						// A second section with the same AID throws instead of overwriting the
						// first definition.
						if(aidCache.ContainsKey(sectionName))
							throw new Exception("There is already a definition for AID " + sectionName);

						// Look up the RID to which this AID belongs.
						String aidName = sectionName.Substring(0, 10);
						// The first ten characters must name a RID already in ridCache, so RID
						// sections must come first; a section name shorter than ten characters
						// makes Substring throw ArgumentOutOfRangeException.
						RIDProperties rid;
						if(!ridCache.TryGetValue(aidName, out rid))
							throw new Exception("RID " + aidName + " must be defined before you can define AID " + sectionName);

						// Initialize the AIDPropertiesEx from the values in this section.
						currentAid.AID = sectionName;

						// Add the AID to the RID's list.
						aidCache[sectionName] = currentAid;
						// The same object sits in aidCache and in the RID's AIDList, so the key
						// entries that follow update both.
						rid.AIDList.Add(currentAid);
						break;
					}

				case IniEntryType.Entry:
					{
						String value = entry.Value;

						// Keys match case-insensitively and unknown keys are ignored; the three
						// numeric keys use Int32.Parse, so a non-numeric value throws
						// FormatException and stops the parse.
						switch(entry.Key.ToLowerInvariant()) {
						default:
							// ignore
							break;

						case "name":
							currentAid.Name = value;
							break;

						case "enablepartialselection":
							currentAid.EnablePartialSelection = ParseBool(value);
							break;

						case "enablefallback":
							currentAid.EnableFallback = ParseBool(value);
							break;

						case "appversion":
							currentAid.AppVersion = value;
							break;

						case "maxtargetpercentage":
							currentAid.MaxTargetPercentage = Int32.Parse(value);
							break;

						case "targetpercentage":
							currentAid.TargetPercentage = Int32.Parse(value);
							break;

						case "threshold":
							currentAid.Threshold = Int32.Parse(value);
							break;

						case "tacdefault":
							currentAid.TACDefault = value;
							break;

						case "tacdenial":
							currentAid.TACDenial = value;
							break;

						case "taconline":
							currentAid.TACOnline = value;
							break;

						case "defaulttdol":
							currentAid.DefaultTDOL = value;
							break;

						case "defaultddol":
							currentAid.DefaultDDOL = value;
							break;

						case "cardtype":
							// If no cardtype key appears, CardType stays as cloned from Defaults
							// or null, and a null is replaced with a default at section end.
							currentAid.CardType = LookupCardType(value);
							break;
						}
						break;
					}

				case IniEntryType.SectionEnd:
					// When Defaults ends, the object itself becomes defaultAid; AIDs get clones of
					// it. Any other AID still lacking a card type gets one chosen by prefix:
					// "A0000002771010" yields code "A" with the Interac flag, while
					// "A0000000031010" yields code "B" with no flags.
					if(entry.SectionName.Equals("Defaults", StringComparison.InvariantCultureIgnoreCase))
						defaultAid = currentAid;
					else if(currentAid.CardType == null) {
						// Determine the default card type
						CardTypeDefinition cardType = new CardTypeDefinition();
						if(currentAid.AID.StartsWith("A000000277")) {
							cardType.CardTypeCode = "A";
							cardType.Flags = CardTypeFlags.Interac;
						}
						else {
							cardType.CardTypeCode = "B";
							cardType.Flags = CardTypeFlags.None;
						}
						currentAid.CardType = cardType;
					}
					break;
				}
			}


			/// <summary>
			/// SectionStart replaces CAKeys with a new empty list, so a repeated section discards
			/// keys from the earlier one. Each entry line is parsed; a null key with a message
			/// throws, and a null key with no message is skipped.
			/// </summary>
			private void ProcessCaKeys(IniFileEntry entry) {
				switch(entry.EntryType) {
				default:
					// ignore
					break;

				case IniEntryType.SectionStart:
					cfg.B2ConfigObject.CAKeys = new List<CAKey>();
					break;

				case IniEntryType.Entry:
					String msg;
					CAKey key = CpxMsrDevice.ParseGlobalCAKeyLine(entry.Value, out msg);
					if(key != null)
						cfg.B2ConfigObject.CAKeys.Add(key);
					else if(msg != null)
						throw new Exception(msg);
					// ignore lines that aren't CA keys
					break;

				case IniEntryType.SectionEnd:
					break;
				}
			}

			/// <summary>
			/// Matches a leading negative integer followed by a comma; for "-500,TEXT" group 1
			/// captures "-500".
			/// </summary>
			private static readonly Regex TimedScriptCommandRegex = new Regex(@"^(-[0-9]+),");

		}

		public class TerminalStateData {
			public int EmvSequenceCounter;
		}


		/// <summary>
		/// Wraps one received message; a filter that consumes it sets Handled, as MessageFilterProc
		/// does.
		/// </summary>
		private class MessageInfo {
			public readonly byte[] Message;
			public bool Handled;

			public MessageInfo(byte[] msg) { this.Message = msg; }
		}

		private class MessageHandlerExecutor {
			private readonly CpxMsrDevice owner;
			// Real delegate to call
			private readonly WaitCallback realCallback;
			private readonly Object realCallbackState;

			public MessageHandlerExecutor(CpxMsrDevice owner, WaitCallback callback, Object state) {
				this.owner = owner;
				this.realCallback = callback;
				this.realCallbackState = state;
			}

			/// <summary>
			/// Has the WaitCallback shape so it can be passed where one is expected; the argument
			/// is ignored and the stored state is used instead. Exceptions from the real callback
			/// are logged at Critical and not rethrown.
			/// </summary>
			public void ExecuteCallback(Object dummy) {
				try {
					realCallback.Invoke(realCallbackState);
				}
				catch(Exception ex) {
					owner.log.LogMessage(MsrLogLevel.Critical, "Unhandled exception in device message handler: {0}", ex);
				}
			}
		}

        /// <summary>
        /// Runs one request/reply exchange: SendAndWait installs MessageFilterProc as the owner's
        /// filter, sends the message, and waits on evt, an optional cancel handle or the timeout.
        /// The filter stores the accepted reply in Response, and Status reports how the exchange
        /// ended.
        /// </summary>
        private class SendMessageWaitReplyHandler {
            private SendMessageWaitReplyStatus status;
            public SendMessageWaitReplyStatus Status { get { return this.status; } }

            private byte[] response;
            public byte[] Response { get { return this.response; } }

            private readonly CpxMsrDevice owner;
            private readonly Predicate<byte[]> msghandler;
            private readonly byte[] message;
            private readonly int timeoutMs;

            public SendMessageWaitReplyHandler(CpxMsrDevice owner, String message, int timeoutMs, Predicate<byte[]> msghandler) : this(owner, Encoding.GetBytes(message), timeoutMs, msghandler) { }

            // Created with the handler, and destroyed when we're done.
            // Synchronization between these two is implemented by the MessageFilterProc() and
            // DestroyEvent() functions.  The alive variable is managed with Interlocked functions
            // so that it doesn't need lock synchronization or volatile.  It tells
            // us whether the event has already been destroyed, because our calling the handler
            // can race with destroying the event.  The handler latches this variable exactly once,
            // and if it destroys the event, it checks the return value of the interlocked latch to
            // see if it destroyed the event.
            private ManualResetEvent evt = new ManualResetEvent(false);
            /// <summary>
            /// Whichever side first exchanges this from 1 to 0 wins: the filter, which then sets
            /// the event, or DestroyEvent, after which the filter no longer touches the event.
            /// </summary>
            private int alive = 1;    // e.g. 'handler has not been called'

            public SendMessageWaitReplyHandler(CpxMsrDevice owner, byte[] message, int timeoutMs, Predicate<byte[]> msghandler) {
                if(owner == null)
                    throw new ArgumentNullException("owner");
                if(message == null)
                    throw new ArgumentNullException("message");
                if(msghandler == null)
                    throw new ArgumentNullException("msghandler");

                this.owner = owner;
                this.message = message;
                this.timeoutMs = timeoutMs;
                this.msghandler = msghandler;
            }

            /// <summary>
            /// Returns false and changes nothing when the predicate rejects the message. Response
            /// is stored before the event is set so the waiting thread sees it. The event is read
            /// into a local because DestroyEvent may null the field concurrently, and it is set
            /// only if this call latched alive from 1 to 0.
            /// </summary>
            private bool MessageFilterProc(MessageInfo mi) {
                if(!this.msghandler(mi.Message))
                    return false;

                this.response = mi.Message;

                // Signal the event.  The alive variable's value is "yes" if the event exists, and "no" if it doesn't.
                ManualResetEvent e = this.evt;
                if(Interlocked.Exchange(ref this.alive, 0) != 0)
                    e.Set();

                mi.Handled = true;
                return true;
            }

            public bool SendAndWait() { return this.SendAndWait(null); }

            /// <summary>
            /// The lock is held for the whole exchange, so only one handler's filter is installed
            /// at a time, and a second caller blocks until the first finishes.
            /// </summary>
            public bool SendAndWait(WaitHandle cancel_evt) {
                lock(owner._msgfilterSyncRoot) {
                    try {
                        // Interlocked.Exchange() is not needed for owner._msgfilter;
                        // it is always written with the message-filter lock held, as we are here.
                        owner._msgfilter = MessageFilterProc;

                        // Send the command.
                        if(!owner.SendMessage(this.message)) {
                            this.status = SendMessageWaitReplyStatus.SendFailed;
                            return false;
                        }

                        // Listen for a response.
                        bool waitresult = false;
                        if(cancel_evt != null) {
                            // Index 0 is the reply event and 1 is the cancel handle, matching the
                            // array order; WaitTimeout means neither fired within timeoutMs.
                            int caseidx = WaitHandle.WaitAny(new WaitHandle[] { this.evt, cancel_evt }, this.timeoutMs, false);
                            switch(caseidx) {
                            case 0: waitresult = true; break;
                            case 1: this.status = SendMessageWaitReplyStatus.Canceled; break;
                            case WaitHandle.WaitTimeout: this.status = SendMessageWaitReplyStatus.TimedOut; break;
                            default:
                                owner.log.LogMessage(MsrLogLevel.Warning, "SendMessageWaitReplyHelper: Unexpected response from WaitHandle.WaitAny: {0}", caseidx);
                                this.status = SendMessageWaitReplyStatus.UnknownError;
                                break;
                            }
                        }
                        else {
                            waitresult = this.evt.WaitOne(this.timeoutMs, false);
                            if(!waitresult)
                                this.status = SendMessageWaitReplyStatus.TimedOut;
                        }

                        // A failed wait can still be a success if the filter latched alive just
                        // after the timeout: DestroyEvent then sees wasAlive 0, waits for the Set
                        // and returns true, and the stored Response is reported as Success.
                        if(waitresult || this.DestroyEvent()) {
                            this.status = SendMessageWaitReplyStatus.Success;     /* Overrides successful values for any failure status */
                            return true;
                        }

                        // Keeps a false return from reporting NoData as its status.
                        if(this.status == SendMessageWaitReplyStatus.NoData)
                            this.status = SendMessageWaitReplyStatus.UnknownError;

                        return false;
                    }
                    finally {
                        // Stop handling incoming messages.
                        owner._msgfilter = null;

                        // If the handler is running, wait for it to stop, to prevent cleanup races.
                        this.DestroyEvent();
                    }
                }
            }

            /// <summary>
            /// Returns true only when the filter had already latched alive to 0, after waiting for
            /// its Set so the event is not closed under it. The exchange on evt lets only one
            /// caller close the event; later calls find null and return false, as the call in
            /// SendAndWait's finally block does after a success.
            /// </summary>
            private bool DestroyEvent() {
                if(this.evt == null)
                    return false;

                bool res = false;

                // If the handler has already latched this.alive to "no" (0), it signals the event,
                // so wait for that before closing it.
                int wasAlive = Interlocked.Exchange(ref this.alive, 0);

                ManualResetEvent mre = Interlocked.Exchange(ref this.evt, null);
                if(mre != null) {
                    if(wasAlive == 0)
                        res = mre.WaitOne();
                    mre.Close();
                }

                return res;
            }
        }

		public sealed class MetadataConfiguration {
			public int RecordFormat;
			public int ConfigVersion;
			public String Description;
			public String ScriptVersion;
		}

		public sealed class InitConfiguration {
			public int RecordFormat;
			public CpxScriptCommand[] InitScript;
		}

		public sealed class IdleConfiguration {
			public int RecordFormat;
			public CpxScriptCommand[] IdleScript;
		}

		public sealed class ReadConfiguration {
			public int RecordFormat;
			public ReadOperationMode Mode;
			public int RetryLimit;
			public CpxScriptCommand[] TryScript;
			public CpxScriptCommand[] RetryScript;
			public CpxScriptCommand[] RequireInsertScript;
			public CpxScriptCommand[] FailScript;
			public CpxScriptCommand[] SuccessScript;
			public CpxScriptCommand[] ClessFallbackScript;
			public CpxScriptCommand[] FallbackScript;
			public CpxScriptCommand[] EmvStartScript;
		}

		public sealed class CompletionConfiguration {
			public int RecordFormat;
			public CpxScriptCommand[] ApprovalScript;
			public CpxScriptCommand[] PartialScript;
			public CpxScriptCommand[] DeclineScript;
		}

		// Define the types that we use internally to look things up.

		// Describes what the card can do; represents a card brand.
		public sealed class CardTypeDefinition {
			public String TypeName;
			public String CardTypeCode;

			public CardTypeFlags Flags;
			/// <summary>
			/// True whenever the Interac bit is set, whatever other flags are present.
			/// </summary>
			public bool InteracCard { get { return (Flags & CardTypeFlags.Interac) == CardTypeFlags.Interac; } }
		}

		// Describes the BIN range for a particular card brand, and how to behave for that range.
		public sealed class BinMapEntry {
			public String BinStart, BinEnd, ServiceCode;
			public CardTypeDefinition CardType;

			public ChipMode ChipMode;

			public BinMapEntry() { }

			/// <summary>
			/// cardType is required because InteracCard dereferences it; an entry made with the
			/// parameterless constructor has a null CardType, and InteracCard then throws
			/// NullReferenceException.
			/// </summary>
			public BinMapEntry(String binStart, String binEnd, String serviceCode, CardTypeDefinition cardType, ChipMode chipMode) {
				if(cardType == null)
					throw new ArgumentNullException("cardType");

				this.BinStart = binStart;
				this.BinEnd = binEnd;
				this.ServiceCode = serviceCode;
				this.CardType = cardType;
				this.ChipMode = chipMode;
			}

			/// <summary>
			/// True only for ChipMode.ChipCard; any other mode returns false.
			/// </summary>
			public bool RequireChip { get { return this.ChipMode == ChipMode.ChipCard; } }

			public bool InteracCard { get { return CardType.InteracCard; } }
		}

		// A lookup table that maps a BIN to one of the card brands that we use internally.
		public sealed class BinMapTable {
			public int RecordFormat;
			public BinMapEntry[] Entries;
		}

		public sealed class DeviceConfiguration {
			public MetadataConfiguration Meta;
			public InitConfiguration Init;
			public IdleConfiguration Idle;
			public ReadConfiguration Read;
			public CompletionConfiguration Completion;
			public BinMapTable BinMap;
			/// <summary>
			/// Keyed by language id, then by string key; ResolveString treats language 0 as the
			/// fallback language.
			/// </summary>
			public Dictionary<int, Dictionary<String, String>> StringTable;

			public ZalroNo.ConfigObject B2ConfigObject;

			public CpxRegisteredPrompt[] SecurePrompts;

			public bool PesterForCardRemoval = true;
			public MacCalculatorType MacCalculatorType;
			public HostSupporType HostSupportType;

			// ---- INTERNAL STATE ------
			internal Dictionary<String, CpxEngineScript> Scripts = new Dictionary<String, CpxEngineScript>(StringComparer.OrdinalIgnoreCase);
			/// <summary>
			/// Both script and card-type lookups ignore the case of the name.
			/// </summary>
			internal Dictionary<String, CardTypeDefinition> CardTypes = new Dictionary<String, CardTypeDefinition>(StringComparer.OrdinalIgnoreCase);

			/// <summary>
			/// The first ten characters are the RID (shorter input throws). The first RID with
			/// exactly that value is searched, and the first AID that is a prefix of the input wins
			/// if it allows partial selection or matches the full length. For "A0000000031010", a
			/// configured "A000000003" matches only with EnablePartialSelection. The search stops
			/// at the first matching RID even when none of its AIDs match.
			/// </summary>
			internal AIDPropertiesEx GetAidInfo(string aid) {
				String rid = aid.Substring(0, 10);
				foreach(RIDProperties ridProp in B2ConfigObject.RIDList) {
					if(ridProp.RID == rid) {
						foreach(AIDPropertiesEx aIDProp in ridProp.AIDList) {
							if(aid.StartsWith(aIDProp.AID)) {
								if(aIDProp.EnablePartialSelection || aid.Length == aIDProp.AID.Length) {
									return aIDProp;
								}
							}
						}
						break;
					}
				}

				return null;
			}

			/// <summary>
			/// Linear scan where the first matching entry wins, so entry order sets priority.
			/// Bounds are inclusive ordinal string comparisons: with "400000".."499999", bin
			/// "412345" matches. A null service code is treated as "000" before SrcMatches is
			/// called.
			/// </summary>
			public BinMapEntry LookupBin(String bin, String src) {
				if(this.BinMap == null || this.BinMap.Entries == null)
					return null;

				if(src == null)
					src = "000";

				StringComparer cmp = StringComparer.Ordinal;	// String.Compare(a, b, StringComparison.Ordinal)
				foreach(BinMapEntry entry in this.BinMap.Entries) {
					if(cmp.Compare(entry.BinStart, bin) <= 0 && cmp.Compare(bin, entry.BinEnd) <= 0 && CpxMsrDevice.SrcMatches(entry.ServiceCode, src)) {
						return entry;
					}
				}
				return null;    // No match.
			}

			// Resolve a string in the string table.
			// First, try the given language id.  Fall back to the default language if this string is not available in this language.
			// The default language is usually English.
			public String ResolveString(int languageId, String key, String defaultValue) {
				// The fallback is decided per key, so a partly translated language returns its own
				// strings where present and language 0 strings elsewhere. A null key throws
				// ArgumentNullException from TryGetValue.
				if(this.StringTable == null)
					return defaultValue;

				String val;
				Dictionary<String, String> langTbl;

				// First, see if we have the current language.
				if(this.StringTable.TryGetValue(languageId, out langTbl) && langTbl.TryGetValue(key, out val))
					return val;

				// Try the default language.
				if(this.StringTable.TryGetValue(0, out langTbl) && langTbl.TryGetValue(key, out val))
					return val;

				return defaultValue;
			}

			/// <summary>
			/// The table and each language's dictionary are created on first use; adding an
			/// existing key again overwrites its value.
			/// </summary>
			public void AddString(int languageId, String key, String value) {
				if(this.StringTable == null)
					this.StringTable = new Dictionary<int, Dictionary<string, string>>();

				Dictionary<String, String> langTbl;
				if(!this.StringTable.TryGetValue(languageId, out langTbl)) {
					this.StringTable[languageId] = langTbl = new Dictionary<String, String>();
				}
				langTbl[key] = value;
			}
		}

		/// <summary>
		/// Command holds fixed text; the work happens in SelfExecute, which hands the captured host
		/// response to the owner's DoProcessAuthResponse and returns its result.
		/// </summary>
		private class ProcessAuthResponseCommand : CpxScriptCommand {
			private readonly HostResponseData _hrd;

			public ProcessAuthResponseCommand(HostResponseData hrd) {
				this._hrd = hrd;
				this.Command = "ProcessAuthResponse()";
			}

			internal override bool CanSelfExecute { get { return true; } }

			internal override bool SelfExecute(IScriptCommandApi api) {
				return api.Owner.DoProcessAuthResponse(api, _hrd);
			}
		}

        // Results of scanner 6I parsing
        private class Parse6IResult {
            public readonly TeliumSredData sredData;
            public readonly MsrInputEventFields evtFields;
            public Parse6IResult(TeliumSredData sredData, MsrInputEventFields evtFields) {
                if(sredData == null) throw new ArgumentNullException("sredData");
                // evtFields may be null only when sredData.Success is false.
                if(sredData.Success && evtFields == null) throw new ArgumentNullException("evtFields");
                this.sredData = sredData; this.evtFields = evtFields;
            }
        }

		// Application list elements from EMV ProcessTransaction
		private class ApplicationListEntry {
			public readonly String RawDescriptor;
			public readonly String AID;
			public readonly String Name;

			/// <summary>
			/// Splits at the first newline into name and AID: "VISA CREDIT\nA0000000031010" gives
			/// Name "VISA CREDIT" and AID "A0000000031010"; without a newline both equal the raw
			/// text. RawDescriptor is kept unchanged and sent back in the selection reply.
			/// </summary>
			public ApplicationListEntry(String rawEntry) {
				this.RawDescriptor = rawEntry;

				int iSep = rawEntry.IndexOf('\n');
				if(iSep >= 0) {
					Name = rawEntry.Substring(0, iSep);
					AID = rawEntry.Substring(iSep + 1);
				}
				else {
					AID = rawEntry;
					Name = AID;
				}
			}
		}

		private class EmvSelectApplicationReplyCommand : CpxScriptCommand {
			private readonly ApplicationListEntry _entry;

			public EmvSelectApplicationReplyCommand(ApplicationListEntry entry) {
				this._entry = entry;
				this.Command = String.Format("EMV_SELECT_APPLICATION({0})", entry.RawDescriptor);
			}

			internal override bool CanSelfExecute { get { return true; } }

			internal override bool SelfExecute(IScriptCommandApi api) {

				// A selected AID with no configuration throws instead of replying; the card type
				// is set before the reply is sent.
				AIDPropertiesEx proper = api.Owner._configuration.GetAidInfo(this._entry.AID);
				if(proper == null) {
					throw new Exception("Can't find config for AID " + this._entry.AID);
				}
				api.Owner.SetCardType(proper.CardType, proper);

				// Never fall back here, as we have parsed and committed to a card type.
				return api.Owner.SendEmvAsyncReply(VegaEmvService.EMV_SELECT_APPLICATION, VegaEmvReason.APPLICATION_SELECTED, _entry.RawDescriptor, true);
			}
		}

		private class EmvAppSelectionManager : ScriptEngineHelperBase {
			private readonly List<ApplicationListEntry> _applist;
			private CpxEngineScript _engineScript;

			public EmvAppSelectionManager(CpxMsrDevice owner, List<ApplicationListEntry> applist) : base(owner) {
				this._applist = applist;
			}

			/// <summary>
			/// The script is built once and cached. Names are listed in applist order, so the index
			/// of the chosen item maps straight back to applist; the prompt uses the terminal's
			/// StandardEntryTimeout.
			/// </summary>
			public CpxEngineScript CreateEngineScript() {
				// Instead of simply using this._applist in the handler,
				// take a local copy to make sure we're using the same instance in both locations.
				List<ApplicationListEntry> applist = this._applist;

				if(_engineScript != null)
					return _engineScript;

				// Build app name list.
				String[] apps = new String[applist.Count];
				for(int i = 0; i < applist.Count; ++i)
					apps[i] = applist[i].Name;
				String cmd = BuildCpx6CScrollSelect(GetCpxText(ZalroNo.Message.PINPadMessageID.SELECT_APP), apps, _configuration.B2ConfigObject.Terminal.StandardEntryTimeout);

				CpxEngineScript script = new CpxEngineScript("HandleEmvSelectApplication_Prompt", InputHandler, new CpxScriptCommand[] { new CpxScriptCommand(cmd, -1) });

				return _engineScript = script;
			}

			/// <summary>
			/// Timer expiry cancels the device command and ends the payment with Timeout. A 6C
			/// reply of ListSelect1 + i selects applist[i]; for example ListSelect1 + 2 tail-calls
			/// the reply script for the third entry. Both a cancel key and a Timeout input end the
			/// payment as UserCancel, and any other value ends it as InternalError. All other
			/// messages leave result unchanged.
			/// </summary>
			private void InputHandler(IMessageHandlerApi engine, CpxMessage message, ref CpxMessageResult result) {
				if(message.MessageType == CpxMessageType.TimerExpired) {
					_owner.CancelCurrentCommand();
					TerminatePayment(CreateCancelResult(MsrLib.PaymentCancelReason.Timeout, "Timeout during application prompt"));
				}
				else if(message.MessageType == CpxMessageType.StandardMessage && Is6CResponse(message.Data)) {
					List<ApplicationListEntry> applist = this._applist;
					CpxInputType key = ParseCpx6CScrollSelectResponse(message.Data);
					if(key >= CpxInputType.ListSelect1 && key < CpxInputType.ListSelect1 + applist.Count) {
						int iApp = (int)key - (int)CpxInputType.ListSelect1;
						result = CpxMessageResult.TailCall(CreateReplyScript(applist[iApp]));
					}
					else if(key == CpxInputType.KeyCancel || key == CpxInputType.Timeout) {
						TerminatePayment(CreateCancelResult(MsrLib.PaymentCancelReason.UserCancel, "SELECT_APPLICATION list result " + key.ToString()));
					}
					else {
						TerminatePayment(CreateFailureResult(OldMsrEventType.InternalError, "SELECT_APPLICATION list result " + key.ToString()));
					}
				}
			}

			public static CpxEngineScript CreateReplyScript(ApplicationListEntry entry) {
				return new CpxEngineScript("HandleEmvSelectApplication_Reply", null, new CpxScriptCommand[] { new EmvSelectApplicationReplyCommand(entry) });
			}
		}

		private class GenericEmvReplyScriptCommand : CpxScriptCommand {
			private VegaEmvService _service;
			private VegaEmvReason _reason;
			private byte[] _data;
			private bool _fallbackIfFailed;

			/// <summary>
			/// Command text follows the pattern "EMVREPLY.&lt;service&gt;(&lt;reason&gt;, 0x&lt;hex
			/// data&gt;)", with the hex part only when data is not null. Sending waits until
			/// SelfExecute.
			/// </summary>
			public GenericEmvReplyScriptCommand(VegaEmvService service, VegaEmvReason reason, byte[] data, bool fallbackIfFailed, int duration) {
				this.Duration = duration;
				this._service = service;
				this._reason = reason;
				this._data = data;
				this._fallbackIfFailed = fallbackIfFailed;

				StringBuilder sb = new StringBuilder();
				sb.Append("EMVREPLY.").Append(service.ToString()).Append('(').Append(reason.ToString());
				if(data != null) {
					sb.Append(", 0x");
					HexUtil.HexFromBytes(sb, data, 0, data.Length);
				}
				sb.Append(')');
				this.Command = sb.ToString();
			}

			internal override bool CanSelfExecute { get { return true; } }

			internal override bool SelfExecute(IScriptCommandApi api) {
				return api.Owner.SendEmvAsyncReply(this._service, this._reason, this._data, this._fallbackIfFailed);
			}
		}

		// A message delivered to the script engine: a standard reply, an EMV message, or an engine event.
		internal sealed class CpxMessage {
			public readonly CpxMessageType MessageType;
			public readonly byte[] Data;
			public readonly CpxEmvSyncMessage SyncMessage;
			public readonly CpxEmvAsyncMessage AsyncMessage;

			public CpxMessage(CpxMessageType type, byte[] data, CpxEmvSyncMessage syncMessage, CpxEmvAsyncMessage asyncMessage) {
				this.MessageType = type;
				this.Data = data;
				this.SyncMessage = syncMessage;
				this.AsyncMessage = asyncMessage;
			}

			public static CpxMessage CreateStandard(byte[] data) {
				return new CpxMessage(CpxMessageType.StandardMessage, data, null, null);
			}

			public static CpxMessage CreateEmvSync(CpxEmvSyncMessage msg) {
				return new CpxMessage(CpxMessageType.EmvSyncMessage, null, msg, null);
			}

			public static CpxMessage CreateEmvAsync(CpxEmvAsyncMessage msg) {
				return new CpxMessage(CpxMessageType.EmvAsyncMessage, null, null, msg);
			}

			/// <summary>
			/// A standard reply is named by its first two ASCII bytes, so data starting "6C" gives
			/// "6C.x reply". For EMV_CALL_BACK, Reason is shown as a VegaEmvStep. Status appears
			/// only when non-zero. Missing payloads fall back to the MessageType name.
			/// </summary>
			public String DescribeMessage() {
				switch(this.MessageType) {
				case CpxMessageType.StandardMessage:
					if(this.Data != null && this.Data.Length >= 2)
						return System.Text.Encoding.ASCII.GetString(this.Data, 0, 2) + ".x reply";
					break;

				case CpxMessageType.EmvSyncMessage:
					if(this.SyncMessage != null)
						return "VEGA " + this.SyncMessage.Function.ToString() + " reply";
					break;

				case CpxMessageType.EmvAsyncMessage:
					if(this.AsyncMessage != null) {
						StringBuilder sb = new StringBuilder();
						sb.Append("VEGA Async ").Append(this.AsyncMessage.Service.ToString()).Append(' ');
						if(this.AsyncMessage.Service == VegaEmvService.EMV_CALL_BACK)
							sb.Append("Step=").Append(((VegaEmvStep)this.AsyncMessage.Reason).ToString());
						else
							sb.Append("Reason=").Append(this.AsyncMessage.Reason.ToString());

						if(this.AsyncMessage.Status != 0)
							sb.Append(" [Status=").Append(this.AsyncMessage.Status.ToString()).Append(']');

						return sb.ToString();
					}
					break;
				}

				return this.MessageType.ToString();
			}

			/// <summary>
			/// These events carry no payload and every field is readonly, so one shared instance of
			/// each is reused.
			/// </summary>
			public static readonly CpxMessage TimerExpired = new CpxMessage(CpxMessageType.TimerExpired, null, null, null);
			public static readonly CpxMessage SubroutineCancel = new CpxMessage(CpxMessageType.SubroutineCancel, null, null, null);
		}

		// What the script engine should do after a message handler has seen a message.
		internal struct CpxMessageResult {
			public readonly CpxMessageResultAction Action;
			public readonly CpxEngineScript Subroutine;

			public CpxMessageResult(CpxMessageResultAction action) {
				this.Action = action;
				this.Subroutine = null;
			}

			public CpxMessageResult(CpxMessageResultAction action, CpxEngineScript subroutine) {
				this.Action = action;
				this.Subroutine = subroutine;
			}

			/// <summary>
			/// Each property builds a new value; Subroutine is set only by CallSubroutine and
			/// TailCall.
			/// </summary>
			public static CpxMessageResult Handled { get { return new CpxMessageResult(CpxMessageResultAction.MessageHandled, null); } }
			public static CpxMessageResult DeferProcessing { get { return new CpxMessageResult(CpxMessageResultAction.DeferProcessing, null); } }
			public static CpxMessageResult ResumeScript { get { return new CpxMessageResult(CpxMessageResultAction.ResumeScript, null); } }
			public static CpxMessageResult Unhandled { get { return new CpxMessageResult(CpxMessageResultAction.Unhandled, null); } }
			public static CpxMessageResult StopScript { get { return new CpxMessageResult(CpxMessageResultAction.StopScript, null); } }
			public static CpxMessageResult AbortScript { get { return new CpxMessageResult(CpxMessageResultAction.AbortScript, null); } }

			public static CpxMessageResult CallSubroutine(CpxEngineScript subroutine) {
				return new CpxMessageResult(CpxMessageResultAction.CallSubroutine, subroutine);
			}

			public static CpxMessageResult TailCall(CpxEngineScript subroutine) {
				return new CpxMessageResult(CpxMessageResultAction.TailCall, subroutine);
			}
		}

		// A named list of commands, with an optional handler for the messages received while it runs.
		internal sealed class CpxEngineScript {
			public readonly String ScriptName;
			public readonly CpxEngineMessageHandler MessageHandler;
			public readonly CpxScriptCommand[] Commands;

			/// <summary>
			/// params allows commands to be listed inline; handler may be null, as
			/// CreateReplyScript passes.
			/// </summary>
			public CpxEngineScript(String scriptName, CpxEngineMessageHandler handler, params CpxScriptCommand[] commands) {
				this.ScriptName = scriptName;
				this.MessageHandler = handler;
				this.Commands = commands;
			}
		}

		private sealed partial class CpxEngine : IDisposable, IMessageHandlerApi, IScriptCommandApi {
			private Stack<SubroutineState> _callStack;
			private readonly CpxMsrDevice _owner;
			private readonly ManualResetEvent _shutdownSignal;
			private readonly Mutex _deviceLock;
			private SubroutineState _currentSub;
			private readonly AutoResetEvent _bgResetSignal;
			private CpxEngineScript _newScript;
			private CpxEngineScript _newSubroutine;

			/// <summary>
			/// The flag belongs to the current subroutine, so each call-stack level keeps its own
			/// timer state; _currentSub must be non-null whenever it is read or written.
			/// </summary>
			private bool _timerSet {
				get { return _currentSub.TimerSet; }
				set { _currentSub.TimerSet = value; }
			}
		}
	}

}
