/*
 * How an error is shown: popup, red line or two-button popup.
 */
using Ixtarex.Engine;

namespace Game
{
    public enum ErrorDisplayType
    {
        ERROR_POPUP = 0,
        RED_ERROR_LINE,
        TWO_BUTTONS_POPUP,
    }
}
