/*
 * Extends SearchBar with a bindable ElementColor property that is white until set or bound.
 */
using System.ComponentModel;
using Xamarin.Forms;

namespace Renvedor.Controls
{
    /// <summary>
    /// Makes the control visible to visual designers.
    /// </summary>
    [DesignTimeVisible(true)]
    public class ExtendedSearchBar : SearchBar
    {
        public ExtendedSearchBar()
            : base()
        {
        }

        public Color ElementColor
        {
            get => (Color)GetValue(ElementColorProperty);
            set => SetValue(ElementColorProperty, value);
        }

        public static readonly BindableProperty ElementColorProperty =
            BindableProperty.Create("ElementColor", typeof(Color), typeof(ExtendedSearchBar), Color.White);
    }
}
