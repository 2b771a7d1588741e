/*
 * Data holders for messages received from an RBA device. The base class keeps the device, the raw
 * bytes and the message id, and each subclass adds parsed fields for one kind of message. Readonly
 * fields can be assigned only during construction.
 */
using System;

namespace RbaLib {
  internal class RbaGenericMessage {
    public readonly IRbaDevice RbaDevice;
    public readonly ArraySegment<byte> RawMessage;
    public readonly RbaMessageType MessageId;
  }

  internal class RbaOfflineMessage : RbaGenericMessage {
    public readonly string ReasonCode;
  }

  internal class RbaSessionKeyMessage : RbaGenericMessage {
    public readonly string StatusCode;
  }

  internal class RbaPaymentTypeMessage : RbaGenericMessage {
    public readonly int ForceType;
    public readonly int PaymentType;
    public readonly decimal TransactionAmount;
  }

  internal class RbaArrayDataMessage : RbaGenericMessage {
    public readonly string[] UnitData;
  }

  internal class RbaHardResetMessage : RbaGenericMessage {
    public readonly int Destination;
  }

  internal class RbaStatusMessage : RbaGenericMessage {
    public readonly int State;
    public readonly string FirstMessageLine;
  }

  internal class RbaInfoCardMessage : RbaGenericMessage {
    public readonly string Track1;
    public readonly string Track2;
  }

  internal class RbaBinLookupMessage : RbaGenericMessage {
    /// <summary>
    /// Unlike the other message fields, these are writable and can change after construction.
    /// </summary>
    public int TrackNumber;
    public bool HaveTrack1;
    public bool HaveTrack2;
  }
}
