/*
 * Holds saved favourites as FavouriteArticleViewModel rows, sorted by title after each change.
 * Without a premium subscription and with more favourites than App.FavouriteCountMaxFree, rows
 * past the first three are marked read-only. Search filters the shown rows against a supplied list
 * by Id. FavouritesModified recomputes the flags, but leaves read-only marks alone while
 * searching. SetFavourites must run first, because AddFavourite and DeleteFavourite do nothing
 * while Favourites is null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Renvedor.Core;
using Renvedor.Core.Favourites;

namespace Renvedor.ViewModels
{
    public class SavedArticlesPageViewModel : BaseViewModel
    {
        private bool _hasPremiumSubscription;

        public ObservableCollection<FavouriteArticleViewModel> Favourites { get; private set; }

        public bool HasFavourites { get; set; }

        public bool NoSearchResults { get; set; }

        public bool HasReadOnlyResults { get; set; }

        public void SetPremiumSubscriptionState(bool isSubscribed)
        {
            // Recalculates at once, so read-only marks follow a change in subscription.
            _hasPremiumSubscription = isSubscribed;
            FavouritesModified();
        }

        public void DeleteFavourite(FavouriteArticle favouriteArticle)
        {
            if (favouriteArticle == null || Favourites == null)
            {
                return;
            }

            // Rows are matched by Id, and only this view collection changes.
            var item = Favourites.FirstOrDefault(f => f.FavouriteArticle.Id == favouriteArticle.Id);

            if (item != null)
            {
                Favourites.Remove(item);
                FavouritesModified();
            }
        }

        public void AddFavourite(FavouriteArticle favouriteArticle)
        {
            if (favouriteArticle == null || Favourites == null)
            {
                return;
            }

            Favourites.Add(new FavouriteArticleViewModel { FavouriteArticle = favouriteArticle });
            FavouritesModified();
        }

        private void FavouritesModified(bool isSearching = false)
        {
            if (Favourites != null)
            {
                // Titles are compared with string.CompareTo, so the order follows the current
                // culture.
                Favourites.Sort((a, b) =>
                {
                    return a.FavouriteArticle.Title.CompareTo(b.FavouriteArticle.Title);
                });

                if(!isSearching)
                {
                    var hasReadOnlyResults = false;
                    // For example, with five favourites over the free limit and no subscription,
                    // indexes 0–2 stay editable and 3–4 become read-only after sorting.
                    if(!_hasPremiumSubscription && Favourites.Count > App.FavouriteCountMaxFree)
                    {
                        for (int i = 0; i < Favourites.Count(); i++)
                        {
                            Favourites.ElementAt(i).IsReadOnly = i > 2;
                        }

                        hasReadOnlyResults = true;
                    }
                    else
                    {
                        // Otherwise every read-only mark is cleared, and IsReadOnly is raised only
                        // for rows that actually change.
                        Favourites.ToList().ForEach((f) =>
                        {
                            if (f.IsReadOnly)
                            {
                                f.IsReadOnly = false;
                            }
                        });
                    }

                    HasReadOnlyResults = hasReadOnlyResults;
                    OnPropertyChanged(nameof(HasReadOnlyResults));
                }
            }

            NoSearchResults = isSearching && (Favourites == null || !Favourites.Any());
            // While searching, HasFavourites stays true even with no matches, leaving
            // NoSearchResults to mark an empty search.
            HasFavourites = isSearching || (Favourites != null && Favourites.Any());
            OnPropertyChanged(nameof(HasFavourites));
            OnPropertyChanged(nameof(NoSearchResults));
        }

        public void SetFavourites(IEnumerable<FavouriteArticle> favourites)
        {
            // The collection instance is replaced, so its change is raised for bindings to pick up
            // the new one.
            Favourites = new ObservableCollection<FavouriteArticleViewModel>(favourites.Select(f => new FavouriteArticleViewModel { FavouriteArticle = f }));
            OnPropertyChanged(nameof(Favourites));
            FavouritesModified();
        }

        public void Search(string term, IEnumerable<FavouriteArticle> favourites)
        {
            IsBusy = true;
            var isSearching = false;

            // Terms under three characters restore the full list. Longer terms match titles
            // case-insensitively.
            if (string.IsNullOrEmpty(term) || term.Length < 3)
            {
                UpdateCollection(favourites);
            }
            else
            {
                isSearching = true;
                var matches = favourites.Where(f => f.Title.IndexOf(term, StringComparison.OrdinalIgnoreCase) > -1).ToList();
                UpdateCollection(matches);
            }

            FavouritesModified(isSearching);
            IsBusy = false;
        }

        private void UpdateCollection(IEnumerable<FavouriteArticle> favourites)
        {
            if(Favourites == null)
            {
                Favourites = new ObservableCollection<FavouriteArticleViewModel>();
            }

            if(favourites == null)
            {
                favourites = Enumerable.Empty<FavouriteArticle>();
            }

            // Rows are matched by Id. New rows are appended, and FavouritesModified sorts them
            // afterwards.
            var discardedFavourites = Favourites.Where(f => !favourites.Any(n => n.Id == f.FavouriteArticle.Id)).ToList();
            var addedFavourites = favourites.Where(n => !Favourites.Any(f => f.FavouriteArticle.Id == n.Id)).ToList();

            foreach (var fav in discardedFavourites)
            {
                Favourites.Remove(fav);
            }

            foreach (var fav in addedFavourites)
            {
                Favourites.Add(new FavouriteArticleViewModel { FavouriteArticle = fav });
            }
        }
    }
}
