/*
 * Runs searches through SearchService and exposes the results as NavigationListItem rows.
 * HasResults and NoResults read false while busy, and SetBusy re-raises both so bindings see the
 * busy state. After Search, an error or an empty result becomes a single message row, so Results
 * is never empty at that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvedor.Core.Analytics;
using Renvedor.Core.Content;
using Renvedor.Core.Content.Model;
using Renvedor.Core.Content.Payloads;
using Renvedor.Utilities;
using Xamarin.Forms;

namespace Renvedor.ViewModels
{
    public class SearchPageViewModel : BaseViewModel
    {
        private readonly SearchService _searchService;
        private bool _hasResults;
        private bool _noResults = true;
        private IEnumerable<NavigationListItem> _results = Enumerable.Empty<NavigationListItem>();

        public SearchPageViewModel(SearchService searchService = null)
        {
            // Without an injected service, one is built over the application-properties cache and
            // the diagnostic service.
            _searchService = searchService ?? new SearchService(new ApplicationPropertiesCacheProvider(), DependencyService.Get<IDiagnosticService>());
        }

        public bool HasResults
        {
            get { return !IsBusy && _hasResults; }
            set
            {
                SetProperty(ref _hasResults, value);
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public bool NoResults
        {
            get { return !IsBusy && _noResults; }
            set
            {
                SetProperty(ref _noResults, value);
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public void SetBusy(bool isBusy)
        {
            IsBusy = isBusy;
            OnPropertyChanged(nameof(HasResults));
            OnPropertyChanged(nameof(NoResults));
        }

        public IEnumerable<NavigationListItem> Results
        {
            get { return _results; }
            set
            {
                SetProperty(ref _results, value);
                // NoResults is kept as the opposite of HasResults.
                HasResults = value.Any();
                NoResults = !HasResults;
            }
        }

        public void Clear()
        {
            // Empty results make NoResults true.
            Results = Enumerable.Empty<NavigationListItem>();
        }

        public async Task Search(string term)
        {
            SetBusy(true);
            SearchResponse response = await _searchService.Search(term);

            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                // An error replaces any results with one row holding the message, which also skips
                // the no-results row below.
                response.Results = new List<NavigationListItem>
                {
                    new NavigationListItem { Title = $"Error: {response.ErrorMessage}" }
                };
            }

            // For example, the term "xyz" with no matches shows one row: No results matching
            // 'xyz'.
            if (!response.Results.Any())
            {
                response.Results = new List<NavigationListItem>
                {
                    new NavigationListItem { Title = $"No results matching '{term}'" }
                };
            }

            Results = response.Results;
            SetBusy(false);
        }
    }
}
