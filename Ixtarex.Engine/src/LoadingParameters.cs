/*
 * Holds settings for a loading screen. Default builds a new instance on every access, with a
 * generic menu and a 0 to 1 progress range.
 */
using Ixtarex.Util;
namespace Ixtarex.Engine
{
    public class LoadingParameters
    {
        [FileNameAttribute("All", "*.*")]
        public string Menu { get; set; }
        public bool NeedsCapture { get; set; }
        public Color ClearColor { get; set; }
        public Range<float> ProgressRange { get; set; }
        public string PushGroup { get; set; }

        public static LoadingParameters Default { get { return new LoadingParameters() { Menu = "Menus/LoadingGeneric.swf", ProgressRange = new Range<float>(0f, 1f) }; } }
    }
}
