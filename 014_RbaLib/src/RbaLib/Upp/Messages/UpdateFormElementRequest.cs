/*
 * Builds a "70." request from form parameters. Each parameter is turned into text by
 * UppFormParameterSerializer and joined with the UPP field separator. The params overload rejects
 * null and forwards to the IEnumerable overload.
 */
using MsrLib;
using MsrLib.Rba;
using RbaLib.Upp.Forms;
using System;
using System.Collections.Generic;

namespace RbaLib.Upp.Messages
{
    internal static class UpdateFormElementRequest
    {
        public static byte[] Serialize(System.Text.Encoding messageEncoding, params FormParameter[] formParms)
        {
            if(formParms==null)
                throw new ArgumentNullException("formParms");

            return Serialize(messageEncoding,(IEnumerable<FormParameter>) formParms);
        }

        public static byte[] Serialize(System.Text.Encoding messageEncoding, IEnumerable<FormParameter> formParms)
        {
            if (formParms == null)
                throw new ArgumentNullException("formParms");

            var builder = new ByteArrayBuilder(messageEncoding);
            // The flag puts separators only between items, so parameters a, b and c give
            // "70.a<FS>b<FS>c", and an empty sequence gives just "70.".
            var first = true;
            builder.Append("70.");
            foreach (var p in formParms)
            {
                if (!first)
                    builder.Append(Utilities.Utils.UppDataFs);
                builder.Append(UppFormParameterSerializer.Serialize(p));
                first = false;
            }
            return builder.ToByteArray();
        }
    }
}
