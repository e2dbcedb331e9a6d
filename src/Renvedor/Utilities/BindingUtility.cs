/*
 * Reads the CommandParameter from a tapped View's first gesture recognizer, which must be a
 * TapGestureRecognizer or the cast fails.
 */
using Xamarin.Forms;

namespace Renvedor.Utilities
{       
    public static class BindingUtility
    {
        public static object GetTapGestureCommandParameterFromView(this object sender)
        {
            var button = (View)sender;
            var tap = (TapGestureRecognizer)button.GestureRecognizers[0];
            return tap.CommandParameter;
        }
    }
}
