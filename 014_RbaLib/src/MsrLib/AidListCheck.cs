using System;
using System.Collections.Generic;

namespace MsrLib
{
	/// <summary>
	/// Code to check AID list used by ARQC 
	/// </summary>
	/// <remarks>
	/// The AID list is a sequence of patterns separated by ';'. Each pattern is a
	/// string of hexadecimal digits compared nybble by nybble against the AID;
	/// '*' matches the remainder of the AID.
	///	Example:
	/// AID is A0000000031010,
	/// AID List A0000000031010 is an exact match,
	/// AID List A000000003* matches by wildcard.
	/// </remarks>
	static class AidListCheck
	{
		/// <summary>
		/// Compares 4-bit number to hex digit
		/// </summary>
		/// <param name="nyb">4-bit value</param>
		/// <param name="hexDigit">ascii hex digit ([0-9],[A-F]</param>
		/// <remarks>
		/// Semantics are like string comparison method (returns same result).
		/// </remarks>
		/// <returns>-1 if nyb is less, 0 if equal, 1 if nyb is greater</returns>
		public static int CompareNybbleToDigit(int nyb, char hexDigit)
		{
			int result;

			// compare like ASCII semantics. Lower-case digits (range 0x61-0x7a) are supposed to be
			// equal to corresponding upper-case (0x41-0x5a)
			if ((hexDigit & 0x40) == 0)
				result = nyb - (hexDigit & 0xf);
			else
				result = nyb - (9 + (hexDigit & 0xf));

			return result;
		}

		/// <summary>
		/// Result of comparing one nybble of the AID to one pattern character.
		/// </summary>
		enum NybbleCompareResult
		{
			ReturnMatch,
			KeepCheckingCurrentPattern,
			GoToNextPattern,
			ReturnNoMatch
		}

		/// <summary>
		/// Compares a nybble of the AID to a pattern character.
		/// </summary>
		/// <param name="nybbleValue"></param>
		/// <param name="ch"></param>
		/// <returns></returns>
		private static NybbleCompareResult DoNybbleCompare(int nybbleValue,char ch)
		{
			// A '*' inside a byte pair matches whatever is left, including the low nybble of the
			// current byte.
			if (ch == '*')
				return NybbleCompareResult.ReturnMatch;

			int result = CompareNybbleToDigit(nybbleValue, ch);

			// Patterns are compared like a sorted list: a pattern digit above the AID nybble ends
			// the whole scan with no match, while a digit below it moves on to the next pattern.
			if (result < 0)
				return NybbleCompareResult.ReturnNoMatch;
			else if (result == 0)
				return NybbleCompareResult.KeepCheckingCurrentPattern;
			else
				return NybbleCompareResult.GoToNextPattern;
		}



		/// <summary>
		/// Parse AID name to see whether it is included to AID group or not
		/// </summary>
		/// <param name="aid">Binary AID value (as provided to Card Authorize request message)</param>
		/// <param name="aid_list">String list found from Application Group DB. See class description for content.</param>
		/// <returns>true if aid equal one of items in the list</returns>
		/// <remarks>
		/// The loop scans the list character by character, comparing each byte of the AID
		/// as two nybbles against two pattern characters. A mismatch that is greater than the
		/// pattern skips to the next pattern, a mismatch that is less ends the scan.
		/// </remarks>

		public static bool IsAidOnList(byte[] aid, string aid_list)
		{
			// An empty or null AID never matches, even against a list that is only "*".
			if (aid == null || aid.Length == 0)
				return false;

			int aid_index = 0;

			// AID list

			for (int list_index = 0; list_index < aid_list.Length; list_index++)
			{
				// get char from buffer
				char ch = aid_list[list_index];

				// wildcard always returns true
				if (ch == '*')
					return true;

				// ';' must be checked separately, break loop on exact match
				if (ch == ';')
				{
					// Reaching ';' with every AID byte used up means the pattern just ended
					// matched the full AID exactly.
					if (aid_index == aid.Length)
						return true;

					// re-intialize aid index
					aid_index = 0;
					continue;
				}

				// check whether we should continue this iteration. this prevents indexing past the end of the array
				if ((list_index + 1) >= aid_list.Length)
					break;

				// compare nyble to value
				NybbleCompareResult result;
				
				// The pattern is longer than the AID, so this pattern cannot match.
				if (aid_index >= aid.Length)
					result = NybbleCompareResult.GoToNextPattern;
				else
					result = DoNybbleCompare((aid[aid_index] >> 4) & 0xf, ch);

				// second nybble comparison is not done if first is GoToNextPattern or ReturnMatch
				if (result == NybbleCompareResult.KeepCheckingCurrentPattern)
				{
					// get next char from list as the second part of the nybble
					list_index++;
					char ch2 = aid_list[list_index];
					// aid_index is still within range here, because KeepCheckingCurrentPattern is
					// only produced when aid_index < aid.Length.
					result = DoNybbleCompare(aid[aid_index] & 0xf, ch2);

					// move to next index at aid
					aid_index++;
				}

				switch (result)
				{
					case NybbleCompareResult.ReturnMatch:
						return true;

					case NybbleCompareResult.ReturnNoMatch:
						return false;

					case NybbleCompareResult.GoToNextPattern:
						// next pattern
						int nextSemiColIndex = aid_list.IndexOf(';', list_index);
						if (nextSemiColIndex < 0)
							return false;

						// init data values
						aid_index = 0;
						list_index = nextSemiColIndex;

						break;
				}
			}

			// exact match only when list is consumed to end
			return aid_index == aid.Length;	
		}
	}

}
