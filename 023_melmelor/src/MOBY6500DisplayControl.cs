/*
 * Display operations for the MOBY6500. Each method passes its arguments unchanged to a LandiReader
 * and adds no logic of its own, so results reach the caller only through the DeviceResponseHandler
 * it supplies.
 */
using System.Collections.Generic;

namespace melmelor
{
    class MOBY6500DisplayControl : DisplayControl
    {
        /// <summary>
        /// Created along with this object, so every display control instance has its own
        /// LandiReader.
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
