/*
 * Holds static download progress and completion callbacks whose bodies are empty, so their
 * arguments are ignored.
 */
using JsonFx.Json;

namespace Ixtarex.Engine
{
    internal class DotNetODRManager
    {
        public static void DownloadProgressCB(int progress)
        {
        }

        public static void DownloadCompletedCB(bool success)
        {
        }
    }
}
