/*
 * Builds the message that shows a selectable menu on the device: "35.", form name, prompt, the
 * preselected entry number, then each menu item, with every field followed by the request
 * separator. Both overloads end in the IEnumerable version, which validates the arguments and
 * counts items while writing them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MsrLib;

namespace RbaLib.Upp.Messages
{
    internal static class MenuRequest
    {
        private const string MessageId = "35.";
        private const int MaximumMenuItems = 64;

        public static byte[] Serialize(Encoding messageEncoding, string formName, string prompt, int selectedEntry, params string[] menuItems)
        {
            // Wrapping the array as IEnumerable<string> sends the call to the other overload.
            // Passing the array directly would bind to this params overload again and recurse
            // without end.
            IEnumerable<string> AsEnumerable(string[] items)
            {
                return items;
            }

            return Serialize(messageEncoding, formName, prompt, selectedEntry, AsEnumerable(menuItems));
        }

        public static byte[] Serialize(Encoding messageEncoding, string formName, string prompt, int selectedIndex, IEnumerable<string> menuItems)
        {
            if (formName == null) throw new ArgumentNullException("formName");
            if (prompt == null) throw new ArgumentNullException("prompt");
            if (menuItems == null) throw new ArgumentNullException("menuItems");
            // The selected index is 1-based and is checked only against the 64-item limit, not
            // against how many items are actually supplied.
            if (selectedIndex < 1 || selectedIndex > MaximumMenuItems)
            {
                throw new
                    ArgumentOutOfRangeException("selectedIndex",
                                                String.Format(CultureInfo.InvariantCulture, "Selected item index must be in the range of 1 to {0} (inclusive)", MaximumMenuItems));
            }


            var builder = new ByteArrayBuilder(messageEncoding);
            builder.Append(MessageId)
                   .Append(formName)
                   .Append(Request.RequestDataSeparator)
                   .Append(prompt)
                   .Append(Request.RequestDataSeparator)
                   .Append(selectedIndex.ToString(CultureInfo.InvariantCulture))
                   .Append(Request.RequestDataSeparator);

            // Items are counted as they are written, so a lazy sequence is walked only once. The
            // 65th item pushes the count above 64 and throws, after it has already been appended
            // to a builder that is then discarded.
            int iIndex = 0;
            foreach (var item in menuItems)
            {
                builder.Append(item)
                       .Append(Request.RequestDataSeparator);
                if (++iIndex > MaximumMenuItems)
                {
                    throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "Exceeded maximum number of {0} menu items.", MaximumMenuItems), "menuItems");
                }
            }
            // An empty sequence can only be detected after the loop, because the count is not
            // known until enumeration ends.
            if (iIndex == 0)
            {
                throw new ArgumentException("Must specify at least 1 menu item.", "menuItems");
            }

            return builder.ToByteArray();
        }
    }
}
