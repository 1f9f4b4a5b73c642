/*
 * Gives a deploy node indicator and toggles touch control through a write-only property.
 */
namespace Game
{
    interface IDeployable
    {
        DeployNodeIndicatorComponent GetIndicator(); // Only visual
        bool TouchControlEnabled { set; }
    }
}
