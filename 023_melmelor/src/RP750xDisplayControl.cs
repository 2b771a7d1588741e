/*
 * Implements DisplayControl for the RP750x by forwarding every call to a LandiReader, with its
 * arguments and handler unchanged. Nothing is checked or converted on the way.
 */
using System.Collections.Generic;

namespace melmelor
{
    internal class RP750xDisplayControl : DisplayControl
    {
        /// <summary>
        /// Created along with this object, one per RP750xDisplayControl; RP750xKeyPadControl builds
        /// its own separate LandiReader the same way.
        /// </summary>
        LandiReader landiReader = new LandiReader();

        public void enableBackLight(bool enable, DeviceResponseHandler handler)
        {
            landiReader.enableBackLight(enable, handler);
        }

        public void clearDisplay(DeviceResponseHandler handler)
        {
            landiReader.clearDisplay(handler);
        }

        public void writeText(int row, int column, DisplayTextCharset charset, string text, DeviceResponseHandler handler)
        {
            landiReader.writeText(row, column, charset, text, handler);
        }

        public void returnToHomeScreen(DeviceResponseHandler handler)
        {
            landiReader.returnToHomeScreen(handler);
        }

        public void showMenuOptions(string menuTitle, List<string> menuOptions, DisplayTextCharset charset, DeviceResponseHandler handler)
        {
            landiReader.showMenuOptions(menuTitle, menuOptions, charset, handler);
        }

    }
}
