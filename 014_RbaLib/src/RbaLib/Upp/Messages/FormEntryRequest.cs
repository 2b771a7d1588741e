using System;
using System.Collections.Generic;
using System.Text;

using MsrLib;
using MsrLib.Rba;

using RbaLib.Upp.Forms;

namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// The Message 24 structure deals with all aspects of RBA form interaction.
	/// </summary>
	internal static class FormEntryRequest
	{
		/// <summary>
		/// Serializes form overrides for a given form entry request.
		/// </summary>
		/// <param name="messageEncoding">The character encoding which should be used to interpret strings.
		/// It is <b>highly</b> recommended that <see cref="M:P:RbaLib.Upp.Utilities.Utils.UppEncoding" />
		/// is used.</param>
		/// <param name="formId">The form that will have the configurable parameters applied.</param>
		/// <param name="overrides">The parameter overrides corresponding to formId.</param>
		public static byte[] Serialize(Encoding messageEncoding, string formId, params FormParameter[] overrides)
		{
			// This overload exists only so that callers can pass the parameters inline; both
			// overloads produce the same message.
			if (overrides == null)
			{
				throw new ArgumentNullException("overrides");
			}

			return Serialize(messageEncoding, formId, (IEnumerable<FormParameter>) overrides);
		}

		/// <summary>
		/// Serializes an enumerable collection of form overrides for a
		/// given form entry request.
		/// </summary>
		/// <param name="messageEncoding">The character encoding which should be used to interpret strings.
		/// It is <b>highly</b> recommended that <see cref="M:P:RbaLib.Upp.Utilities.Utils.UppEncoding" />
		/// is used.</param>
		/// <param name="formId">The form that will have the configurable parameters applied.</param>
		/// <param name="overrides">The parameter overrides corresponding to formId.</param>
		public static byte[] Serialize(Encoding messageEncoding, string formId, IEnumerable<FormParameter> overrides)
		{
			// An empty form id is rejected just as a null one is, because the message would
			// otherwise carry no form to apply the overrides to.
			if (string.IsNullOrEmpty(formId))
			{
				throw new ArgumentNullException("formId");
			}

			if (overrides == null)
			{
				throw new ArgumentNullException("overrides");
			}

			ByteArrayBuilder builder = new ByteArrayBuilder(messageEncoding);
			builder.Append("24.").Append(formId);

			if (overrides != null)
			{
				foreach (FormParameter param in overrides)
				{
					// Each override follows its own 0x1C separator, so with no overrides the
					// message is just "24." followed by the form id.
					builder.Append('\x1c').Append(UppFormParameterSerializer.Serialize(param));
				}
			}

			return builder.ToByteArray();
		}
	}
}
