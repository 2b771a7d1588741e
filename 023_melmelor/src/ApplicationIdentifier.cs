/*
 * Holds one payment application's identifier and terminal settings as strings, and Json.NET
 * serializes the fields marked JsonProperty. Three public constructors pass through one private
 * constructor that records the kind of entry and sets the fields that kind does not use to null. A
 * fourth constructor sets only the full AID, priority and label. getAID prefers the stored AID and
 * otherwise joins RID and PIX. Dispose only suppresses finalization.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace melmelor
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ApplicationIdentifier : IDisposable
    {

        /// <summary>
        /// Not marked JsonProperty, so Json.NET's default contract for private fields leaves it out
        /// of the JSON.
        /// </summary>
        private long m_serialVersionUID = 10L;

        [JsonProperty]
        private string m_AID = "";

        [JsonProperty]
        private string m_RID = "";

        [JsonProperty]
        private string m_PIX = "";

        [JsonProperty]
        private string m_terminalApplicationVersion = "";

        [JsonProperty]
        private string m_lowestSupportedICCApplicationVersion = "";

        [JsonProperty]
        private string m_priorityIndex = "";

        [JsonProperty]
        private string m_applicationSelectionFlags = "";

        [JsonProperty]
        private string m_applicationLabel = "";

        [JsonProperty]
        private string m_cvmLimit = "";

        [JsonProperty]
        private string m_floorLimit = "";

        [JsonProperty]
        private string m_tlvData = "";

        [JsonProperty]
        private string m_termCaps = "";

        [JsonProperty]
        private string m_txnLimit = "";

        [JsonProperty]
        private Type type;

        private enum Type
        {
            CONTACT_AID, CONTACTLESS_AID, CONTACT_AID_WITH_TLVDATA
        }

        /// <summary>
        /// Assigns every field except m_AID and m_applicationLabel, which keep "". Null arguments
        /// overwrite the "" defaults, so getters for unused settings return null rather than "".
        /// </summary>
        private ApplicationIdentifier(Type aidType, String RID, String PIX, String TerminalApplicationVersion,
            String LowestSupportedICCApplicationVersion, String PriorityIndex, String ApplicationSelectionFlags,
            String FloorLimit, String CVMLimit, String TxnLimit, String TermCaps,
            String TLVData)
        {
            type = aidType;
            m_RID = RID;
            m_PIX = PIX;
            m_terminalApplicationVersion = TerminalApplicationVersion;
            m_lowestSupportedICCApplicationVersion = LowestSupportedICCApplicationVersion;
            m_priorityIndex = PriorityIndex;
            m_applicationSelectionFlags = ApplicationSelectionFlags;
            m_floorLimit = FloorLimit;
            m_cvmLimit = CVMLimit;
            m_txnLimit = TxnLimit;
            m_termCaps = TermCaps;
            m_tlvData = TLVData;
        }

        /// <summary>
        /// Leaves every string "" and the kind CONTACT_AID, which gives Json.NET an instance whose
        /// marked fields it can then fill.
        /// </summary>
        public ApplicationIdentifier()
        {

        }

        /// <summary>
        /// Floor limit, CVM limit, transaction limit, terminal capabilities and TLV data all become
        /// null.
        /// </summary>
        public ApplicationIdentifier(String RID, String PIX, String terminalApplicationVersion,
            String lowestSupportedICCApplicationVersion, String priorityIndex, String applicationSelectionFlags) :
            this(Type.CONTACT_AID, RID, PIX, terminalApplicationVersion, lowestSupportedICCApplicationVersion,
                priorityIndex, applicationSelectionFlags, null, null, null, null, null)
        { }


        /// <summary>
        /// The only public path that sets the limits and terminal capabilities.
        /// </summary>
        public ApplicationIdentifier(String RID, String PIX, String terminalApplicationVersion,
            String lowestSupportedICCApplicationVersion, String priorityIndex, String applicationSelectionFlags,
            String floorLimit, String cvmLimit, String txnLimit, String termCaps, String tlvData) :
            this(Type.CONTACTLESS_AID, RID, PIX, terminalApplicationVersion, lowestSupportedICCApplicationVersion, priorityIndex,
                applicationSelectionFlags, floorLimit, cvmLimit, txnLimit, termCaps, tlvData)
        {
        }

        /// <summary>
        /// Keeps TLV data but nulls the floor, CVM and transaction limits and terminal
        /// capabilities.
        /// </summary>
        public ApplicationIdentifier(String RID, String PIX, String TerminalApplicationVersion,
            String LowestSupportedICCApplicationVersion, String PriorityIndex, String ApplicationSelectionFlags,
            String TLVData) :
            this(Type.CONTACT_AID_WITH_TLVDATA, RID, PIX, TerminalApplicationVersion,
                LowestSupportedICCApplicationVersion, PriorityIndex, ApplicationSelectionFlags, null, null, null, null, TLVData)
        {

        }

        /// <summary>
        /// RID, PIX and the version, flag and limit fields keep "". If AID is also "", getAID
        /// returns "" + "" = "".
        /// </summary>
        public ApplicationIdentifier(String AID, String priorityIndex, String applicationLabel)
        {
            m_AID = AID;
            m_priorityIndex = priorityIndex;
            m_applicationLabel = applicationLabel;
        }

        public void Dispose()
        {
            Dispose(true);
        }


        /// <summary>
        /// Implementation of dispose pattern
        /// </summary>
        /// <param name="bDisposing">true to clean-up managed code</param>
        protected virtual void Dispose(bool bDisposing)
        {
            // Finalization is suppressed only on the explicit Dispose path; the finalizer passes
            // false, so this method does nothing there.
            if (bDisposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ApplicationIdentifier()
        {
            Dispose(false);
        }


        public String getAID()
        {
            // For example, with m_AID "" and RID "A000000001" and PIX "0102", the result is
            // "A0000000010102". When m_AID is non-empty, RID and PIX are ignored.
            if (m_AID.Length > 0)
            {
                return m_AID;
            }
            return m_RID + m_PIX;
        }

        public String getRID()
        {
            return m_RID;
        }

        public String getPIX()
        {
            return m_PIX;
        }

        public String getTerminalApplicationVersion()
        {
            return m_terminalApplicationVersion;
        }

        public String getLowestSupportedICCApplicationVersion()
        {
            return m_lowestSupportedICCApplicationVersion;
        }

        public String getPriorityIndex()
        {
            return m_priorityIndex;
        }

        public String getApplicationSelectionFlags()
        {
            return m_applicationSelectionFlags;
        }

        public String getApplicationLabel()
        {
            return m_applicationLabel;
        }

        public String getCVMLimit()
        {
            return m_cvmLimit;
        }

        public String getFloorLimit()
        {
            return m_floorLimit;
        }

        public String getTLVData()
        {
            return m_tlvData;
        }

        public String getTermCaps()
        {
            return m_termCaps;
        }

        public String getTxnLimit()
        {
            return m_txnLimit;
        }
    }
}
