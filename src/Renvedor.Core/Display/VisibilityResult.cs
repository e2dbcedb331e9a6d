/*
 * Three outcomes: no change, visible or hidden.
 */
namespace Renvedor.Core.Display
{
    public enum VisibilityResult
    {
        NoChange,
        Visible,
        Hidden
    }
}
