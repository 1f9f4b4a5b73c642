/*
 * Adds no behavior; it only registers ReplayComponent again as "LevelReplay", kept in headless
 * mode.
 */
using Ixtarex.Util;

namespace Ixtarex.Engine
{
    [Component("LevelReplay", true), KeepInHeadlessMode(true)]
    public class LevelReplayComponent : ReplayComponent
    {
    }
}
