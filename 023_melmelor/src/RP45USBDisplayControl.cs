/*
 * Display operations for the RP45 USB reader, each forwarded unchanged, handler included, to a
 * LandiReader this control creates for itself.
 */
using System.Collections.Generic;

namespace melmelor
{
    class RP45USBDisplayControl : DisplayControl
    {
        /// <summary>
        /// The control's own LandiReader, separate from the device manager; every method below
        /// calls through it.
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
        /// <summary>
        /// No validation of row, column or text happens here; the values are handed to LandiReader
        /// as given.
        /// </summary>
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
