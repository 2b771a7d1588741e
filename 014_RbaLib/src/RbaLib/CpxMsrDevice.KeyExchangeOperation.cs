using MsrLib;
using MsrLib.Logging;
using System;
using System.IO.Ports;

namespace RbaLib {
  /// <summary>
  /// Implements the MsrDeviceDriver interface for devices that use the CPX/V1 communications
  /// protocol.
  ///
  /// This class is the first, simple implementation of MsrDeviceDriver. Future derivations will
  /// need
  /// to redesign object interfaces to support redirected message processing.
  /// </summary>
  internal partial class CpxMsrDevice : MsrDeviceDriverBase, IArgvBuilderVariableProvider {
    /// <summary>
    /// Keeps states that are specific to CPX devices in status events.
    /// </summary>
    private partial class CpxKeyExchangeOperation : MsrDeviceKeyExchangeOperation, IPostInputEvent {
      /// <summary>
      /// Posts an MsrInputEventArgs into the message queue so it may be processed in sequence.
      ///
      /// Note that the implementation may discard some events if the transaction is in process of
      /// being
      /// torn down and the intended receiver is no longer listening.
      /// </summary>
      /// <param name="e"></param>
      [Obsolete]
      public void PostInputEvent(MsrInputEventArgs e) {
        // Events arriving after the operation has finished are dropped because no receiver is
        // listening any more.
        if (AsyncCompleted) {
          return;
        }

        // Returns null for informational events that have no mapping, so those are neither
        // forwarded nor passed to the host hook.
        var sie = ConvertKeyExchangeInputEvent(e);
        if (sie != null && sie.EventType == MsrEventType.KeyExchange) {
          // The host support layer sees each key exchange request before it is queued, so it can
          // act on it ahead of the listener.
          device.HostSupport.BeforeKeyExchange(e.State, sie);
        }

        if (sie != null) {
          PostAsyncEvent(sie);
        }
      }

      [Obsolete]
      private MsrOperationEventFields ConvertKeyExchangeInputEvent(MsrInputEventArgs e) {
        var fields = new MsrOperationEventFields();
        if (e.IsInformational) {
          fields.NotificationType = MsrEventNotificationType.Informational;
        }
        else {
          fields.NotificationType = MsrEventNotificationType.OneWay;
        }

        fields.OperationType = MsrOperationType.KeyExchange;

        // KeysRequired is the only legacy event that is converted, and it always needs a reply
        // whatever IsInformational says.
        if (e.EventType == OldMsrEventType.KeysRequired) {
          fields.EventType = MsrEventType.KeyExchange;
          fields.NotificationType = MsrEventNotificationType.ResponseRequired;
          return fields;
        }

        // We expect the driver to always produce KeysRequired type events.
        if (!e.IsInformational) {
          // A non-informational event of any other type cannot be translated, so the whole
          // operation is aborted instead of being silently dropped.
          device.LogMessage(MsrLogLevel.Critical,
                            "Driver generated an unexpected v1.0 event {0}",
                            e.EventType);
          RequestAbort("MsrLib internal software error");
        }

        return null;
      }
    }

    #region inner classes, enums, and members

    /// <summary>
    /// Like the framework TryParse pattern, but parses from raw bytes.
    /// </summary>
    private delegate bool TryParseFunc<T>(byte[] s, out T parsed);
    #endregion
  }
}
