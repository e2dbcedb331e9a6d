/*
 * Wraps a FavouriteArticle with an IsReadOnly flag that SavedArticlesPageViewModel sets. Only
 * IsReadOnly raises change notifications.
 */
using Renvedor.Core.Favourites;

namespace Renvedor.ViewModels
{
    public class FavouriteArticleViewModel : BaseViewModel
    {
        private bool _isReadOnly;

        public FavouriteArticle FavouriteArticle { get; set; }

        public bool IsReadOnly
        {
            get { return _isReadOnly; }
            set
            {
                _isReadOnly = value;
                OnPropertyChanged(nameof(IsReadOnly));
            }
        }
    }
}
