/*
 * Collects, in one static class, the string keys for region names and for window, view and
 * view-model names, so callers can share one identifier instead of repeating literals. Every value
 * is spelled exactly like its field name. Outside the Region group, each name key is followed by
 * its view-model key. The fields are static readonly rather than const, so they are read at
 * runtime, and they cannot appear in switch case labels or attribute arguments, which need
 * compile-time constants.
 */
namespace DalroTia.Resources.Extensions
{
    /// <summary>
    /// Prism's location management is stored here
    /// </summary>
    public static class PrismManager
    {
        #region Region

        /// <summary>
        /// Region keys end in "Region" and are distinct from the view keys further down. For
        /// example, MainViewRegionName is "MainViewRegion", not "MainView", so passing a region key
        /// where a view key is expected names something else.
        /// </summary>
        public static readonly string MainViewRegionName = "MainViewRegion";
        /// <summary>
        /// A separate string from MainViewRegion, even though both contain the MainView stem. Keep
        /// the two apart when adding Cef-related keys.
        /// </summary>
        public static readonly string CefMainViewRegionName = "CefMainViewRegion";

        /// <summary>
        /// The stems of these region keys match view keys in other groups: FeaturedViewRegion with
        /// FeaturedView, DownloadsViewRegion with DownloadsView, MovielistsViewRegion with
        /// MovielistsView, MyLibraryViewRegion with MyLibraryView, and PlayerViewRegion with
        /// PlayerView.
        /// </summary>
        public static readonly string FeaturedViewRegionName = "FeaturedViewRegion";
        public static readonly string DownloadsViewRegionName = "DownloadsViewRegion";
        public static readonly string MovielistsViewRegionName = "MovielistsViewRegion";
        public static readonly string MyLibraryViewRegionName = "MyLibraryViewRegion";
        /// <summary>
        /// No view key shares the SubtitleWidgets stem. The subtitle view keys are listed
        /// individually in the PopupWindow group.
        /// </summary>
        public static readonly string SubtitleWidgetsViewRegionName = "SubtitleWidgetsViewRegion";
        /// <summary>
        /// PlayerView, which shares this stem, is listed under PopupWindow rather than UserControl.
        /// </summary>
        public static readonly string PlayerViewRegionName = "PlayerViewRegion";

        #endregion

        #region Window

        /// <summary>
        /// For window keys, the view-model key appends "ViewModel" to the window name, so
        /// "MainWindow" becomes "MainWindowViewModel". View keys in the later groups append only
        /// "Model".
        /// </summary>
        public static readonly string MainWindow = "MainWindow";
        public static readonly string MainWindowViewModel = "MainWindowViewModel";
        /// <summary>
        /// The Cef window pair mirrors MainWindow, just as CefMainViewRegion mirrors MainViewRegion
        /// among the region keys.
        /// </summary>
        public static readonly string MainCefWindow = "MainCefWindow";
        public static readonly string MainCefWindowViewModel = "MainCefWindowViewModel";

        /// <summary>
        /// There are three player window pairs side by side, named by the stems Vlc, FFmpeg and
        /// Mpv, and each has its own view-model key.
        /// </summary>
        public static readonly string PlayerVlcWindow = "PlayerVlcWindow";
        public static readonly string PlayerVlcWindowViewModel = "PlayerVlcWindowViewModel";
        public static readonly string PlayerFFmpegWindow = "PlayerFFmpegWindow";
        public static readonly string PlayerFFmpegWindowViewModel = "PlayerFFmpegWindowViewModel";
        public static readonly string PlayerMpvWindow = "PlayerMpvWindow";
        public static readonly string PlayerMpvWindowViewModel = "PlayerMpvWindowViewModel";

        #endregion

        #region UserControl

        /// <summary>
        /// For view keys, the view-model key is the view key plus "Model", so "FeaturedView"
        /// becomes "FeaturedViewModel". Keep this pattern when adding a pair here or in
        /// PopupWindow.
        /// </summary>
        public static readonly string FeaturedView = "FeaturedView";
        public static readonly string FeaturedViewModel = "FeaturedViewModel";
        /// <summary>
        /// Each string matches its field exactly, including the shortened parts of the name, so
        /// look up keys by their spelling as written.
        /// </summary>
        public static readonly string FeaturedLstView = "FeaturedLstView";
        public static readonly string FeaturedLstViewModel = "FeaturedLstViewModel";
        public static readonly string FeaturedCatMoreView = "FeaturedCatMoreView";
        public static readonly string FeaturedCatMoreViewModel = "FeaturedCatMoreViewModel";

        /// <summary>
        /// There are eight Movielists pairs here, from MovielistsView to MovielistsOtherView.
        /// MovielistsSearchView and MovielistsSelectCoverView are in the PopupWindow group.
        /// </summary>
        public static readonly string MovielistsView = "MovielistsView";
        public static readonly string MovielistsViewModel = "MovielistsViewModel";
        public static readonly string MovielistsPopularView = "MovielistsPopularView";
        public static readonly string MovielistsPopularViewModel = "MovielistsPopularViewModel";
        public static readonly string MovielistsMineView = "MovielistsMineView";
        public static readonly string MovielistsMineViewModel = "MovielistsMineViewModel";
        public static readonly string MovielistsCollectionsView = "MovielistsCollectionsView";
        public static readonly string MovielistsCollectionsViewModel = "MovielistsCollectionsViewModel";
        public static readonly string MovielistsMoreView = "MovielistsMoreView";
        public static readonly string MovielistsMoreViewModel = "MovielistsMoreViewModel";
        public static readonly string MovielistsEditView = "MovielistsEditView";
        public static readonly string MovielistsEditViewModel = "MovielistsEditViewModel";
        public static readonly string MovielistsSortEditView = "MovielistsSortEditView";
        public static readonly string MovielistsSortEditViewModel = "MovielistsSortEditViewModel";
        public static readonly string MovielistsOtherView = "MovielistsOtherView";
        public static readonly string MovielistsOtherViewModel = "MovielistsOtherViewModel";

        /// <summary>
        /// There are six MyLibrary pairs: the library view itself plus Favorites, Recommended,
        /// Waiting, Watched and Watching.
        /// </summary>
        public static readonly string MyLibraryView = "MyLibraryView";
        public static readonly string MyLibraryViewModel = "MyLibraryViewModel";
        public static readonly string MyLibraryFavoritesView = "MyLibraryFavoritesView";
        public static readonly string MyLibraryFavoritesViewModel = "MyLibraryFavoritesViewModel";
        public static readonly string MyLibraryRecommendedView = "MyLibraryRecommendedView";
        public static readonly string MyLibraryRecommendedViewModel = "MyLibraryRecommendedViewModel";
        public static readonly string MyLibraryWaitingView = "MyLibraryWaitingView";
        public static readonly string MyLibraryWaitingViewModel = "MyLibraryWaitingViewModel";
        public static readonly string MyLibraryWatchedView = "MyLibraryWatchedView";
        public static readonly string MyLibraryWatchedViewModel = "MyLibraryWatchedViewModel";
        public static readonly string MyLibraryWatchingView = "MyLibraryWatchingView";
        public static readonly string MyLibraryWatchingViewModel = "MyLibraryWatchingViewModel";

        /// <summary>
        /// The stems differ: DownloadsView is plural, while the list keys use the singular
        /// Download. DetailDownloadView and DownloadSubtitleView are in PopupWindow. Match each
        /// string exactly as spelled.
        /// </summary>
        public static readonly string DownloadsView = "DownloadsView";
        public static readonly string DownloadsViewModel = "DownloadsViewModel";
        public static readonly string DownloadLstView = "DownloadLstView";
        public static readonly string DownloadLstViewModel = "DownloadLstViewModel";
        public static readonly string DownloadLstTaskView = "DownloadLstTaskView";
        public static readonly string DownloadLstTaskViewModel = "DownloadLstTaskViewModel";
        public static readonly string DownloadLstSeasonView = "DownloadLstSeasonView";
        public static readonly string DownloadLstSeasonViewModel = "DownloadLstSeasonViewModel";

        /// <summary>
        /// These remaining UserControl pairs, from Movies to NewsCenter, have no region key with
        /// the same stem.
        /// </summary>
        public static readonly string MoviesView = "MoviesView";
        public static readonly string MoviesViewModel = "MoviesViewModel";
        public static readonly string TVShowsView = "TVShowsView";
        public static readonly string TVShowsViewModel = "TVShowsViewModel";
        public static readonly string SearchView = "SearchView";
        public static readonly string SearchViewModel = "SearchViewModel";
        public static readonly string SettingsView = "SettingsView";
        public static readonly string SettingsViewModel = "SettingsViewModel";
        public static readonly string CefBrowserView = "CefBrowserView";
        public static readonly string CefBrowserViewModel = "CefBrowserViewModel";
        public static readonly string HistoryView = "HistoryView";
        public static readonly string HistoryViewModel = "HistoryViewModel";
        public static readonly string NewsCenterView = "NewsCenterView";
        public static readonly string NewsCenterViewModel = "NewsCenterViewModel";

        #endregion

        #region PopupWindow

        /// <summary>
        /// Popup keys follow the same view plus "Model" rule. The movie and TV detail keys use the
        /// stems MovieDetail and TVDetail, which are separate from MoviesView and TVShowsView
        /// above.
        /// </summary>
        public static readonly string MovieDetailView = "MovieDetailView";
        public static readonly string MovieDetailViewModel = "MovieDetailViewModel";
        public static readonly string TVDetailView = "TVDetailView";
        public static readonly string TVDetailViewModel = "TVDetailViewModel";

        /// <summary>
        /// ActorDetailView is a different key from ActorView further down in this group.
        /// </summary>
        public static readonly string ActorDetailView = "ActorDetailView";
        public static readonly string ActorDetailViewModel = "ActorDetailViewModel";

        /// <summary>
        /// Playlist and comment keys are interleaved here. PlaylistListView spells out List while
        /// CommentLstView does not, so each must be matched as written. More comment keys,
        /// CommentReport and CommentWrite, come later.
        /// </summary>
        public static readonly string PlaylistRankView = "PlaylistRankView";
        public static readonly string PlaylistRankViewModel = "PlaylistRankViewModel";
        public static readonly string PlaylistListView = "PlaylistListView";
        public static readonly string PlaylistListViewModel = "PlaylistListViewModel";
        public static readonly string CommentLstView = "CommentLstView";
        public static readonly string CommentLstViewModel = "CommentLstViewModel";
        public static readonly string PlaylistDetailView = "PlaylistDetailView";
        public static readonly string PlaylistDetailViewModel = "PlaylistDetailViewModel";
        public static readonly string CommentView = "CommentView";
        public static readonly string CommentViewModel = "CommentViewModel";

        /// <summary>
        /// This group is not sorted by name, so locate a key by searching for it rather than by its
        /// position.
        /// </summary>
        public static readonly string DetailFeedbackView = "DetailFeedbackView";
        public static readonly string DetailFeedbackViewModel = "DetailFeedbackViewModel";
        public static readonly string TooltipView = "TooltipView";
        public static readonly string TooltipViewModel = "TooltipViewModel";
        public static readonly string DetailNewPlaylistView = "DetailNewPlaylistView";
        public static readonly string DetailNewPlaylistViewModel = "DetailNewPlaylistViewModel";
        public static readonly string DeviceManagementView = "DeviceManagementView";
        public static readonly string DeviceManagementViewModel = "DeviceManagementViewModel";
        public static readonly string LibraryExportView = "LibraryExportView";
        public static readonly string LibraryExportViewModel = "LibraryExportViewModel";
        public static readonly string DetailDownloadView = "DetailDownloadView";
        public static readonly string DetailDownloadViewModel = "DetailDownloadViewModel";
        public static readonly string LoginView = "LoginView";
        public static readonly string LoginViewModel = "LoginViewModel";
        public static readonly string AboutView = "AboutView";
        public static readonly string AboutViewModel = "AboutViewModel";
        public static readonly string AskAboutView = "AskAboutView";
        public static readonly string AskAboutViewModel = "AskAboutViewModel";
        public static readonly string NotesView = "NotesView";
        public static readonly string NotesViewModel = "NotesViewModel";
        public static readonly string UpdateView = "UpdateView";
        public static readonly string UpdateViewModel = "UpdateViewModel";
        public static readonly string LoadingView = "LoadingView";
        public static readonly string LoadingViewModel = "LoadingViewModel";
        public static readonly string DownloadSubtitleView = "DownloadSubtitleView";
        public static readonly string DownloadSubtitleViewModel = "DownloadSubtitleViewModel";
        public static readonly string SpeedTestView = "SpeedTestView";
        public static readonly string SpeedTestViewModel = "SpeedTestViewModel";
        /// <summary>
        /// These comment keys sit apart from the CommentLst and Comment keys listed earlier in this
        /// group.
        /// </summary>
        public static readonly string CommentReportView = "CommentReportView";
        public static readonly string CommentReportViewModel = "CommentReportViewModel";
        public static readonly string CommentWriteView = "CommentWriteView";
        public static readonly string CommentWriteViewModel = "CommentWriteViewModel";
        public static readonly string ActorView = "ActorView";
        public static readonly string ActorViewModel = "ActorViewModel";
        public static readonly string ImageBrowserView = "ImageBrowserView";
        public static readonly string ImageBrowserViewModel = "ImageBrowserViewModel";
        public static readonly string ColorPickerView = "ColorPickerView";
        public static readonly string ColorPickerViewModel = "ColorPickerViewModel";
        public static readonly string EpisodeSkipView = "EpisodeSkipView";
        public static readonly string EpisodeSkipViewModel = "EpisodeSkipViewModel";
        /// <summary>
        /// Three player pairs: AudioDelay, Brightness and NetworkCaching. PlayerView itself appears
        /// further down.
        /// </summary>
        public static readonly string PlayerAudioDelayView = "PlayerAudioDelayView";
        public static readonly string PlayerAudioDelayViewModel = "PlayerAudioDelayViewModel";
        public static readonly string PlayerBrightnessView = "PlayerBrightnessView";
        public static readonly string PlayerBrightnessViewModel = "PlayerBrightnessViewModel";
        public static readonly string PlayerNetworkCachingView = "PlayerNetworkCachingView";
        public static readonly string PlayerNetworkCachingViewModel = "PlayerNetworkCachingViewModel";
        /// <summary>
        /// Two pairs share the Screen stem and follow the same naming rule as their neighbours.
        /// </summary>
        public static readonly string ScreenFamilyView = "ScreenFamilyView";
        public static readonly string ScreenFamilyViewModel = "ScreenFamilyViewModel";
        public static readonly string ScreenMaximumView = "ScreenMaximumView";
        public static readonly string ScreenMaximumViewModel = "ScreenMaximumViewModel";
        public static readonly string TCView = "TCView";
        public static readonly string TCViewModel = "TCViewModel";
        /// <summary>
        /// These two Movielists keys live here, while the other eight Movielists pairs are under
        /// UserControl.
        /// </summary>
        public static readonly string MovielistsSearchView = "MovielistsSearchView";
        public static readonly string MovielistsSearchViewModel = "MovielistsSearchViewModel";
        public static readonly string MovielistsSelectCoverView = "MovielistsSelectCoverView";
        public static readonly string MovielistsSelectCoverViewModel = "MovielistsSelectCoverViewModel";
        public static readonly string AudioLanguagePriorityView = "AudioLanguagePriorityView";
        public static readonly string AudioLanguagePriorityViewModel = "AudioLanguagePriorityViewModel";
        /// <summary>
        /// There are eleven subtitle pairs, from SubtitleContent to SubtitleVote, in alphabetical
        /// order within this run. Keep that order when inserting new ones.
        /// </summary>
        public static readonly string SubtitleContentView = "SubtitleContentView";
        public static readonly string SubtitleContentViewModel = "SubtitleContentViewModel";
        public static readonly string SubtitleControlView = "SubtitleControlView";
        public static readonly string SubtitleControlViewModel = "SubtitleControlViewModel";
        public static readonly string SubtitleDelayListView = "SubtitleDelayListView";
        public static readonly string SubtitleDelayListViewModel = "SubtitleDelayListViewModel";
        public static readonly string SubtitleDelayRecommendView = "SubtitleDelayRecommendView";
        public static readonly string SubtitleDelayRecommendViewModel = "SubtitleDelayRecommendViewModel";
        public static readonly string SubtitleFontFamilyView = "SubtitleFontFamilyView";
        public static readonly string SubtitleFontFamilyViewModel = "SubtitleFontFamilyViewModel";
        public static readonly string SubtitleFontSettingsView = "SubtitleFontSettingsView";
        public static readonly string SubtitleFontSettingsViewModel = "SubtitleFontSettingsViewModel";
        public static readonly string SubtitleFontSizeView = "SubtitleFontSizeView";
        public static readonly string SubtitleFontSizeViewModel = "SubtitleFontSizeViewModel";
        public static readonly string SubtitlePreviewView = "SubtitlePreviewView";
        public static readonly string SubtitlePreviewViewModel = "SubtitlePreviewViewModel";
        public static readonly string SubtitleTranscodeView = "SubtitleTranscodeView";
        public static readonly string SubtitleTranscodeViewModel = "SubtitleTranscodeViewModel";
        public static readonly string SubtitleTranslateView = "SubtitleTranslateView";
        public static readonly string SubtitleTranslateViewModel = "SubtitleTranslateViewModel";
        public static readonly string SubtitleVoteView = "SubtitleVoteView";
        public static readonly string SubtitleVoteViewModel = "SubtitleVoteViewModel";
        /// <summary>
        /// This is the view that shares its stem with PlayerViewRegionName in the Region group.
        /// </summary>
        public static readonly string PlayerView = "PlayerView";
        public static readonly string PlayerViewModel = "PlayerViewModel";
        /// <summary>
        /// Four video list pairs, Quality, Audio, Subtitle and Episode, all spelled with Lst in
        /// both the field and the string.
        /// </summary>
        public static readonly string VideoQualityLstView = "VideoQualityLstView";
        public static readonly string VideoQualityLstViewModel = "VideoQualityLstViewModel";
        public static readonly string VideoAudioLstView = "VideoAudioLstView";
        public static readonly string VideoAudioLstViewModel = "VideoAudioLstViewModel";
        public static readonly string VideoSubtitleLstView = "VideoSubtitleLstView";
        public static readonly string VideoSubtitleLstViewModel = "VideoSubtitleLstViewModel";
        public static readonly string VideoEpisodeLstView = "VideoEpisodeLstView";
        public static readonly string VideoEpisodeLstViewModel = "VideoEpisodeLstViewModel";

        #endregion
    }
}
