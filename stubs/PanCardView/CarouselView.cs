// Stand-in for PanCardView: a carousel that shows the card of its selected index, made from its
// item template; no swiping, no animation.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using PanCardView.Processors;

namespace PanCardView
{
    [ContentProperty("Children")]
    public class CarouselView : ContentView
    {
        private IEnumerable itemsSource;
        private int selectedIndex;

        /// <summary>
        /// The processor argument is ignored here; in PanCardView it sets how cards move.
        /// </summary>
        public CarouselView(CarouselProcessor processor) { }

        public IList<View> Children { get; } = new List<View>();
        public DataTemplate ItemTemplate { get; set; }
        public IEnumerable ItemsSource { get => itemsSource; set { itemsSource = value; ShowCard(); } }
        public int SelectedIndex { get => selectedIndex; set { selectedIndex = value; ShowCard(); } }

        public void ForceLayout() => ShowCard();

        private void ShowCard()
        {
            var item = itemsSource?.Cast<object>().ElementAtOrDefault(selectedIndex);
            if (item == null || ItemTemplate == null) return;
            var card = (View)ItemTemplate.CreateContent();
            card.BindingContext = item;
            Content = card;
        }
    }
}

namespace PanCardView.Controls
{
    public class IndicatorsControl : View { }
}

namespace PanCardView.Processors
{
    public class CarouselProcessor { }
}
