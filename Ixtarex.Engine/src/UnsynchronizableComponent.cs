/*
 * Marker component with no members, kept in headless mode.
 */
namespace Ixtarex.Engine
{
    [KeepInHeadlessMode(true)]
    public class UnsynchronizableComponent : Component
    {
        public UnsynchronizableComponent()
        {
        }
    }
}
