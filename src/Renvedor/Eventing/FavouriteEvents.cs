/*
 * Static publish point for favourite changes: OnFavouriteAdded and OnFavouriteRemoved wrap the
 * article in a FavouriteEventArgs and raise the matching static event. Every attached handler runs
 * synchronously on the caller's thread.
 */
using System;
using Renvedor.Core.Favourites;

namespace Renvedor.Eventing
{
    public static class FavouriteEvents
    {
        public delegate void FavouriteAddedEventHandler(FavouriteEventArgs e);
        public delegate void FavouriteRemoveEventHandler(FavouriteEventArgs e);

        public static event FavouriteAddedEventHandler FavouriteAdded;
        public static event FavouriteRemoveEventHandler FavouriteRemoved;

        public static void OnFavouriteAdded(FavouriteArticle favouriteArticle)
        {
            // The null-conditional invoke makes raising a no-op when no handler is attached.
            FavouriteAdded?.Invoke(new FavouriteEventArgs(favouriteArticle));
        }

        public static void OnFavouriteRemoved(FavouriteArticle favouriteArticle)
        {
            FavouriteRemoved?.Invoke(new FavouriteEventArgs(favouriteArticle));
        }
    }

    public class FavouriteEventArgs : EventArgs
    {
        public FavouriteEventArgs(FavouriteArticle favouriteArticle)
        {
            this.FavouriteArticle = favouriteArticle;
        }

        public FavouriteArticle FavouriteArticle { get; set; }
    }
}
