/*
 * Operations on a reader's screen: backlight, clearing, text at a row and column in a charset,
 * home screen and a titled menu. Each takes a DeviceResponseHandler.
 */
using System.Collections.Generic;

namespace melmelor
{
    public interface DisplayControl
    {
        void enableBackLight(bool enable, DeviceResponseHandler handler);
        void clearDisplay(DeviceResponseHandler handler);
        void writeText(int row, int column, DisplayTextCharset charset, string text, DeviceResponseHandler handler);
        void returnToHomeScreen (DeviceResponseHandler handler);
        void showMenuOptions(string menuTitle, List<string> menuOptions, DisplayTextCharset charset, DeviceResponseHandler handler);


    }
}
