using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MsrLib {
	/// <summary>
	/// Picks a card AID by the host's priority list rather than the card's order. The list is
	/// copied at construction and never changes afterwards.
	/// </summary>
	internal class ExternalAidSelector {
		private readonly string			_listVersion;
		private readonly ReadOnlyCollection<string>
										_aidPriorityList;
		public string ListVersion {
			get { return _listVersion; }
		}

		public ReadOnlyCollection<string> AidPriorityList {
			get { return _aidPriorityList; }
		}

		public ExternalAidSelector(string listVersion, ICollection<string> aidPriorityList) {
			if (listVersion == null) {
				throw new ArgumentNullException("listVersion");
			}
			if (aidPriorityList == null) {
				// The parameter name passed in the exception is "aidList" even though the argument
				// is aidPriorityList.
				throw new ArgumentNullException("aidList");
			}
			// An empty priority list could never match anything, so it is rejected up front.
			if (aidPriorityList.Count == 0) {
				throw new ArgumentOutOfRangeException("aidList", "The AID list may not be empty");
			}
			this._listVersion = listVersion;
			// Copies the list, so later changes to the caller's collection do not affect
			// selection.
			this._aidPriorityList = new List<string>(aidPriorityList).AsReadOnly();
		}

		/// <summary>
		/// Selects an AID.  If none of the card's AIDs appear in the <see cref="AidPriorityList"/>,
		/// null is returned.
		/// </summary>
		/// <param name="requestAids">The list of AIDs that the card responded with.  May
		/// be an empty list, but may not be null.
		/// </param>
		/// <returns>One of the items of <paramref name="requestAids"/> that has the highest
		/// priority in <see cref="AidPriorityList" />, or <c>null</c> if none of the items of
		/// <paramref name="requestAids" /> appear in <see cref="AidPriorityList" />.
		/// </returns>
		/// <remarks>Note that if <paramref name="requestAids" /> is empty, <c>null</c> is returned.
		/// </remarks>
		public ChipDataElement SelectAid(ReadOnlyCollection<ChipDataElement> requestAids) {
			if (requestAids == null) {
				throw new ArgumentNullException("requestAids");
			}
			if (requestAids.Count > 0) {
				// The outer loop runs over the priority list, so the first priority entry that the
				// card offers wins. For example, with priority [B, A] and card [A, B], B is
				// returned.
				foreach (string requestAid in this.AidPriorityList) {
					foreach (ChipDataElement rAid in requestAids) {
						// Matches on exact, case-sensitive string equality of StringValue.
						if (rAid.StringValue == requestAid) {
							return rAid;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Selects an AID.  If none of the card's AIDs appear in the <see cref="AidPriorityList"/>,
		/// null is returned.
		/// </summary>
		/// <param name="requestAids">The list of AIDs that the card responded with.  May
		/// be an empty list, but may not be null.
		/// </param>
		/// <returns>One of the items of <paramref name="requestAids"/> that has the highest
		/// priority in <see cref="AidPriorityList" />, or <c>null</c> if none of the items of
		/// <paramref name="requestAids" /> appear in <see cref="AidPriorityList" />.
		/// </returns>
		/// <remarks>Note that if <paramref name="requestAids" /> is empty, <c>null</c> is returned.
		/// This method is external API.
		/// </remarks>
		public string SelectAid(ICollection<string> requestAids) {
			if (requestAids == null) {
				throw new ArgumentNullException("requestAids");
			}
			if (requestAids.Count > 0) {
				// Same priority-first search as the ChipDataElement overload, but it returns the
				// card's own string instance.
				foreach (string requestAid in this.AidPriorityList) {
					foreach (string rAid in requestAids) {
						if (rAid == requestAid) {
							return rAid;
						}
					}
				}
			}
			return null;
		}
	}
}
