/*
 * Holds the parsed EMV configuration that EmvConfig returns: terminal defaults, parsed AIDs,
 * public keys, and the contact and contactless identifier sets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using melmelor;
using LorroTra.Data.Aid;

namespace LorroTra.Data.Emv
{
    public class EmvFileData
    {
        /// <summary>
        /// True when at least one contactless identifier was built; EmvConfig adds those only for
        /// AIDs with contactless tag data.
        /// </summary>
        public bool HasClessData
        {
            get { return RoamClessAids.Any(); }
        }

        public readonly ReadOnlyDictionary<string, string> TerminalDefaults;
        public readonly ReadOnlyCollection<AidData> AidData;
        public readonly ReadOnlyCollection<PublicKey> PublicKeys;
        public readonly HashSet<ApplicationIdentifier> RoamAids;
        public readonly HashSet<ApplicationIdentifier> RoamClessAids;

        public EmvFileData(Dictionary<string, string> terminalDefaults, List<AidData> aidData, List<PublicKey> publicKeys, HashSet<ApplicationIdentifier> roamAids, HashSet<ApplicationIdentifier> roamClessAids)
        {
            if (terminalDefaults == null) 
                throw new ArgumentNullException(nameof(terminalDefaults));
            // ReadOnlyDictionary and AsReadOnly wrap the caller's collections without copying
            // them, so later changes made by the caller remain visible through these fields.
            TerminalDefaults = new ReadOnlyDictionary<string, string>(terminalDefaults);

            var dataList = aidData?.AsReadOnly();
            if (dataList == null) 
                throw new ArgumentNullException(nameof(aidData));
            AidData = dataList;

            var keysList = publicKeys?.AsReadOnly();
            if (keysList == null)
                throw new ArgumentNullException(nameof(publicKeys));
            PublicKeys = keysList;

            // The two HashSets are stored as given and stay mutable through these fields.
            RoamAids = roamAids ?? throw new ArgumentNullException(nameof(roamAids));
            RoamClessAids = roamClessAids;
        }
    }
}
