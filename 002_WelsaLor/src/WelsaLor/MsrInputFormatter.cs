/*
 * Custom formatter for log arguments. It prints null as "(null)" and strings in quotes. ChipData
 * and PaymentState become a count header with one tab-indented line per element. Other values use
 * IFormattable when available, otherwise ToString. GetFormat hands back this object only for
 * ICustomFormatter, which makes string formatting send each argument through Format.
 */
using System;
using MsrLib;
using System.Text;
using System.Collections.Generic;

namespace WelsaLor {
	class MsrInputFormatter : IFormatProvider, ICustomFormatter {
		private string FormatChipData(ChipData data, IFormatProvider prov) {
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat(prov, "{0} elements", data.Count);
			foreach (ChipDataElement ele in data) {
				sb.AppendLine().AppendFormat(prov, "\t{0}", ele);
			}
			return sb.ToString();
		}

		private string FormatPaymentState(PaymentState state, IFormatProvider prov) {
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat(prov, "{0} items", state.Count);
			foreach (KeyValuePair<int, object> ele in state) {
				sb.AppendLine().Append('\t');
				// Keys outside PaymentStateField are printed in hex, so key 255 shows as "0xff".
				if (Enum.IsDefined(typeof(PaymentStateField), ele.Key)) {
					sb.Append(((PaymentStateField)ele.Key).ToString());
				} else {
					sb.AppendFormat(prov, "0x{0:x}", ele.Key);
				}

				sb.AppendFormat(prov, " = {0}", ele.Value);
			}
			return sb.ToString();
		}

		#region ICustomFormatter Members

		public string Format(string format, object arg, IFormatProvider formatProvider) {
			if (arg == null) { return "(null)"; }
			// Strings are checked before IFormattable, so they are always quoted rather than
			// formatted.
			if (arg is string) {
				return '"' + (string)arg + '"';
			}
			if (arg is ChipData) {
				return FormatChipData((ChipData)arg, formatProvider);
			}
			if (arg is PaymentState) {
				return FormatPaymentState((PaymentState)arg, formatProvider);
			}
			if (arg is IFormattable) {
				return ((IFormattable)arg).ToString(format, formatProvider);
			}
			return arg.ToString();
		}

		public object GetFormat(Type formatType) {
			if (formatType == typeof(ICustomFormatter)) {
				return this;
			}
			return null;
		}

		#endregion
	}
}
