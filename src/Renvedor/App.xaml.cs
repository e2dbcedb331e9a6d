/*
 * Builds the app's shared services at startup: one FileService for the current device platform is
 * handed to the article, favourite and history services, which are held in static fields so other
 * code can reach them. A favourite counter is seeded from the stored favourites and then kept in
 * step by add and remove events. The first page depends on whether onboarding has been recorded.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Renvedor.Views;
using Renvedor.Core;
using Renvedor.Core.Favourites;
using Renvedor.Core.Analytics;
using Renvedor.Core.Content;
using Renvedor.Core.History;
using Renvedor.Utilities;
using Renvedor.Themes;
using Renvedor.Services;
using Renvedor.Eventing;

namespace Renvedor
{
	public partial class App : Application
	{
		public static FavouriteService FavouriteService;
        public static ArticleService ArticleService;
        public static HistoryService HistoryService;
        public static int FavouriteCount = 0;
        public static int FavouriteCountMaxFree = 3;


		public App()
		{
			InitializeComponent();
            ThemeHelper.Apply();

            var diagnosticService = DependencyService.Get<IDiagnosticService>();
            var analyticsService = DependencyService.Get<IAnalyticsService>();

            var fileService = new FileService(DevicePlatformUtility.GetPlatform());
            ArticleService = new ArticleService(fileService, diagnosticService);
            FavouriteService = new FavouriteService(fileService, diagnosticService, analyticsService);
            HistoryService = new HistoryService(fileService, diagnosticService);

            // After this seed, the count changes only through the two handlers below, by one per
            // event.
            FavouriteCount = FavouriteService.Get().Count();

            FavouriteEvents.FavouriteAdded += FavouriteEvents_FavouriteAdded;
            FavouriteEvents.FavouriteRemoved += FavouriteEvents_FavouriteRemoved;
			// Only the key's presence decides which page is shown; its value is never read.
			if(Current.Properties.ContainsKey("OnboardingComplete"))
				MainPage = new AppShell();
			else
				MainPage = new OnboardingPage();

        }

        private void FavouriteEvents_FavouriteRemoved(FavouriteEventArgs e)
        {
            // The count has no lower bound, so it can go below zero.
            FavouriteCount--;
        }

        private void FavouriteEvents_FavouriteAdded(FavouriteEventArgs e)
        {
            FavouriteCount++;
        }

        /// <summary>
        /// This runs after the constructor, so the services above receive the diagnostic service
        /// before it is initialized here.
        /// </summary>
        protected override void OnStart()
		{
            // init services that require a running app
            DiagnosticService.Initialize();
		}

		protected override void OnSleep()
		{
		}

		protected override void OnResume()
		{
		}
	}
}
