using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Threading;

using JetBrains.Annotations;

using MsrLib;
using MsrLib.Garlerix;
using MsrLib.Logging;
using MsrLib.Rba;

using RbaLib;

namespace MelraRo
{
  internal class GarlerixMsrDevice
    : MsrDeviceDriverBase
  {
    #region Constants

    static readonly Encoding TextEncoding;
    private const int InitialTimeout = 5000;
    private const int DefaultTimeout = 5000;
    private readonly GarlerixCommManager dev;
    private readonly string devpath;

    // Form names
    private const String GarlerixForm_CardRead = "cardread";
    private const String GarlerixForm_InsertSwipeTap = "EMV_InsertCard";
    private const String GarlerixForm_Idle = "idle";
    private const String GarlerixForm_LaneClosed = "laneclosed";
    private const String GarlerixForm_Busy = "busy";
    private const String GarlerixForm_CardType = "cardtype";

    // Variable names
    private const String GarlerixVar_prompt = "prompt";
    private const String GarlerixVar_busyMode = "busyMode";

    // FormEntry (sensitive) data variables
    private const String Event_FormEntry_data = "fedata";
    private const String Event_FormEntry_sensitiveData = "sfedata";
    private const String Event_FormEntry_cancel = "fecancel";
    private const String GarlerixVar_FormEntry_data = "data";

    // Card reader event variables
    private const String Var_cardType = "cardType";
    private const String Var_binName = "BIN.Name";
    private const String Event_cancel = "cancel";
    private const String Event_idle = "idle";
    private const String Event_transwipe = "tswipe";
    private const String Event_readswipe = "rswipe";
    private const String Event_authorize = "authorize";
    private const String Event_trans_signature = "tsig";
    private const String GarlerixVar_event = "event";
    private const String Var_serviceCode = "ServiceCode";

    // Control variables
    private const String GarlerixVar_SmartCardATR = "SmartCardATR";
    private const String GarlerixVar_begintrans = "gc:begintrans";
    private const String GarlerixVar_cleartrans = "gc:cleartrans";
    private const String CLEAR_TRANS_VALUE = "1";
    private const String GarlerixVar_debit_aid_list = "debit_aid_list";

    // Encryption variables
    private const String GarlerixVar_e2eEncType = "e2eEncType";
    private const String GarlerixVar_maskAccountNumber = "maskAccountNumber";
    private const String GarlerixVar_entryMode = "entryMode";

    // EMV variables
    private const String GarlerixVar_EmvStatus = "Emv.Status";
    private const String GarlerixVar_message = "message";
    private const String GarlerixVar_next_form = "next_form";
    private const String GarlerixVar_cancel_form = "cancel_form";
    private const String GarlerixVar_back_form = "back_form";
    private const String GarlerixVar_EmvStep = "Emv.Step";
    private const String GarlerixVar_Emvprompt1 = "Emv.prompt1";
    private const String EmvStep_StartEmv = "StartEmv";
    private const String EmvStep_ContinueEmv = "ContinueEmv";
    private const String EmvStep_RemoveCard = "RemoveCard";
    private const String EmvStep_CompleteEmv = "CompleteEmv";
    private const String EmvStep_CLMSD = "CLMSD";
    private const String EmvStep_CLEMV = "CLEMV";

    // EMV tag variables
    private const String GarlerixVar_EmvTag_SignatureRequired = "EMV.Tag.EQ26";
    private const String GarlerixVar_EmvTag_TerminalActionCodes = "EMV.Tag.EQ05";
    private const String GarlerixVar_EmvTag_EmvAutomationFlags = "EMV.Tag.EQ07";
    private const String GarlerixVar_EmvTag_EmvTagEncrypted57 = "EMV.Tag.Encrypted.57";

    // EMV amount tag formatting
    private const int AmountDecimals = 2;
    private const int AmountTagLength = 12;

    // Signature variable names
    private const String GarlerixVar_sig = "sig";

    // generic message segments
    private const byte FS = 0x1c;
    private const char FSc = (char)FS;
    private const string FSs = "\x1c";
    // v commands:
    static readonly byte[] GetIdentity_v_request;
    const int GV_STATUS_SUCCESS = '0'; // GV_STATUS_SUCCESS (0x30)

    public const int IOCTL_GARLERIX_WRITE_FILE = 0x00C1000A;
    public const int IOCTL_GARLERIX_WRITE_PACKAGE = 0x00C1004A;
    public const int IOCTL_GARLERIX_RESTART_OS = 0x00C1004E;

    #endregion

    #region Initialization

    static GarlerixMsrDevice()
    {
      TextEncoding = GarlerixData.TextEncoding;
      GetIdentity_v_request = Begin_v()
        .GetVariable("TerminalType")
        .GetVariable("SerialNumber")
        .GetVariable(GarlerixVar_debit_aid_list)
        .ToByteArray();
    }

    public GarlerixMsrDevice(GarlerixMsrDeviceCreateParams fpecp, MsrDeviceCreateParams cp)
      : base(cp)
    {
      fpecp.Device.Disconnected += devobj_Disconnected;
      devpath = fpecp.Device.DevicePath;
      dev = new GarlerixCommManager(fpecp.Device, fpecp.Pump, logShim);
    }

    private void devobj_Disconnected(object sender, EventArgs e)
    {
      OnDeviceRemoved();
    }

    #region Message handlers

    static bool IsTReply(byte[] b)
    {
      return b.Length > 0 && b[0] == 'T';
    }

    static bool IsFReply(byte[] b)
    {
      return b.Length > 0 && b[0] == 'F';
    }

    static bool IsGetVariableReply(byte[] b)
    {
      if (b.Length == 0 || b[0] != 'v')
      {
        return false;
      }
      PosPortalMessageData ppmd = PosPortalMessageData.Parse(b);
      if (ppmd.EventClass != default(PosPortalEventClass))
      {
        return false;
      }
      foreach (FormData fd in ppmd.RawData)
      {
        if (fd.Type != FormDataType.GetVariable)
        {
          return false;
        }
      }
      return true;
    }

    #endregion

    public override void PreInitialize()
    {
      dev.StartReading(ProcessReceivedMessage);
      LogMessage(MsrLogLevel.Verbose, "Trying to attach to GARLERIX device: {0}", DevicePath);
      byte[] b = SendMessageWaitReply("T", IsTReply, DefaultTimeout);

      if (b == null || b.Length != 2)
      {
        LogMessage(MsrLogLevel.Error, "PreInitialize(): Device did not respond to 'T' command");
        throw new MsrFailureException("Device not responding to commands");
      }
      // Save the terminalType code received so that later we can retrieve specific information
      // as needed.
      _terminalTypeCode = (char) b[1];

      SendMessage("G" + FSs + "PS975");
    }

    private char _terminalTypeCode;

    private static string GetTerminalTypeName(char ch)
    {
      switch (ch)
      {
        case '5':
          return "ICE_5K";
        case '6':
          return "ICE_6K";
        case '7':
          return "L4100";
        case 'C':
          return "L4100g";
        case 'A':
          return "L4200";
        case 'B':
          return "L4250";
        case 'D':
          return "M4100";
        case 'F':
          return "L4150";
        case 'G':
          return "L4150_PCI2";
        case 'H':
          return "L5300";
        case 'I':
          return "L5400";
        case 'J':
          return "L5200";
        case 'K':
          return "L5300_PCI3";
        case 'L':
          return "L5200_PCI3";
        default:
          return "unknown_" + ch;
      }
    }

    public override void GetIdentity(MsrDeviceProperties id)
    {
      id.Driver = "garlerix";
      byte[] result = SendMessageWaitReply(GetIdentity_v_request, IsGetVariableReply, DefaultTimeout);
      if (result == null)
      {
        throw new MsrFailureException("No response to 'v' command");
      }
      PosPortalMessageData ppmd = PosPortalMessageData.Parse(result);
      string tt = ppmd.Items["TerminalType"] ?? GetTerminalTypeName(_terminalTypeCode);
      id.AppProduct = tt;
      id.FirmwareTypeCode = "garlerix-" + tt;
      id.AppSerialNumber = ppmd.Items["SerialNumber"];
      _debit_aid_list = ppmd.Items[GarlerixVar_debit_aid_list];
    }


    private string _debit_aid_list;

    public override void Initialize(Boolean laneOpen)
    {
      Start();
      if (laneOpen)
      {
        LaneOpen();
      }
      _initialized = true;
    }

    #region GetDeviceAttributes

    private static volatile byte[] _vInformation_command;
    private static volatile Dictionary<string, MsrDeviceAttributeType> _attributeMap;

    private void GetVInformation(List<MsrDeviceAttribute> lst, IFormatProvider prov)
    {
      byte[] data = SendMessageWaitReply(GetVInformationCommand(), IsGetVariableReply, InitialTimeout + DefaultTimeout);
      if (data == null)
      {
        return;
      }
      PosPortalMessageData rsp = PosPortalMessageData.Parse(data);
      Dictionary<string, MsrDeviceAttributeType> attmap = GetAttributeMap();
      foreach (FormData fd in rsp.RawData)
      {
        if (fd.Type == FormDataType.GetVariable && fd.Status == GV_STATUS_SUCCESS)
        {
          MsrDeviceAttributeType rda;
          if (attmap.TryGetValue(fd.Name, out rda))
          {
            lst.Add(new MsrDeviceAttribute(prov, rda, fd.Value));
          }
          else
          {
            LogMessage(MsrLogLevel.Warning, "Ignoring unexpected variable in response: '{0}'", fd.Name);
          }
        }
      }
    }

    /// <summary>
    /// Gets the 'V' information command. (fetches interesting data) (cached)
    /// </summary>
    /// <returns></returns>
    private static byte[] GetVInformationCommand()
    {
      byte[] lzVInfoRequest = _vInformation_command;
      if (lzVInfoRequest == null)
      {
        PosPortalMessageBuilder cmd = Begin_v();
        cmd.GetVariable("ApplicationVersion");
        cmd.GetVariable("AppName");
        cmd.GetVariable("CTLS_Status");
        cmd.GetVariable("CurrentForm");
        cmd.GetVariable("EMV.LegacyMSD");
        cmd.GetVariable("EMVL2LibVersion");
        cmd.GetVariable("FirmwareID");
        cmd.GetVariable("IntelliHeadMSR.SN");
        cmd.GetVariable("IsStylusAttached");
        cmd.GetVariable("LCDBrightnessLevel");
        cmd.GetVariable("MCUVersion");
        cmd.GetVariable("Memory.microSD.Available");
        cmd.GetVariable("Memory.microSD.Total");
        cmd.GetVariable("Memory.NAND.Available");
        cmd.GetVariable("Memory.NAND.Total");
        cmd.GetVariable("Memory.SDRAM.Total");
        cmd.GetVariable("OSVersion");
        cmd.GetVariable("PLVersion");
        cmd.GetVariable("RB2Version");
        cmd.GetVariable("SerialNumber");
        cmd.GetVariable("SREDMode");
        cmd.GetVariable("system.encMaxPacketSize");
        cmd.GetVariable("system.maxpacketsize");
        cmd.GetVariable("TerminalType");
        cmd.GetVariable("VolumeLevel");
        lzVInfoRequest = cmd.ToByteArray();
        _vInformation_command = lzVInfoRequest;
      }
      return lzVInfoRequest;
    }

    private static Dictionary<string, MsrDeviceAttributeType> GetAttributeMap()
    {
      Dictionary<string, MsrDeviceAttributeType> dt = _attributeMap;
      if (dt == null)
      {
        dt = CreateAttributeMap();
        _attributeMap = dt;
      }
      return dt;
    }

    private static Dictionary<string, MsrDeviceAttributeType> CreateAttributeMap()
    {
      var dt = new Dictionary<string, MsrDeviceAttributeType>(25)
               {
                 {"ApplicationVersion", MsrDeviceAttribute.AppVersion},
                 {"AppName", MsrDeviceAttribute.AppName},
                 {"CTLS_Status", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "CTLS_Status")},
                 {"CurrentForm", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "CurrentForm")},
                 {"EMV.LegacyMSD", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "EMV.LegacyMSD")},
                 {"EMVL2LibVersion", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "EMVL2LibVersion")},
                 {
                   "FirmwareID",
                   new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "FirmwareID")
                 },
                 {"IntelliHeadMSR.SN", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "IntelliHeadMSR.SN")},
                 {"IsStylusAttached", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "IsStylusAttached")},
                 {
                   "LCDBrightnessLevel",
                   new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "LCDBrightnessLevel")
                 },
                 {"MCUVersion", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "MCUVersion")},
                 {
                   "Memory.microSD.Available",
                   new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "Memory.microSD.Available")
                 },
                 {
                   "Memory.microSD.Total",
                   new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "Memory.microSD.Total")
                 },
                 {
                   "Memory.NAND.Available",
                   new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "Memory.NAND.Available")
                 },
                 {
                   "Memory.NAND.Total",
                   new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "Memory.NAND.Total")
                 },
                 {
                   "Memory.SDRAM.Total",
                   new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "Memory.SDRAM.Total")
                 },
                 {"OSVersion", MsrDeviceAttribute.OsVersion},
                 {"PLVersion", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "PLVersion")},
                 {"RB2Version", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "RB2Version")},
                 {"SerialNumber", MsrDeviceAttribute.SerialNumber},
                 {"SREDMode", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Configuration, "SREDMode")},
                 {
                   "system.encMaxPacketSize",
                   new MsrDeviceAttributeType(MsrDeviceAttributeClass.Configuration, "system.encMaxPacketSize")
                 },
                 {
                   "system.maxpacketsize",
                   new MsrDeviceAttributeType(MsrDeviceAttributeClass.Configuration, "system.maxpacketsize")
                 },
                 {"TerminalType", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Device, "TerminalType")},
                 {"VolumeLevel", new MsrDeviceAttributeType(MsrDeviceAttributeClass.Status, "VolumeLevel")}
               };
      return dt;
    }

    public override MsrDeviceAttribute[] GetDeviceAttributes(IFormatProvider formatProvider, int diagnosticLevel)
    {
      List<MsrDeviceAttribute> lst = new List<MsrDeviceAttribute>();
      try
      {
        GetVInformation(lst, formatProvider);
      }
      catch (Exception ex)
      {
        LogMessage(MsrLogLevel.Warning, "Ignoring exception while fetching v data: {0}", ex);
      }
      return lst.ToArray();
    }

    #endregion

    public override void Reboot()
    {
      PosPortalMessageBuilder mb = Begin_v();
      mb.SetVariable("gc:shutdown", "1");
      SendMessage(mb.ToByteArray());
    }

    public override MsrDeviceFeatureStatus GetFeatureStatus(MsrDeviceFeature feature)
    {
      switch (feature)
      {
        case MsrDeviceFeature.AlphaInput:
          return MsrDeviceFeatureStatus.NotSupported;
        case MsrDeviceFeature.CardRead:
          return MsrDeviceFeatureStatus.NotSupported;
        case MsrDeviceFeature.NumericInput:
          return MsrDeviceFeatureStatus.Supported;
        case MsrDeviceFeature.SigCap:
          return MsrDeviceFeatureStatus.Supported;
        case MsrDeviceFeature.UnsolicitedReads:
          return MsrDeviceFeatureStatus.NotSupported;
        default:
          return MsrDeviceFeatureStatus.Unknown;
      }
    }

    public override String DevicePath
    {
      get
      {
        return devpath;
      }
    }

    public override Boolean KeysNeeded
    {
      get
      {
        return false;
      }
    }

    protected override bool LoadKeys(HostResponseData result)
    {
      throw new NotSupportedException();
    }

    protected override bool BeginKeyExchange(bool force)
    {
      throw new NotSupportedException();
    }

    protected override void OnLaneOpenChanged(bool isOpen)
    {
      if (isOpen)
      {
        LaneOpen();
      }
      else
      {
        LaneClosed();
      }
    }

    public override void Dispose()
    {
      _syncReply_event.Close();
      dev.Dispose();
      base.Dispose();
    }

    #endregion

    #region Send / receive messages

    #region Synchronous command/reply

    enum SyncReplyRepeat
    {
      OneShot,
      Repeat
    }

    private object _syncReply_syncRoot { get { return _syncReply_event; } }
    [CanBeNull] private Predicate<byte[]> _syncReply_match;
    [CanBeNull] private byte[] _syncReply_reply;
    private readonly ManualResetEvent _syncReply_event = new ManualResetEvent(false);
    private bool _oneShot;

    private void SetSyncReplyPredicate(Predicate<byte[]> pred, SyncReplyRepeat repeat)
    {
      _syncReply_event.Reset();
      _syncReply_match = pred;
      _oneShot = repeat == SyncReplyRepeat.OneShot;
      dev.SynchronousHandler = SyncReplyHandler;
    }

    private bool SyncReplyHandler(byte[] message)
    {
      Predicate<byte[]> pred = _syncReply_match;
      if (pred != null)
      {
        if (pred(message))
        {
          _syncReply_reply = message;
          _syncReply_event.Set();
          if (_oneShot)
          {
            dev.SynchronousHandler = null;
          }
        }
      }
      return false;
    }

    private byte[] SendMessageWaitReply(String message, Predicate<byte[]> replyFilter)
    {
      return SendMessageWaitReply(message, replyFilter, DefaultTimeout);
    }

    private byte[] SendMessageWaitReply(String message, Predicate<byte[]> replyFilter, int timeoutMs)
    {
      byte[] messageBytes = TextEncoding.GetBytes(message);
      return SendMessageWaitReply(messageBytes, replyFilter, timeoutMs);
    }

    private byte[] SendMessageWaitReply(byte[] message, Predicate<byte[]> replyFilter, int timeoutMs)
    {
      lock (_syncReply_syncRoot)
      {
        _syncReply_reply = null;
        SetSyncReplyPredicate(replyFilter, SyncReplyRepeat.OneShot);
        if (!SendMessage(message))
        {
          return null;
        }
        _syncReply_event.WaitOne(timeoutMs);
        dev.SynchronousHandler = null;
        return _syncReply_reply;
      }
    }

    #endregion

    #region Low Level Send / Receive

    private bool SendMessage(PosPortalMessageBuilder b)
    {
      return SendMessage(b.ToByteArray());
    }

    private bool SendMessage(String msg)
    {
      return SendMessage(msg, SendMessageOptions.None);
    }

    private bool SendMessage(byte[] msgbytes)
    {
      return SendMessage(msgbytes, SendMessageOptions.None);
    }

    private bool SendMessage(String msg, SendMessageOptions opts)
    {
      byte[] messageBytes = TextEncoding.GetBytes(msg);
      return dev.WriteMessage(messageBytes, 0, messageBytes.Length, opts);
    }

    private bool SendMessage(byte[] msgbytes, SendMessageOptions opts)
    {
      return dev.WriteMessage(msgbytes, 0, msgbytes.Length, opts);
    }

    private void ProcessReceivedMessage(byte[] message)
    {
      _rxThread = Thread.CurrentThread;

      if (message[0] == 'v')
      {
        HandlePosPortalMessage(message);
      }
      else if (message[0] == 'R')
      {
        HandleRMessage(message);
      }

      _vMessage = null;
      _curChipData = null;
      _rxThread = null;
    }

    #endregion

    #endregion

    private bool _initialized;
    private Boolean _cardInserted;
    private Thread _rxThread;
    private Boolean _goingToIdleScreen;

    #region Card insertion handling

    private void SetCardInserted()
    {
      LogMessage(MsrLogLevel.Debug1, "Setting _cardInserted to true");
      _cardInserted = true;
      _removeCardAction = RemoveCardAction.RestartTransaction;
    }

    private void SetCardRemoved()
    {
      LogMessage(MsrLogLevel.Debug1, "Setting _cardInserted to false");
      _cardInserted = false;
    }

    #endregion

    protected override void VerifyRunningFromDispatchThread()
    {
#if GSSDK_DEBUG
      if (_rxThread != Thread.CurrentThread)
      {
        throw new UnauthorizedAccessException("not on RAB dispatch thread");
      }
#endif
    }

    private void CheckMessageContext()
    {
#if GSSDK_DEBUG
      System.Diagnostics.Contracts.Contract.Ensures(_rxThread == Thread.CurrentThread, "not on GARLERIX device dispatch thread");
#endif
    }

    #region Message handling

    private PosPortalMessageData _vMessage;
    private NameValueCollection _variables;
    private GarlerixChipDataParser _curChipData;

    private void HandlePosPortalMessage(byte[] msg)
    {
      using (PosPortalMessageData ppmd = PosPortalMessageData.Parse(msg))
      {
        DoHandlePosPortalMessage(ppmd);
      }
    }

    private void DoHandlePosPortalMessage(PosPortalMessageData ppmd)
    {
      _vMessage = ppmd;

      if (_variables != null)
      {
        foreach (FormData fd in ppmd.RawData)
        {
          if (fd.Type == FormDataType.FireEvent || fd.Type == FormDataType.GetVariable)
          {
            _variables[fd.Name] = fd.Value;
          }
        }
      }

      if (ppmd.Items[GarlerixVar_SmartCardATR] != null)
      {
        SetCardInserted();
      }
      else if (ppmd.Items[GarlerixVar_EmvStep] == EmvStep_RemoveCard)
      {
        SetCardRemoved();
      }

      if (ppmd.InvalidForm)
      {
        HandleInvalidFormNotification(ppmd);
      }

      String value;
      if (ppmd.TryGetValue(Var_binName, out value))
      {
        // normalize API response to empty string if "wrong"
        _binCardType = MsrLibUtil.NullIfBlank(value);
      }
      if (ppmd.TryGetValue(Var_cardType, out value))
      {
        _cardType = value;
      }

      if (ppmd.HasEmvData)
      {
        _curChipData = GarlerixChipDataParser.ParseChipData(logShim, ppmd);
      }

      #region Switch on events in the message

      #region Normal POS Portal events

      if (ppmd.EventClass == PosPortalEventClass.NormalEvent)
      {
        string evt = ppmd.Items[GarlerixVar_event];
        switch (evt)
        {
          case Event_cancel:
            HandleCancel(ppmd);
            break;
          case Event_idle:
            HandleIdle(ppmd);
            break;
          case Event_transwipe:
            HandleTransSwipe(ppmd);
            break;
          case Event_authorize:
            HandleAuthorize(ppmd);
            break;
          case Event_trans_signature:
            HandleTransSig(ppmd);
            break;
          case Event_readswipe:
            HandleReadSwipe(ppmd);
            break;
          case Event_FormEntry_data:
          case Event_FormEntry_sensitiveData:
            HandleFormEntryData(ppmd);
            break;
          case Event_FormEntry_cancel:
            HandleFormEntryCancel(ppmd);
            break;
          default:
            // ignore for now
            break;
        }
      }

      #endregion

      #region EMV POS Portal events

      else if (ppmd.EventClass == PosPortalEventClass.EmvEvent)
      {
        HandleEmvEvent(ppmd);
      }
      
      #endregion

      #endregion
    }

    private void HandleCancel(PosPortalMessageData unused)
    {
      LogMessage(MsrLogLevel.Verbose, "RAISE EVENT: OperationFailed: UserCancel");
      MsrOperationEventFields fields = new MsrOperationEventFields();
      fields.NotificationType = MsrEventNotificationType.OneWay;
      fields.EventType = MsrEventType.OperationFailed;
      fields.Result = MsrOperationResult.UserCancel;
      OnOperationEvent(fields);
    }

    private void HandleIdle(PosPortalMessageData unused)
    {
      ClearTransactionData();
      LogMessage(MsrLogLevel.Verbose, "Device is now idle");
      _goingToIdleScreen = false;
      SetOperationComplete();
    }

    #endregion

    #region Command sending

    private static PosPortalMessageBuilder Begin_v()
    {
      return PosPortalMessageBuilder.Create();
    }

    private void GotoIdleScreen()
    {
      _goingToIdleScreen = true;
      GotoScreen(GarlerixForm_Idle);
    }

    private void GotoScreen(String name)
    {
      var mb = PosPortalMessageBuilder.Create();
      mb.GotoScreen(name);
      SendMessage(mb.ToByteArray());
    }

    #endregion

    #region Lane open/close

    private void Start()
    {
      LogMessage(MsrLogLevel.Verbose, "GARLERIX Starting");
      LaneClosed();
    }

    private void LaneClosed()
    {
      LogMessage(MsrLogLevel.Debug1, "GARLERIX Lane Closed");
      GotoScreen(GarlerixForm_LaneClosed);
    }

    private void LaneOpen()
    {
      LogMessage(MsrLogLevel.Debug1, "GARLERIX Lane Open");
      GotoIdleScreen();
    }

    private void SendPosPortalMessage(PosPortalMessageBuilder mb)
    {
      SendMessage(mb.ToByteArray(), SendMessageOptions.None);
    }

    #endregion

    #region Errors

    private void HandleInvalidFormNotification(PosPortalMessageData ppmd)
    {
      if (_goingToIdleScreen)
      {
        LogMessage(MsrLogLevel.Critical, "*** CRITICAL *** Got 'invalid form' notification from device while trying to go to the idle screen!");
        HandleIdle(ppmd);
      }

      else if (CurrentOperation != null)
      {
        var fields = new MsrOperationEventFields();
        fields.NotificationType = MsrEventNotificationType.OneWay;
        fields.EventType = MsrEventType.OperationFailed;
        fields.Result = MsrOperationResult.InvalidForm;
        OnOperationEvent(fields);

        // If the device transitions to the "idle" screen, we send an event and
        // stop the operation.
        GotoIdleScreen();
      }

      else
      {
        LogMessage(MsrLogLevel.Warning, "*** WARNING *** Got 'invalid form' notification from device, but I'm not currently running an operation!");
      }
    }

    #endregion

    protected override void PostToDispatchThread(DispatchType dt, Action a)
    {
      a();
    }

    protected override bool IsForcedEntryModeSupported(string entryMode)
    {
      return string.IsNullOrEmpty(entryMode);
    }

    #region Non-payment operations

    protected override void RequestRead(CardReadOptions options)
    {
      String prompt = options.Prompt;
      if (String.IsNullOrEmpty(prompt))
      {
        prompt = "{swipe}";
      }
      PosPortalMessageBuilder cmd = Begin_v();
      cmd.GotoScreen(GarlerixForm_CardRead);
      cmd.SetVariable(GarlerixVar_prompt, prompt);
      cmd.SetEmvEQTag("EQ07", "0000");
      SendMessage(cmd);
      
    }

    protected override void CancelRequestRead()
    {
      GotoIdleScreen();
    }

    private void HandleReadSwipe(PosPortalMessageData data)
    {
      RaiseCardReadEvent(data, false);
    }

    public override object Ioctl(int code, object arg)
    {
      switch (code)
      {
        case IOCTL_GARLERIX_WRITE_FILE:
          return IoctlWriteFile(arg);
        case IOCTL_GARLERIX_WRITE_PACKAGE:
          return IoctlWritePackingList(arg);
        case IOCTL_GARLERIX_RESTART_OS:
          SendMessage("@");
          return null;
        default:
          return base.Ioctl(code, arg);
      }
    }

    #endregion

    #region R (pack) command support

    private void HandleRMessage(byte[] message)
    {
      lock (_packinglist_SyncRoot)
      {
        if (_r_triggered != null)
        {
          _r_filename = TextEncoding.GetString(message, 1, message.Length - 1);
          _r_triggered.Set();
        }
      }
    }

    protected override void OnDeviceRemoved()
    {
      base.OnDeviceRemoved();
      lock (_packinglist_SyncRoot)
      {
        // release wait
        if (_r_triggered != null)
        {
          _r_triggered.Set();
        }
      }
    }

    // _packinglist_SyncRoot protects _r_filename and _r_triggered
    private readonly object _packinglist_SyncRoot = new Object();
    private string _r_filename;
    private AutoResetEvent _r_triggered;

    private object IoctlWritePackingList(object arg)
    {
      if (arg == null)
        throw new ArgumentNullException("arg");
      IGarlerixPackingListWriter pl = (IGarlerixPackingListWriter) arg;
      lock (_packinglist_SyncRoot)
      {
        if (WasDeviceRemoved)
        {
          throw new MsrDeviceDisconnectedException();
        }
        _r_filename = "PACKINGLIST";
        _r_triggered = new AutoResetEvent(false);
      }
      try
      {
        while (!WasDeviceRemoved)
        {
          IDictionary writeRequest = pl.CreateFileWriteRequest(_r_filename);
          DoFileWrite(writeRequest);
          if (!_r_triggered.WaitOne(60000)) // allow up to 60 seconds
          {
            throw new Exception("Timed out waiting for next R command");
          }
        }
        return null;
      }
      finally
      {
        lock (_packinglist_SyncRoot)
        {
          _r_triggered.Close();
          _r_triggered = null;
        }
      }
    }

    #endregion

    #region File writing

    private object IoctlWriteFile(object _arg)
    {
      IDictionary arg = (IDictionary) _arg;
      if ("PACKINGLIST".Equals((String) arg["filename"], StringComparison.OrdinalIgnoreCase))
      {
        throw new InvalidOperationException("You must use IOCTL_GARLERIX_WRITE_PACKAGE to write a packing list file");
      }
      return DoFileWrite(arg);
    }

    private class FileWriteOperation
    {
      private readonly GarlerixMsrDevice _owner;
      public bool Unpack;
      public bool DisplayProgress;
      public int ProgressDelay = 20;
      public string ProgressForm;
      public string Filename;
      public byte[] Contents;
      public int Timeout;
      public IRbaFileWriteEvents Events;
      private int _startTime;
      private int _lastProgressTime;
      private int _offset;

      public FileWriteOperation(GarlerixMsrDevice owner)
      {
        _owner = owner;
      }

      #region Logging

      public bool TraceFileWrite;

      #endregion

      #region Progress Display

      private bool ReportProgress()
      {
        IRbaFileWriteEvents evts = Events;
        if (evts != null)
        {
          RbaFileWriteStatusEventArgs args =
            new RbaFileWriteStatusEventArgs(_offset, Contents.Length);
          evts.FileWriteStatus(null, args);
          if (args.Cancel)
          {
            return true;
          }
        }
        return false;
      }

      private bool ReportProgressThrottled()
      {
        if (!DisplayProgress && Events == null)
        {
          return false;
        }
        if (Environment.TickCount - _lastProgressTime < ProgressDelay)
        {
          return false;
        }
        bool rv = ReportProgress();
        _lastProgressTime = Environment.TickCount;
        return rv;
      }

      #endregion

      /// <summary>
      /// Writes the specified file to the device.
      /// </summary>
      /// <returns></returns>
      public String SendFile()
      {
        if (Timeout <= 0)
        {
          // allow user to specify timeout, just in case
          if (Unpack)
          {
            Timeout = 180*1000;
          }
          else
          {
            Timeout = 30*1000;
          }
        }
        return DoSendFile();
      }

      private bool SendMessage(String s)
      {
        return _owner.SendMessage(s, SendMessageOptions.None);
      }

      private bool SendMessage(Byte[] b, SendMessageOptions opts)
      {
        return _owner.SendMessage(b, opts);
      }

      private void CancelFileWrite()
      {
      }

      private String DoSendFile()
      {
        SendMessageOptions traceOptions = SendMessageOptions.NoTrace;
        try
        {
          if (TraceFileWrite)
          {
            traceOptions = SendMessageOptions.None;
          }
        }
        catch (Exception)
        {
          // ignore error fetching tracing options
        }

        _startTime = _lastProgressTime = Environment.TickCount;

        if (ReportProgress())
        {
          throw new OperationCanceledException();
        }

        int seg = 1;
        byte[] output = Setup62Message(true, seg);
        if (!SendMessage(output, SendMessageOptions.None))
        {
          return null;
        }
        while (_offset < Contents.Length)
        {
          if (ReportProgressThrottled())
          {
            CancelFileWrite();
            throw new OperationCanceledException();
          }
          if (++seg > 99)
          {
            seg = 1;
          }
          output = Setup62Message(false, seg);
          if (!SendMessage(output, traceOptions))
          {
            return null;
          }
        }
        ReportProgress(); 
        return null;
      }

      private const char RecType_NewFile_OneShot = 'N';
      private const char RecType_NewFile_Start = 'Y';
      private const char RecType_Continuation = 'Y'; // initial char
      private const char RecType_Finish = 'N';
      private const int MaxPDataSize = 950;

      private byte[] Setup62Message(bool first_record, int segnum)
      {
        var bab = new ByteArrayBuilder();
        bab.EnsureCapacity(956 + Filename.Length);
        bab.Append('P');
        var idx_rtype = bab.Length;
        bab.Append(first_record ? RecType_NewFile_Start : RecType_Continuation);
        var idx_segnum = bab.Length;
        bab.Append("000"); // filled in later
        bab.Append(Filename);
        bab.Append(FS);

        int payload_size = MaxPDataSize;
        if (payload_size > Contents.Length - _offset)
        {
          payload_size = Contents.Length - _offset;
        }

        int idx_payload = bab.Length;
        bab.Append(Contents, _offset, payload_size);
        _offset += payload_size;

        int idx_end = bab.Length;
        byte[] output = bab.ToByteArray();

        if(_offset >= Contents.Length)
        {
          output[idx_rtype] = (byte) (first_record ? RecType_NewFile_OneShot : RecType_Finish);
        }

        MsrLibUtil.WriteUnpackedBcd(output, idx_segnum, idx_end - idx_payload, 3);
        return output;
      }
    }

    private object DoFileWrite(IDictionary arg)
    {
      FileWriteOperation op = new FileWriteOperation(this);
      op.Filename = (String)arg["filename"];
      op.Contents = (Byte[]) arg["contents"];
      Nullable<int> timeout = (Nullable<int>) arg["timeout"];
      if (timeout.HasValue) op.Timeout = timeout.Value;
      Nullable<int> pd = (Nullable<int>)arg["progressdelay"];
      if (pd.HasValue) op.ProgressDelay = pd.Value;
      IRbaFileWriteEvents evts = (IRbaFileWriteEvents)arg["events"];
      op.Events = evts;
      return op.SendFile();
    }

    #endregion

    #region User input and sigcap operations

    #region User input operation

    public override IMsrUserInputOperation OpenUserInputOperation(UserInputOptions options)
    {
      GarlerixUserInputOperation uiop = new GarlerixUserInputOperation(this, options);
      uiop.Initialize();
      SetCurrentOperation(uiop);
      return uiop;
    }

    class GarlerixUserInputOperation : MsrDeviceUserInputOperationBase
    {
      private readonly GarlerixMsrDevice _owner;
      private readonly UserInputOptions _options;
      private byte[] _request;
      private FormControl _fc;

      public GarlerixUserInputOperation(GarlerixMsrDevice owner, UserInputOptions options)
        : base(owner, options)
      {
        _owner = owner;
        _options = options;
      }

      protected override bool BeginOperationCore()
      {
        if (!_owner.SendMessage(_request))
        {
          return false;
        }
        return true;
      }

      public void Initialize()
      {
        _fc = GetFormControl(_options.CustomFormParameters);
        _request = BuildRequest(_options, _fc);
      }

      private static byte[] BuildRequest(UserInputOptions options, FormControl fc)
      {
        if (options.Mode == UserInputMode.Unspecified)
        {
          throw new ArgumentException("Mode is not set", "UserInputOptions.Mode");
        }

        if (options.Mode == UserInputMode.CustomForm)
        {
          return BuildFormRequest(options, fc);
        }

        throw new NotSupportedException("Unsupported mode: " + options.Mode);
      }

      private static FormControl GetFormControl(Object obj)
      {
        if (obj is FormControl)
        {
          return (FormControl)obj;
        }

        FormControl fc = new FormControl();

        if (obj == null)
        {
          return fc;
        }

        if (obj is PlaceholderValue)
        {
          fc.PlaceholderValues = new[] { (PlaceholderValue)obj };
          return fc;
        }

        if (obj is IEnumerable<PlaceholderValue>)
        {
          fc.PlaceholderValues = (IEnumerable<PlaceholderValue>)obj;
          return fc;
        }
        
        throw new NotSupportedException("Custom form form parameter object is not of a supported type");
      }

      private static byte[] BuildFormRequest(UserInputOptions options, FormControl fc)
      {
        if (String.IsNullOrEmpty(options.CustomForm))
        {
          throw new InvalidOperationException("CustomForm is not set!");
        }

        PosPortalMessageBuilder cmd = Begin_v();
        cmd.GotoScreen(options.CustomForm);

        if (fc.PlaceholderValues != null)
        {
          foreach (PlaceholderValue ph in fc.PlaceholderValues)
          {
            cmd.SetVariable(ph.Placeholder, ph.Value);
          }
        }

        return cmd.ToByteArray();
      }

      protected override void AbortOperationCore(string message)
      {
        FailOperation(MsrOperationResult.Aborted, false, message);
        if (_owner.CurrentOperation == this)
        {
          _owner.GotoIdleScreen();
        }
      }

      public void ProcessFormResponse(PosPortalMessageData ppmd)
      {
        String text;
        if (_fc.SfeEncoder != null)
        {
          var sensitiveData = new List<KeyValuePair<string, SecretString>>();
          foreach (FormData fd in ppmd.RawData)
          {
            if (fd.Type == FormDataType.FireEvent && fd.SecretValue != null)
            {
              sensitiveData.Add(new KeyValuePair<string, SecretString>(fd.Name, fd.SecretValue));
            }
          }
          text = _fc.SfeEncoder(sensitiveData);
        }
        else
        {
          text = ppmd.Items[GarlerixVar_FormEntry_data];
        }
        MsrOperationEventFields fields = new MsrOperationEventFields();
        fields.NotificationType = MsrEventNotificationType.OneWay;
        fields.EventType = MsrEventType.UserInput;
        fields.InputData = new SecuredString(text, SecurityMode.None);
        fields.Result = MsrOperationResult.Success;
        if (ppmd.Items[GarlerixVar_sig] != null)
        {
          fields.SigCapData = GarlerixSigDataParser.ParseSigCapData(ppmd.Items[GarlerixVar_sig]);
        }
        PostAsyncEvent(fields);
      }
    }

    #endregion

    #region Sigcap operation

    class GarlerixSigCapOperation : MsrDeviceOperationBase, IMsrSigCapOperation
    {
      readonly GarlerixMsrDevice device;
      readonly SigCapOptions _requestData;

      public GarlerixSigCapOperation(GarlerixMsrDevice device, SigCapOptions requestData)
        : base(device)
      {
        if (requestData == null)
          throw new ArgumentNullException("requestData");
        this.device = device;
        _requestData = requestData;
      }

      public override MsrOperationType OperationType
      {
        get { return MsrOperationType.SigCap; }
      }

      void RaiseOperationFailed(bool isComplete, MsrOperationResult result, String message)
      {
        if (result == MsrOperationResult.Unspecified)
        {
          result = MsrOperationResult.UnknownError;
        }
        FailOperation(result, isComplete, message);
      }

      protected override bool BeginOperationCore()
      {
        PosPortalMessageBuilder cmd = Begin_v();
        cmd.GotoScreen("tcsig");
        cmd.SetVariable("terms", _requestData.Prompt ?? "Please sign here.");
        device.SendMessage(cmd.ToByteArray());
        return true;
      }

      protected override void AbortOperationCore(String message)
      {
        bool isCurrent = device.CurrentOperation == this;
        FailOperation(MsrOperationResult.Aborted, !isCurrent, message);
        if (isCurrent)
        {
          device.GotoIdleScreen();
        }
      }
    }

    public override IMsrSigCapOperation OpenSigCapOperation(SigCapOptions scrd)
    {
      GarlerixSigCapOperation scrdo = new GarlerixSigCapOperation(this, scrd);
      SetCurrentOperation(scrdo);
      return scrdo;
    }

    private void HandleSigCapData(PosPortalMessageData data)
    {
      LogMessage(MsrLogLevel.Verbose, "EVENT: Sigcap data");
      GarlerixSigCapOperation op = (GarlerixSigCapOperation)(object) CurrentOperation;
      var evt = new MsrOperationEventFields();
      evt.NotificationType = MsrEventNotificationType.OneWay;
      ISigCapData sigd = GarlerixSigDataParser.ParseSigCapData(data.Items["sig"]);
      if (sigd == null)
      {
        evt.EventType = MsrEventType.OperationFailed;
        evt.Result = MsrOperationResult.DeviceError;
        evt.ErrorMessage = "NoSigData";
        LogMessage(MsrLogLevel.Error, "No sigcap data in response");
      }
      else
      {
        evt.EventType = MsrEventType.SignatureData;
        evt.Result = MsrOperationResult.Success;
        evt.SigCapData = sigd;
      }
      OnOperationEvent(evt);
    }

    #endregion

    #endregion

    #region Form entry event handling

    private void HandleFormEntryData(PosPortalMessageData data)
    {
      LogMessage(MsrLogLevel.Verbose, "EVENT: Form Entry");
      IMsrSigCapOperation scrdop = CurrentOperation as IMsrSigCapOperation;
      if (scrdop != null)
      {
        // Equinox bug: using "share" to invoke the sigcap form sometimes
        // also fires these Form Entry events - just ignore them if we're doing a sig cap
        LogMessage(MsrLogLevel.Verbose, "No, wait...");
        HandleSigCapData(data);
        return;
      }
      GarlerixUserInputOperation uiop = CurrentOperation as GarlerixUserInputOperation;
      if (uiop != null)
      {
        uiop.ProcessFormResponse(data);
      }
    }

    private void HandleFormEntryCancel(PosPortalMessageData data)
    {
      LogMessage(MsrLogLevel.Verbose, "EVENT: Form Entry Cancel");
      var evt = new MsrOperationEventFields();
      evt.EventType = MsrEventType.OperationFailed;
      evt.NotificationType = MsrEventNotificationType.OneWay;
      evt.Result = MsrOperationResult.UserCancel;
      OnOperationEvent(evt);
    }

    #endregion

    #region Payment (SRED) event handling

    #region Operation control

    private void ClearTransactionData()
    {
      _paymentCompleteEventData = null;
      _hostResponseMode = HostResponseMode.None;
      _removeCardAction = RemoveCardAction.None;
      _inPayment = false;
      _paymentOptions = null;
      _cardType = null;
      _binCardType = null;
      _fallback = FallbackMode.NoFallback;
      _signatureSuppressed = false;
      _updated_amount = false;
      _emvCardRead = false;
    }

    protected override PaymentState BeginPayment(PaymentOptions p)
    {
      ClearTransactionData();

      _paymentState = new PaymentState();
      _paymentState.OriginalPaymentAmount = p.TenderAmount;
      _paymentState.PaymentMode = p.PaymentMode;
      _paymentOptions = p;
      ExecuteDoBeginPayment(null);

      return _paymentState;
    }

    protected override void CancelPayment()
    {
      LogMessage(MsrLogLevel.Verbose, "CancelPayment() called, _inPayment = {0}", _inPayment);

      if (_inPayment)
      {
        _inPayment = false;
        GotoIdleScreen();
      }
    }

    private void ExecuteDoBeginPayment(Object unused)
    {
      try
      {
        DoBeginPayment(_paymentOptions, null);
      }
      catch (Exception ex)
      {
        LogMessage(MsrLogLevel.Error, "Error starting payment operation: {0}", ex);
        throw;
      }
    }

    private void SetTenderAmount(PosPortalMessageBuilder b, decimal tenderAmount)
    {
      long amount = (long)(tenderAmount * 100);
      b.SetEmvTag(0x9F02, amount, AmountTagLength);
    }

    private void DoBeginPayment(PaymentOptions p, Action<PosPortalMessageBuilder> setup)
    {
      PosPortalMessageBuilder b = Begin_v();

      // Let the poll know to start a new transaction
      b.SetVariable(GarlerixVar_begintrans, "1");

      if (p.PaymentMode == PaymentMode.Return)
      {
        b.SetEmvEQTag("9C", "20"); // refund
        b.SetEmvEQTag("EQ15", EQ11_ApproveOnline); // approve online
      }
      else
      {
        b.SetEmvEQTag("9C", EQ11_ApproveOnline);
      }

      SetTenderAmount(b, p.TenderAmount);
      b.SetEmvTag(0x9F03, 0, AmountTagLength);

      if (setup != null)
      {
        setup(b);
      }

      b.GotoScreen(GarlerixForm_InsertSwipeTap);

      SendMessage(b);

      _inPayment = true;
    }

    private static bool IsChipCard(PosPortalMessageData data)
    {
      String svcCode = data.Items[Var_serviceCode];
      if (String.IsNullOrEmpty(svcCode))
        return false;
      return svcCode[0] == '2' || svcCode[0] == '6';
    }

    private void HandleTransSwipe(PosPortalMessageData data)
    {
      // Ignore chip card swipes except in fallback mode. Note that this could
      // be an issue for cancel & decline test cases (maybe?)  We might have to
      // simulate a swipe in that case.
      if (_fallback == FallbackMode.NoFallback && data.Items[GarlerixVar_fallback] == GarlerixVar_fallback_value)
      {
        // Swiper supplied the fallback flag even though we didn't set it.  Perhaps the application
        // was set to force fallback?  I'm not sure, but this is what GARLERIX says will happen and we
        // want the continue to occur even though it looks weird.

        LogMessage(MsrLogLevel.Critical, "Got fallback trans swipe, but no fallback mode is set! Defaulting to technical fallback.");
        _fallback = FallbackMode.Technical;
      }

      if (IsChipCard(data))
      {
        if (_fallback == FallbackMode.NoFallback)
        {
          LogMessage(MsrLogLevel.Debug1, "Ignoring swiped chip card during non-fallback");
          return;
        }
        else
        {
          LogMessage(MsrLogLevel.Debug1, "Fallback swipe for chip card");
        }
      }
      else
      {
        // Reset the fallback mode whenever a magnetic stripe is swiped
        LogMessage(MsrLogLevel.Debug1, "Non-chip-card swiped");
        _fallback = FallbackMode.NoFallback;
      }

      if (data.Items[Var_binName] == "invalid")
      {
        // Card is invalid regardless - send a reset command and then send the messages for the Invalid Card prompt.
        ProcessInvalidCard(false);
        return;
      }

      if (_paymentOptions.EnableCardReadEvent)
      {
        RaiseCardReadEvent(data, false);
      }
      else
      {
        ContinueAfterTransSwipe(data);
      }
    }

    private void RaiseCardReadEvent(PosPortalMessageData data, bool emvMode)
    {
      bool isPaymentOperation = CurrentOperation is IMsrPaymentOperation;

      _emvCardRead = emvMode;

      var f = new MsrOperationEventFields();
      f.Result = _paymentOptions == null ? MsrOperationResult.Unspecified : MsrOperationResult.Success;
      f.EventType = MsrEventType.CardRead;
      f.NotificationType = MsrEventNotificationType.Informational;
      PopulateCardReadEventFields(f, data);
      f.CardType = (isPaymentOperation ? _paymentOptions.ForceCardType : null) ?? f.CardType ?? data.Items[Var_binName];

      if (isPaymentOperation)
      {
        var cb = new CardReadEventCallbacks(CurrentOperation, logShim);
        cb.UserData = data;
        cb.EventComplete += cb_EventComplete;
        f.EventCallbacks = cb;
      }

      OnOperationEvent(f);
    }

    private void UpdatePaymentOptions(PaymentOptions po)
    {
      LogMessage(MsrLogLevel.Verbose, "Applying new payment options...");

      if (po.DccCurrencyScale != null)
      {
        _paymentOptions.DccCurrencyScale = po.DccCurrencyScale;
      }

      if (po.DccExchangeRate != null)
      {
        _paymentOptions.DccExchangeRate = po.DccExchangeRate;
      }

      if (po.DccCurrencyCode != null)
      {
        _paymentOptions.DccCurrencyCode = po.DccCurrencyCode;
      }

      if (po.DisplayLines != null)
      {
        _paymentOptions.DisplayLines = po.DisplayLines;
      }

      if (po.ForceCardType != null &&
          _paymentOptions.ForceCardType != po.ForceCardType)
      {
        _paymentOptions.ForceCardType = po.ForceCardType;
      }

      if (po.TenderAmount != decimal.Zero && po.TenderAmount != _paymentOptions.TenderAmount)
      {
        _paymentOptions.TenderAmount = po.TenderAmount;
        _updated_amount = true;
      }

      if (po.ChipData != null)
      {
        _paymentOptions.ChipData = po.ChipData;
      }

      if (po.DeviceSpecificData != null)
      {
        _paymentOptions.DeviceSpecificData = po.DeviceSpecificData;
      }
    }

    private void cb_EventComplete(MsrEventInternalCallbacks obj)
    {
      CardReadEventCallbacks cb = (CardReadEventCallbacks)obj;

      if (cb.EventState == MsrEventState.Complete && _inPayment)
      {
        if (cb.NewPaymentOptions != null)
        {
          UpdatePaymentOptions(cb.NewPaymentOptions);
        }

        if (_emvCardRead)
          ContinueAfterStartEmv((PosPortalMessageData) cb.UserData);
        else
          ContinueAfterTransSwipe((PosPortalMessageData) cb.UserData);
      }
    }

    private void ContinueAfterTransSwipe(PosPortalMessageData data)
    {
      String useCardType = _paymentOptions.ForceCardType ?? data.Items[Var_binName];
      PosPortalMessageBuilder cmd = Begin_v();

      if (BeginNonEmvTransaction(cmd, useCardType))
        SendMessage(cmd);
    }

    private bool BeginNonEmvTransaction(PosPortalMessageBuilder authmsg, String useCardType)
    {
      if (_updated_amount)
      {
        SetTenderAmount(authmsg, _paymentOptions.TenderAmount);
        _updated_amount = false;
      }

      if (useCardType == null)
      {
        LogMessage(MsrLogLevel.Debug1, "Need to prompt user for card type");
        authmsg.SetVariable(GarlerixVar_cancel_form, GarlerixForm_Idle);
        authmsg.GotoScreen(GarlerixForm_CardType);
      }
      else
      {
        LogMessage(MsrLogLevel.Debug1, "Need to run authorization request (forced or detected card type '{0}')", useCardType);
        authmsg.SetVariable(Var_cardType, useCardType);
        switch (useCardType)
        {
          case "invalid":
            // Card is invalid
            ProcessInvalidCard(false);
            return false;
          case "ebtcash":
          case "ebtfood":
          case "debit":
            authmsg.SetVariable(GarlerixVar_next_form, GarlerixForm_Authorize);
            authmsg.SetVariable(GarlerixVar_cancel_form, GarlerixForm_Idle);
            authmsg.GotoScreen(GarlerixForm_DebitPinEntry);
            break;
          case "credit":
          case "gc":
            authmsg.GotoScreen(GarlerixForm_Authorize);
            break;
          default:
            throw new MsrFailureException("Invalid card type", MsrOperationResult.DriverError);
        }
      }
      return true;
    }

    private void ProcessInvalidCard(Boolean emvMode)
    {
      // Send a reset command twice with a 300ms delay between to make sure this works.
      SendMessage("b2");
      Thread.Sleep(300);
      SendMessage("b2");
      _paymentOptions.ForceCardType = null;
      if (emvMode)
        ProcessInvalidEmvCard();
      else
        ProcessInvalidSwipeCard();
    }

    private void ProcessInvalidSwipeCard()
    {
      Action<PosPortalMessageBuilder> fnSetup = builder =>
                                                {
                                                  var message = (string)_paymentOptions.DeviceSpecificData["invalidCardTypeMessage"] ?? "{2017}";
                                                  builder.SetVariable(GarlerixVar_Emvprompt1, message);
                                                };

      DoBeginPayment(_paymentOptions, fnSetup);
    }

    private void ProcessInvalidEmvCard()
    {
      var message = (string)_paymentOptions.DeviceSpecificData["invalidCardTypeMessage"] ?? "{2017}";
      PosPortalMessageBuilder clearTransCommand = Begin_v();
      clearTransCommand.SetVariable(GarlerixVar_cleartrans, CLEAR_TRANS_VALUE);
      clearTransCommand.SetVariable(GarlerixVar_EmvStep, EmvStep_RemoveCard);
      SendMessage(clearTransCommand);
      PosPortalMessageBuilder startTransCommand = Begin_v();
      startTransCommand.SetVariable(GarlerixVar_Emvprompt1, message);
      SendMessage(startTransCommand);
      _removeCardAction = RemoveCardAction.RestartTransaction;
    }

    private void SetFallbackMode(FallbackMode fallbackMode)
    {
      _fallback = fallbackMode;
      LogMessage(MsrLogLevel.Verbose, "Setting fallback mode to {0}", fallbackMode);
    }

    private bool IsDebitAid(ChipData cd)
    {
      bool isDebitAid = false;
      if (!String.IsNullOrEmpty(_debit_aid_list))
      {
        byte[] aid = cd.GetRawValue(0x84);
        isDebitAid = AidListCheck.IsAidOnList(aid, _debit_aid_list);
      }
      return isDebitAid;
    }

    private void PopulateCardDataFields(MsrOperationEventFields f, PosPortalMessageData data)
    {
      f.CardType = data.Items[Var_cardType];
      if (_curChipData != null)
      {
        f.ChipData = _curChipData.GetChipData();
        if (IsDebitAid(f.ChipData))
          f.CardType = "debit";
      }
      f.PanMasked = data.Items[GarlerixVar_maskAccountNumber] ?? f.PanMasked;
      f.EntryMode = data.Items[GarlerixVar_entryMode] ?? f.EntryMode;
    }

    private void PopulateCardReadEventFields(MsrOperationEventFields f, PosPortalMessageData data)
    {
      PopulateCardDataFields(f, data);

      String encMode = data.Items[GarlerixVar_e2eEncType];
      if (encMode != null)
      {
        PopulateP2PEData(f, data, encMode);
      }
    }

    private void PopulatePaymentEventFields(MsrOperationEventFields f, PosPortalMessageData data)
    {
      PopulateCardDataFields(f, data);

      String encMode = data.Items[GarlerixVar_e2eEncType];
      if (encMode == null)
      {
        throw new MsrFailureException("e2eEncType missing", MsrOperationResult.DriverError);
      }

      PopulateP2PEData(f, data, encMode);
    }

    private void PopulateP2PEData(MsrOperationEventFields f, PosPortalMessageData data, string encMode)
    {
      if (encMode == "0")
      {
        if (f.CardType != "gc" &&
            CurrentOperation.OperationType != MsrOperationType.CardRead)
        {
          throw new MsrFailureException("non-P2PE on non giftcard", MsrOperationResult.DeviceError);
        }
        
        f.Encrypted = false;
        f.EncryptionMode = null;
        f.MsrType = "equinox";
        if (f.ChipData != null)
        {
          f.Track2Masked = f.ChipData.GetStringValue(0x2057, MsrLib.ChipTags.Track2EquivalentFormatter.Instance);
          f.PanMasked = f.ChipData.GetStringValue(0x205A, MsrLib.ChipTags.Track2EquivalentFormatter.Instance);
        }
        else
        {
          // for the fallback scenario
          if (data.Items["Track1Data"] != null && data.Items["Track1Data"].Length > 0)
          {
            f.Track1 = (SecretString)Encoding.ASCII.GetBytes(data.Items["Track1Data"]);
          }
          if (data.Items["Track2Data"] != null && data.Items["Track2Data"].Length > 0)
          {
            f.Track2 = (SecretString)Encoding.ASCII.GetBytes(data.Items["Track2Data"]);
          }
        }
      }
      else if (encMode == "4")
      {
        f.Encrypted = true;
        f.EncryptionMode = EncryptionMode.TripleDES;
        f.MsrType = "equinox";
        if (f.ChipData != null)
        {
          f.Track2Masked = f.ChipData.GetStringValue(0x2057, MsrLib.ChipTags.Track2EquivalentFormatter.Instance);
          f.PanMasked = f.ChipData.GetStringValue(0x205A, MsrLib.ChipTags.Track2EquivalentFormatter.Instance);
          f.Track2Encrypted = data.Items[GarlerixVar_EmvTag_EmvTagEncrypted57];
        }
        else
        {
          f.Track1Masked = data.Items["Track1Data"];
          f.Track2Masked = data.Items["Track2Data"];
          f.Track1Encrypted = data.Items["encTrack1Data"];
          f.Track2Encrypted = data.Items["encTrack2Data"];
        }
        f.TrackKsn = data.Items["DUKPTP2P.KSN"];
        f.PinBlock = data.Items["EncryptedPIN"];
        f.PinKsn = data.Items["ksn"];
      }
      else
      {
        LogMessage(MsrLogLevel.Error, "Invalid/unsupported e2eEncType: '{0}'", encMode);
        throw new MsrFailureException("unsupported P2PE encryption mode", MsrOperationResult.DriverError);
      }
    }

    private void HandleAuthorize(PosPortalMessageData data)
    {
      LogMessage(MsrLogLevel.Verbose, "EVENT: Swiped/CLMSD authorize");

      var f = new MsrOperationEventFields();
      f.EventType = MsrEventType.Authorize;
      f.NotificationType = MsrEventNotificationType.ResponseRequired;
      f.EntryMode = data.Items[GarlerixVar_entryMode];
      PopulatePaymentEventFields(f, data);
      f.TransactionAmount = _paymentOptions.TenderAmount;
      f.FallbackReason = _fallback;
      if (f.CardType != "credit")
      {
        // Note that any card type for which the poll logic picks something
        // other than "authorize" doesn't require a signature
        _signatureSuppressed = true;
      }
      _hostResponseMode = HostResponseMode.NonEmv;

      OnOperationEvent(f);
    }

    protected override HostResponseStatus ProcessHostResponse(PaymentAuthorizeResponseData responseData)
    {
      HostResponseData hd = responseData.HostResponseData;
      dev.ScheduleApc(DoProcessHostResponse, hd);
      return HostResponseStatus.Pending;
    }

    private void DoProcessHostResponse(Object _result)
    {
      var result         = (HostResponseData) _result;
      HostResponseMode m = _hostResponseMode;
      _hostResponseMode  = HostResponseMode.None;

      switch(m)
      {
        case HostResponseMode.NonEmv:
          ProcessNonEmvHostResponse(result);
          break;
        case HostResponseMode.Emv:
          ProcessEmvHostResponse(result);
          break;
        default:
          LogMessage(MsrLogLevel.Error, "ProcessHostResponse: Unknown mode {0}", m);
          throw new MsrFailureException("Invalid host response mode", MsrOperationResult.DriverError);
      }
    }



    private void ProcessNonEmvHostResponse(HostResponseData result)
    {
     
      if (result.SuppressSignaturePrompt)
      {
        _signatureSuppressed = true;
      }

      bool displaySig = !_signatureSuppressed;
      String promptId;
      if (result.IsApproved)
      {
        promptId = displaySig ? PromptId_ApprovedPleaseSign : PromptId_Approved;
      }
      else
      {
        displaySig = false;
        promptId = PromptId_Declined;
      }
   
          var eventData = new MsrOperationEventFields();
              MsrEventUtil.FillPaymentCompleteEventFields(logShim, _paymentState, eventData);
        
          EndPayment(result.Message ?? promptId, displaySig, eventData);
     
     
    }


    private void ProcessEmvHostResponse(HostResponseData result)
    {
      _removeCardAction = RemoveCardAction.None;
      if (result.SuppressSignaturePrompt)
      {
        _signatureSuppressed = true;
      }

      PosPortalMessageBuilder cmd = Begin_v();

      if (result.IsApproved)
      {
        cmd.SetEmvEQTag("EQ11", result.IsOffline ? EQ11_ApproveOffline : EQ11_ApproveOnline);
      }
      else
      {
        cmd.SetEmvEQTag("EQ11", result.IsOffline ? EQ11_DeclineOffline : EQ11_DeclineOnline);
      }

      // Send configured tags
      if (result.ChipData != null)
      {
        foreach (var chipDataElement in result.ChipData)
        {
          cmd.WriteEmvTag(chipDataElement);
        }
      }

      // Next step will be the completion message.
      cmd.SetVariable(GarlerixVar_EmvStep, EmvStep_CompleteEmv);
      SendMessage(cmd);
    }

    private void EndPayment(string message, bool displaySig, MsrOperationEventFields paymentCompleteEventData)
    {
      if (displaySig)
      {
        // Wait for the signature data.
        _paymentCompleteEventData = paymentCompleteEventData;
      }
      else if (paymentCompleteEventData != null)
      {
        OnOperationEvent(paymentCompleteEventData);
      }

      PosPortalMessageBuilder cmd = Begin_v();
      if (message != null)
      {
        cmd.SetVariable(GarlerixVar_message, message);
      }
      cmd.SetVariable(GarlerixVar_next_form, GarlerixForm_Idle);
      cmd.GotoScreen(displaySig ? GarlerixForm_PaymentEnd_WithSig : GarlerixForm_PaymentEnd_NoSig);

      SendMessage(cmd);
    }

    private void HandleTransSig(PosPortalMessageData data)
    {
      LogMessage(MsrLogLevel.Verbose, "EVENT: Trans Sig");
      ISigCapData sigd = GarlerixSigDataParser.ParseSigCapData(data.Items[GarlerixVar_sig]);
      MsrOperationEventFields fields = _paymentCompleteEventData;
      _paymentCompleteEventData = null;
      fields.SigCapData = sigd;
      OnOperationEvent(fields);
    }

    private void HandleEmvEvent(PosPortalMessageData data)
    {
      string emvStep = data.Items[GarlerixVar_EmvStep];
      string tacValue = data.Items[GarlerixVar_EmvTag_TerminalActionCodes];
      if (tacValue != null && tacValue.Length == 30)
      {
        _paymentState.TACDenial = tacValue.Substring(0, 10);
        _paymentState.TACOnline = tacValue.Substring(10, 10);
        _paymentState.TACDefault = tacValue.Substring(20, 10);
      }

      switch (emvStep)
      {
        case EmvStep_RemoveCard:
          HandleEmvRemoveCard(data);
          break;
        case EmvStep_CLEMV:
        case EmvStep_ContinueEmv:
          HandlEmvContinueEmv(data);
          break;
        case EmvStep_CLMSD:
          HandleRfid(data);
          break;
        case EmvStep_CompleteEmv:
          HandleEmvCompleteEmv(data);
          break;
        case EmvStep_StartEmv:
          HandleEmvStartEmv(data);
          break;
        default:
          break;
      }
    }

    private void HandleRfid(PosPortalMessageData data)
    {
      LogMessage(MsrLogLevel.Verbose, "Non-EMV contactless read");
      PosPortalMessageBuilder cmd = Begin_v();
      cmd.SetVariable(GarlerixVar_entryMode, "rfid");

      if (BeginNonEmvTransaction(cmd, "credit"))
        SendMessage(cmd);
    }

    private void HandleEmvRemoveCard(PosPortalMessageData data)
    {
      LogMessage(MsrLogLevel.Debug1, "RemoveCardAction = {0}", _removeCardAction);
      switch (_removeCardAction)
      {
        case RemoveCardAction.CompleteEmv:
          _removeCardAction = RemoveCardAction.None;
          PosPortalMessageBuilder command = Begin_v();
          command.SetVariable(GarlerixVar_EmvStep, EmvStep_CompleteEmv);
          SendMessage(command);
          break;
        case RemoveCardAction.EndPayment:
          MsrOperationEventFields eventData = _paymentCompleteEventData;
          _paymentCompleteEventData = null;
          EndPayment(_endPaymentPrompt, !_signatureSuppressed, eventData);
          break;
        case RemoveCardAction.RestartTransaction:
          ExecuteDoBeginPayment(null);
          break;
      }
    }

    private bool IsExplicitContinueEmvRequired(PosPortalMessageData data)
    {
      var value = data.Items[GarlerixVar_EmvTag_EmvAutomationFlags];
      if (value != null && value.Length >= 2)
      {
        var flags = HexUtil.HexToBytes(value);
        return (flags[0] & 2) == 0;
      }
      return false;
    }

    private void HandleEmvStartEmv(PosPortalMessageData data)
    {
      string statusValue = data.Items[GarlerixVar_EmvStatus];
      int status;
      if (statusValue != null &&
          MsrLibUtil.TryParseDigits(statusValue, out status))
      {
        switch (status)
        {
          case 24:
            // Candidate exhausted while performing brand validation.
            LogMessage(MsrLogLevel.Information, "HandleEmvStartEmv: Status 24 received: Candidate list has been exhausted. Setting fallback mode to BrandNotPresent");
            SetFallbackMode(FallbackMode.BrandNotPresent);
            return;
          case 25:
            // Card not supported by terminal.
            LogMessage(MsrLogLevel.Information, "HandleEmvStartEmv: Status 25 received: Fallback required. Setting fallback mode to Technical");
            SetFallbackMode(FallbackMode.Technical);
            return;
          default:
            break;
        }
      }

      if (IsExplicitContinueEmvRequired(data))
      {
        if (_paymentOptions.EnableCardReadEvent)
        {
          RaiseCardReadEvent(data, true);
        }
        else
        {
          SendContinueEmvMessage();
        }
      }
    }

    private void ContinueAfterStartEmv(PosPortalMessageData data)
    {
      if (_paymentOptions.ForceCardType == "invalid")
      {
        ProcessInvalidCard(true);
        return;
      }

      SendContinueEmvMessage();
    }

    private void SendContinueEmvMessage()
    {
      PosPortalMessageBuilder command = Begin_v();

      // reset amount for EMV transactions
      long amount = (long)(_paymentOptions.TenderAmount * 100);
      command.SetEmvTag(0x9F02, amount, AmountTagLength);
      command.SetEmvTag(0x9F03, 0, AmountTagLength);

      command.SetVariable(GarlerixVar_EmvStep, EmvStep_ContinueEmv);
      SendMessage(command);
    }

    private void HandleEmvCompleteEmv(PosPortalMessageData data)
    {
      string statusValue = data.Items[GarlerixVar_EmvStatus];
      if (statusValue == null)
      {
        return;
      }

      int status;
      if (!MsrLibUtil.TryParseDigits(statusValue, out status))
      {
        LogMessage(MsrLogLevel.Warning, "Unable to parse Emv.Status field! Abort transaction");
        FailEmvTransaction(MsrOperationResult.DriverError);
        return;
      }

      switch (status)
      {
        case 10:
          FailEmvTransaction(MsrOperationResult.CardBlocked);
          break;
        case 31:
          FailEmvTransaction(MsrOperationResult.AppBlocked);
          break;
        case 84:
          FailEmvTransaction(MsrOperationResult.UserTimeout);
          break;
        case 85:
          FailEmvTransaction(MsrOperationResult.UserCancel);
          break;
        case 81:
          FailEmvTransaction(MsrOperationResult.CardRemoved);
          break;
        case 88:
          FailEmvTransaction(MsrOperationResult.SredEncryptionError);
          break;
        case 128:
          FailEmvTransaction(MsrOperationResult.ChipDecline);
          break;
        case 129:
          ApproveEmvTransaction(data);
          break;

        default:
          FailEmvTransaction(MsrOperationResult.DeviceError, "EMV status " + statusValue);
          break;
      }
    }

    private void HandlEmvContinueEmv(PosPortalMessageData data)
    {
      string statusValue = data.Items[GarlerixVar_EmvStatus];
      if (statusValue == null)
      {
        return;
      }

      int status;
      if (!MsrLibUtil.TryParseDigits(statusValue, out status))
      {
        LogMessage(MsrLogLevel.Warning, "Unable to parse Emv.Status field! Abort transaction");
        FailEmvTransaction(MsrOperationResult.DriverError);
        return;
      }

      switch (status)
      {
        case 0:
          // nothing yet
          break;
        case 10:
          FailEmvTransaction(MsrOperationResult.CardBlocked);
          break;
        case 24:
          SetFallbackMode(FallbackMode.BrandNotPresent);
          break;
        case 25:
          SetFallbackMode(FallbackMode.Technical);
          break;
        case 31:
          FailEmvTransaction(MsrOperationResult.AppBlocked);
          break;
        case 84:
          FailEmvTransaction(MsrOperationResult.UserTimeout);
          break;
        case 85:
          FailEmvTransaction(MsrOperationResult.UserCancel);
          break;
        case 81:
          FailEmvTransaction(MsrOperationResult.CardRemoved);
          break;
        case 82:
          SetFallbackMode(FallbackMode.Technical);
          break;
        case 88:
          FailEmvTransaction(MsrOperationResult.SredEncryptionError);
          break;
        case 128:
          if (_paymentOptions.PaymentMode == PaymentMode.Return)
          {
            CompleteEmvRefundTransaction(data);
          }
          else
          {
            FailEmvTransaction(MsrOperationResult.ChipDecline);
          }
          break;
        case 129:
          ApproveEmvTransaction(data);
          break;
        case 130:
          EmvGoOnline(data);
          break;
        default:
          FailEmvTransaction(MsrOperationResult.DeviceError, "EMV status " + statusValue);
          break;
      }
    }

    private void EmvGoOnline(PosPortalMessageData data)
    {
      _removeCardAction = RemoveCardAction.CompleteEmv;

      LogMessage(MsrLogLevel.Verbose, "EVENT: EMV authorize");

      MsrOperationEventFields eventFields = new MsrOperationEventFields();
      eventFields.EventType = MsrEventType.Authorize;
      eventFields.NotificationType = MsrEventNotificationType.ResponseRequired;
      eventFields.ChipMode = true;
      PopulatePaymentEventFields(eventFields, data);

      ChipData cd = eventFields.ChipData;

      eventFields.EntryMode = data.Items[GarlerixVar_EmvStep] == EmvStep_CLEMV ? "ricc" : "icc";
      const int defaultDecimals = 2;
      int decimals = cd.GetNumericValue(0x9F44) ?? defaultDecimals;
      eventFields.TransactionAmount = cd.GetNumericValue(0x9F02, decimals);
      eventFields.CashBackAmount = cd.GetNumericValue(0x9F03, decimals);

      _hostResponseMode = HostResponseMode.Emv;

      OnOperationEvent(eventFields);
    }

    private void CompleteEmvRefundTransaction(PosPortalMessageData data)
    {
      _signatureSuppressed = true;
      _removeCardAction = RemoveCardAction.EndPayment;
      LogMessage(MsrLogLevel.Verbose, "EVENT: EMV Refund offline approval");

      var eventFields = new MsrOperationEventFields();
      eventFields.EventType = MsrEventType.PaymentComplete;
      eventFields.NotificationType = MsrEventNotificationType.OneWay;
      eventFields.ChipMode = true;
      PopulatePaymentEventFields(eventFields, data);

      eventFields.EntryMode = data.Items[GarlerixVar_EmvStep] == EmvStep_CLEMV ? "ricc" : "icc";
      eventFields.CashBackAmount = decimal.Zero;
      eventFields.TransactionAmount = _paymentOptions.TenderAmount;
      OnOperationEvent(eventFields);
    }
    private void ApproveEmvTransaction(PosPortalMessageData data)
    {
      LogMessage(MsrLogLevel.Verbose, "EMV transaction approved");

      var eventFields = new MsrOperationEventFields();
      eventFields.EventType = MsrEventType.PaymentComplete;
      eventFields.NotificationType = MsrEventNotificationType.OneWay;
      eventFields.ChipMode = true;

      if (data.Items[GarlerixVar_EmvTag_SignatureRequired] == EQ11_DeclineOnline)
      {
        eventFields.SignatureRequired = true;
      }
      else
      {
        _signatureSuppressed = true;
      }
      PopulatePaymentEventFields(eventFields, data);
      MsrEventUtil.FillPaymentCompleteEventFields(logShim, _paymentState, eventFields);
      var displaySig = !_signatureSuppressed;
      EndEmvPayment(displaySig ? PromptId_ApprovedPleaseSign : PromptId_Approved, displaySig, eventFields);
    }

    private void FailEmvTransaction(MsrOperationResult result)
    {
      FailEmvTransaction(result, null);
    }

    private void FailEmvTransaction(MsrOperationResult result, String message)
    {
      PosPortalMessageData lastMessage = _vMessage;
      _signatureSuppressed = true;
      LogMessage(MsrLogLevel.Verbose, "EMV transaction failed (card inserted? {0}) {1} [{2}]", _cardInserted, result, message);

      var f = new MsrOperationEventFields();
      MsrEventUtil.FillPaymentFailedEventFields(logShim, _paymentState, f, result, true);
      f.ErrorMessage = message;
      PopulatePaymentEventFields(f, lastMessage);

      OnOperationEvent(f);

      EndEmvPayment(PromptId_Declined, false, null);
    }

    private void EndEmvPayment(String promptId, Boolean signature, MsrOperationEventFields paymentCompleteEventData)
    {
      if (_cardInserted)
      {
        LogMessage(MsrLogLevel.Verbose, "Will end transaction when card is removed (signature={0})", signature);
        _removeCardAction = RemoveCardAction.EndPayment;
        _endPaymentPrompt = promptId;
        _signatureSuppressed = !signature;
        if (signature)
        {
          _paymentCompleteEventData = paymentCompleteEventData;
        }
        else if (paymentCompleteEventData != null)
        {
          OnOperationEvent(paymentCompleteEventData);
        }
      }

      else
      {
        LogMessage(MsrLogLevel.Verbose, "Card already removed, ending transaction now");
        EndPayment(promptId, signature, paymentCompleteEventData);
      }
    }

    #endregion

    #region Operation Data Members

    private HostResponseMode   _hostResponseMode;
    private PaymentState       _paymentState;
    private PaymentOptions     _paymentOptions;
    private RemoveCardAction   _removeCardAction;
    private String             _endPaymentPrompt;
    private bool               _inPayment;
    private bool               _emvCardRead;
    private bool               _signatureSuppressed;
    private string             _cardType;
    private String             _binCardType;
    private FallbackMode       _fallback;
    private MsrOperationEventFields _paymentCompleteEventData;
    const string GarlerixVar_fallback = "fallback";
    const string GarlerixVar_fallback_value = "1";
    const string GarlerixForm_Authorize         = "authorize";
    const string GarlerixForm_DebitPinEntry     = "CARDPINENTRY";
    const string GarlerixForm_PaymentEnd_NoSig = "payendnosig";
    const string GarlerixForm_PaymentEnd_WithSig = "payendsig";
    #endregion

    #region Constants

    bool _updated_amount = false;

    private const String PromptId_Approved = "{0003}";
    private const String PromptId_Declined = "{0007}";
    private const String PromptId_ApprovedPleaseSign = "{001A}";

    private const String EQ11_ApproveOnline = "00";
    private const String EQ11_DeclineOnline = "01";
    private const String EQ11_ApproveOffline = "02";
    private const String EQ11_DeclineOffline = "03";
    #endregion

    #region Helper classes

    private enum RemoveCardAction
    {
      None,
      CompleteEmv,
      EndPayment,
      RestartTransaction
    }

    private enum HostResponseMode
    {
      None,
      NonEmv,
      Emv
    }

    #endregion

    #endregion
  }
}
