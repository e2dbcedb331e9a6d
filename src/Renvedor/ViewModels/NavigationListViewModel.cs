/*
 * Holds a list of navigation items and derives HasResults and NoResults from it whenever Results
 * is set, so the two flags are always opposites.
 */
using System.Collections.Generic;
using System.Linq;
using Renvedor.Core.Content.Model;

namespace Renvedor.ViewModels
{
    public class NavigationListViewModel : BaseViewModel
    {
        IEnumerable<NavigationListItem> _results = Enumerable.Empty<NavigationListItem>();
        private bool _hasResults;
        private bool _noResults;

        public bool HasResults
        {
            get { return _hasResults; }
            set { SetProperty(ref _hasResults, value); }
        }

        public bool NoResults
        {
            get { return _noResults; }
            set { SetProperty(ref _noResults, value); }
        }

        public IEnumerable<NavigationListItem> Results
        {
            get { return _results; }
            set
            {
                SetProperty(ref _results, value);
                // A null value counts as no results, so NoResults becomes true.
                HasResults = value != null && value.Any();
                NoResults = !HasResults;
            }
        }
    }
}
