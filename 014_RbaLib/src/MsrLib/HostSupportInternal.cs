using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using MsrLib;
using MsrLib.Logging;

namespace MsrLib
{
    public abstract class HostSupportInternal : HostSupportPlugin
    {
        #region factory methods

        public static
        HostSupportFactoryInternal GetFactory(string name)
        {
            return HostSupportFactory.GetFactoryInstanceInternal(name);
        }

        #endregion

        #region protected fields and constructors

        protected
        HostSupportInternal(MsrLibKernelImpl kernel, IMsrLogger logger) : base(kernel, logger)
        { }

        #endregion

        #region public fields

        // this property should never return null
        public
        abstract MacCalculator MacCalculator { get; }

        /// <summary>
        /// first valid event handler phase for handling bad auth response
        /// </summary>
        /// <param name="bb">current payment state</param>
        /// <param name="result">object offering useful previously decoded fields from the response we just received</param>
        public
        abstract HostSupportAction AfterBadAuthResponse(PaymentState bb, HostResponseData result);

        /// <summary>
        /// first valid event handler phase after auth response
        /// </summary>
        /// <param name="bb">current payment state</param>
        /// <param name="result">object offering useful previously decoded fields from the response we just received</param>
        public
        abstract HostSupportAction AfterAuthorize(PaymentState bb, HostResponseData result);

        /// <summary>
        /// second valid event handler phase after pin encryption key load
        /// </summary>
        /// <param name="state">current payment state</param>
        /// <param name="result">object offering useful previously decoded fields from the response we just received</param>
        /// <param name="keyExchange">if this key load resulted from a key exchange command, <code>true</code>; otherwise <code>false</code></param>
        public
        abstract void AfterKeyLoad(PaymentState state, HostResponseData result, bool keyExchange);

        public 
        abstract string InteracSequenceNumber { get; }

        #endregion

        #region public methods
        // placeholders for sublibrary
        public 
        virtual void BeforeKeyExchange(PaymentState state, MsrOperationEventFields f)
        {
            // Fills a field only when the event left it null and the setting is on; a missing
            // setting reads as false. A value the caller already set is never overwritten.
            if (f.MerchantId == null && MsrLibConfig.GetBoolSetting(_kernel, _alwaysSendMerchantId, false))
            {
                f.MerchantId = state.MerchantId;
            }

            if (f.TerminalId == null && MsrLibConfig.GetBoolSetting(_kernel, _alwaysSendTerminalId, false))
            {
                f.TerminalId = state.TerminalId;
            }
        }

        public
        virtual void BeforeAuthorize(PaymentState state, MsrOperationEventFields f)
        {
            // Same rules as BeforeKeyExchange, so an override of either should keep the two in
            // step.
            if (f.MerchantId == null && MsrLibConfig.GetBoolSetting(_kernel, _alwaysSendMerchantId, false))
            {
                f.MerchantId = state.MerchantId;
            }

            if (f.TerminalId == null && MsrLibConfig.GetBoolSetting(_kernel, _alwaysSendTerminalId, false))
            {
                f.TerminalId = state.TerminalId;
            }
        }

        public
        virtual object Ioctl(int code, object arg)
        {
            // Every code is rejected by default; subclasses override this to accept the codes they
            // handle.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// equivalent of host support query
        /// </summary>
        /// <returns>terminal ID to use if overriding value provided by event</returns>
        public
        virtual string GetMacTerminalId()
        {
            // Null means no override, so the terminal ID from the event is used.
            return null;
        }

        /// <summary>
        /// DUKPT vs MasterSession
        /// </summary>
        public
        virtual KeyManagementMode DefaultKeyManagementMode
        {
            get
            {
                // Hosts that need a fixed key management mode override this.
                return KeyManagementMode.Unspecified;
            }
        }

        public
        virtual bool AreKeysChanged(PaymentState state, HostResponseData result)
        {
            // Any key present in the response counts as a change, even one equal to the key
            // already loaded; this does not compare against current keys.
            return result.MacKey != null || result.PinKey != null || result.FieldKey != null;
        }

        /// <summary>
        /// No-op hook that lets a host adjust event fields before the MAC is calculated.
        /// </summary>
        public
        virtual void OnBeforeMacCalculation(MsrOperationEventFields eventData, PaymentState bb)
        { }

        public
        abstract bool IsFollowupRequired(PaymentState state, MsrOperationEventFields f);

        private static readonly Atom _alwaysSendMerchantId;
        private static readonly Atom _alwaysSendTerminalId;
        /// <summary>
        /// Registers the setting names once, before any instance reads them through MsrLibConfig.
        /// </summary>
        static
        HostSupportInternal()
        {
            _alwaysSendMerchantId = MsrLibAtomTable.GlobalAtomTable.AddAtom("alwaysSendMerchantId");
            _alwaysSendTerminalId = MsrLibAtomTable.GlobalAtomTable.AddAtom("alwaysSendTerminalId");
        }

        #endregion
    }

}
