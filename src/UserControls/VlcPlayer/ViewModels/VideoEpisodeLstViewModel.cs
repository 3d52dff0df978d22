/*
 * Backs an episode picker that lists a title's episodes either by season or by year. Its inputs (a
 * detail model and the playing episode) arrive as keyed messages on the shared event aggregator.
 * It restores a saved filter for the detail id, then fills EpisodeLst from per-season or per-year
 * caches, or from an interface call whose string result is parsed off the UI thread. Season and
 * year setters start loads, and a generation counter lets only the newest load touch the list and
 * the loading flag. Playing an episode saves the filter and publishes messages that close the
 * popup and start playback.
 */
using DalroTia.Resources.Extensions;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    internal class VideoEpisodeLstViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        /// <summary>
        /// Episode caches keyed by season number and by year. The loaders fill them, the playing
        /// season can be seeded from the detail model, and an Unsubscribe message clears both.
        /// </summary>
        private readonly Dictionary<int, List<Models.EpisodeItem>> _episodesBySeason = new();
        private readonly Dictionary<int, List<Models.EpisodeItem>> _episodesByYear = new();

        /// <summary>
        /// Each load increments this and keeps its own copy, then compares after every await. For
        /// example, a season 1 fetch holds generation 5; picking season 2 makes it 6, so the late
        /// season 1 result is dropped.
        /// </summary>
        private int _loadGeneration;
        /// <summary>
        /// True only while ApplySavedOrDefaultFilter runs. PersistFilter returns early while it is
        /// set.
        /// </summary>
        private bool _suppressPersist;

        private Models.MTDetailModel _mtDetail;
        private Models.EpisodeItem _playingEpisode;
        private int _selectedSeason = 1;
        private bool _isYearMode;
        private bool _isFilterPopupOpen;
        private int _selectedYear;

        private List<Models.EpisodeItem> _episodeLst = new();

        public VideoEpisodeLstViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            // Sent before this instance subscribes, so only an older instance still listening on
            // this key gets it. That instance unsubscribes and clears its caches, leaving the new
            // one as the only handler.
            _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new Helper.KeyDictionary(
                PrismManager.VideoEpisodeLstViewModel,
                new Dictionary<string, object> { { "Unsubscribe", null } }));

            // The handler runs synchronously on the publisher's thread and is held by a weak
            // reference. The filter passes only messages keyed to this view model.
            _eventAggregator.GetEvent<Helper.MessageSentEvent>().Subscribe(
                OnMessageReceived,
                ThreadOption.PublisherThread,
                false,
                (msg) => msg.Key.Equals(PrismManager.VideoEpisodeLstViewModel));

            // Opens the popup but never closes it. The can-execute state follows CanOpenFilter and
            // is re-queried in RaiseFilterUi.
            ToggleFilterPopupCommand = new DelegateCommand(() =>
            {
                if (!CanOpenFilter || IsFilterPopupOpen)
                    return;

                IsFilterPopupOpen = true;
            }, () => CanOpenFilter);

            CloseFilterPopupCommand = new DelegateCommand(() =>
            {
                IsFilterPopupOpen = false;
            });

            // Closes the filter popup and publishes "PopEpisodes" false so the player view hides
            // the episode popup.
            CloseEpisodePopupCommand = new DelegateCommand(() =>
            {
                IsFilterPopupOpen = false;
                _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new Helper.KeyDictionary(
                    PrismManager.PlayerView,
                    new Dictionary<string, object> { { "PopEpisodes", false } }));
            });

            SelectSeasonChipCommand = new DelegateCommand<object>((p) =>
            {
                // Accepts a chip or a raw int. Anything else maps to 0 and, like a negative value,
                // is ignored.
                int season = p is FilterChip chip ? chip.Value : (p is int i ? i : 0);
                if (season <= 0)
                    return;

                IsFilterPopupOpen = false;
                SelectSeason(season);
            });

            SelectYearChipCommand = new DelegateCommand<object>((p) =>
            {
                int year = p is FilterChip chip ? chip.Value : (p is int i ? i : 0);
                // Rejects 0 and any year not in Years. A -1 "Unreleased" year passes when it is
                // listed.
                if (year == 0 || !Years.Contains(year))
                    return;

                IsFilterPopupOpen = false;
                SelectYear(year);
            });

            EpisodePlayCommand = new DelegateCommand<object>((p) =>
            {
                if (p is not Models.EpisodeItem item)
                    return;

                // Picking the episode that is already playing only closes the popup.
                if (item.id == PlayingEpisode?.id)
                {
                    _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new Helper.KeyDictionary(
                        PrismManager.PlayerView,
                        new Dictionary<string, object> { { "PopEpisodes", false } }));
                    return;
                }

                // An episode whose code_file is not 1 gets a "No Resources" tooltip and is not
                // played.
                if (item.code_file != 1)
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters
                    {
                        { "Msg", new Interface.CodeMsgModel { code = 0, msg = "No Resources" } }
                    });
                    return;
                }

                // Saved before playback so this mode and year come back the next time this detail
                // id is opened.
                PersistFilter();

                _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new Helper.KeyDictionary(
                    PrismManager.PlayerView,
                    new Dictionary<string, object> { { "PopEpisodes", false } }));

                _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new Helper.KeyDictionary(
                    PrismManager.PlayerViewModel,
                    new Dictionary<string, object> { { "PlaySelectedEpisode", item } }));
            });
        }

        #region Properties

        public Models.MTDetailModel MTDetail
        {
            get => _mtDetail;
            set => SetProperty(ref _mtDetail, value);
        }

        public Models.EpisodeItem PlayingEpisode
        {
            get => _playingEpisode;
            set => SetProperty(ref _playingEpisode, value);
        }

        public bool IsYearMode
        {
            get => _isYearMode;
            // The chip lists and the title depend on the mode, so all three are re-raised when it
            // changes. Changing the mode does not start a load by itself.
            private set
            {
                if (!SetProperty(ref _isYearMode, value))
                    return;

                RaisePropertyChanged(nameof(FilterTitle));
                RaisePropertyChanged(nameof(SeasonChips));
                RaisePropertyChanged(nameof(YearChips));
            }
        }

        public bool IsFilterPopupOpen
        {
            get => _isFilterPopupOpen;
            set => SetProperty(ref _isFilterPopupOpen, value);
        }

        public int SelectedSeason
        {
            get => _selectedSeason;
            set
            {
                if (!SetProperty(ref _selectedSeason, value))
                    return;

                RaisePropertyChanged(nameof(FilterTitle));
                RaisePropertyChanged(nameof(SeasonChips));

                // The net effect is that a cached season is reused and an uncached one is fetched.
                // In year mode nothing loads here.
                if (!IsYearMode && value > 0)
                    _ = LoadSeasonAsync(value, forceReload: EpisodeLst.Count == 0 && !HasSeasonCache(value));
            }
        }

        public int SelectedYear
        {
            get => _selectedYear;
            set
            {
                if (!SetProperty(ref _selectedYear, value))
                    return;

                RaisePropertyChanged(nameof(FilterTitle));
                RaisePropertyChanged(nameof(YearChips));

                // Loads only in year mode, and only for a nonzero year; -1 is allowed.
                if (IsYearMode && value != 0)
                    _ = LoadYearAsync(value, forceReload: EpisodeLst.Count == 0 && !HasYearCache(value));
            }
        }

        public string FilterTitle
        {
            get
            {
                // -1 is shown as "Unreleased". In season mode, season 2 of 5 reads "SEASON 2/5",
                // while one or no seasons gives "SEASON 2".
                if (IsYearMode)
                    return SelectedYear == -1 ? "Unreleased" : $"{SelectedYear}";

                int total = Seasons.Count;
                return total <= 1
                    ? $"SEASON {SelectedSeason}"
                    : $"SEASON {SelectedSeason}/{total}";
            }
        }

        /// <summary>
        /// Falls back first to the playing episode's season, then to an empty list. Both fallbacks
        /// build a new list on every read.
        /// </summary>
        public List<int> Seasons
        {
            get
            {
                if (MTDetail?.season?.Count > 0)
                    return MTDetail.season;

                if (PlayingEpisode != null && PlayingEpisode.season > 0)
                    return new List<int> { PlayingEpisode.season };

                return new List<int>();
            }
        }

        /// <summary>
        /// Drops 0 entries and builds a new list on every read.
        /// </summary>
        public List<int> Years => MTDetail?.years?.Where(y => y != 0).ToList() ?? new List<int>();

        public bool HasYears => Years.Count > 0;
        public bool HasMultipleSeasons => Seasons.Count > 1;
        public bool CanOpenFilter => HasMultipleSeasons || HasYears;

        /// <summary>
        /// Rebuilt on every read. A chip is selected only in season mode.
        /// </summary>
        public List<FilterChip> SeasonChips => Seasons
            .Select(n => new FilterChip
            {
                Value = n,
                DisplayText = n.ToString(),
                IsSelected = !IsYearMode && n == SelectedSeason
            })
            .ToList();

        public List<FilterChip> YearChips => Years
            .Select(y => new FilterChip
            {
                Value = y,
                DisplayText = y == -1 ? "Unreleased" : y.ToString(),
                IsSelected = IsYearMode && y == SelectedYear
            })
            .ToList();

        public List<Models.EpisodeItem> EpisodeLst
        {
            get => _episodeLst;
            // Null becomes an empty list, so the Count checks elsewhere always have a list to
            // test.
            set => SetProperty(ref _episodeLst, value ?? new List<Models.EpisodeItem>());
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public DelegateCommand ToggleFilterPopupCommand { get; }
        public DelegateCommand CloseFilterPopupCommand { get; }
        public DelegateCommand CloseEpisodePopupCommand { get; }
        public DelegateCommand<object> SelectSeasonChipCommand { get; }
        public DelegateCommand<object> SelectYearChipCommand { get; }
        public DelegateCommand<object> EpisodePlayCommand { get; }

        #endregion

        #region Message handling

        /// <summary>
        /// Handles a control message or a data update. After a data update it restores the filter,
        /// refreshes the bindings, and starts exactly one load for the active mode.
        /// </summary>
        private void OnMessageReceived(Helper.KeyDictionary message)
        {
            var dict = message.Value;
            if (dict == null)
                return;

            // Detaches this handler and drops the cached and displayed episodes.
            if (dict.ContainsKey("Unsubscribe"))
            {
                _eventAggregator.GetEvent<Helper.MessageSentEvent>()
                    .Unsubscribe(OnMessageReceived);
                ClearEpisodeCache();
                return;
            }

            if (dict.ContainsKey("CloseFilterPopup"))
            {
                IsFilterPopupOpen = false;
                return;
            }

            // Both keys are optional. A missing or mistyped value keeps the previous detail or
            // episode.
            if (dict.GetValueOrDefault("MTDetail") is Models.MTDetailModel mtDetail)
                MTDetail = mtDetail;

            if (dict.GetValueOrDefault("Episode") is Models.EpisodeItem episode)
                PlayingEpisode = episode;

            // Seeding runs before the filter is applied so that the playing season can be served
            // from cache without a fetch.
            SeedCurrentSeasonFromDetail();
            IsFilterPopupOpen = false;
            ApplySavedOrDefaultFilter();
            RaiseFilterUi();

            if (IsYearMode)
            {
                // Falls back to the first listed year when no year is selected. If nothing nonzero
                // is found, no load starts.
                int year = SelectedYear != 0
                    ? SelectedYear
                    : (Years.FirstOrDefault() is var y && y != 0 ? y : 0);

                if (year != 0)
                {
                    bool forceReload = EpisodeLst.Count == 0 || !HasYearCache(year);
                    // The setter starts the load when the year changes. If the year is unchanged,
                    // SetProperty returns false and the setter starts nothing, so the load is
                    // called directly.
                    if (SelectedYear != year)
                        SelectedYear = year;
                    else
                        _ = LoadYearAsync(year, forceReload);
                }
                return;
            }

            // The chain is the selected season, then the playing episode's season, then the first
            // listed season, then 1.
            int targetSeason = SelectedSeason > 0
                ? SelectedSeason
                : (PlayingEpisode?.season > 0
                    ? PlayingEpisode.season
                    : (Seasons.FirstOrDefault() is var s && s > 0 ? s : 1));

            bool forceSeasonReload = EpisodeLst.Count == 0 || !HasSeasonCache(targetSeason);
            if (SelectedSeason != targetSeason)
                SelectedSeason = targetSeason;
            else
                _ = LoadSeasonAsync(targetSeason, forceSeasonReload);
        }

        #endregion

        #region Filter

        /// <summary>
        /// Writes the backing fields directly so the season and year setters do not start loads.
        /// OnMessageReceived starts the single load afterward.
        /// </summary>
        private void ApplySavedOrDefaultFilter()
        {
            _suppressPersist = true;
            try
            {
                // For example, a playing episode in season 3 gives 3. With no playing season and
                // Seasons [2, 4] it gives 2, and with neither it gives 1.
                int activeSeason = PlayingEpisode?.season > 0
                    ? PlayingEpisode.season
                    : (Seasons.FirstOrDefault() is var s && s > 0 ? s : 1);

                var saved = MTDetail != null
                    ? Helper.TvEpisodeFilterStore.TryGet(MTDetail.id)
                    : null;

                // A saved year mode is honoured only if its year is still in Years. Otherwise
                // season mode is used.
                if (saved is { IsYearMode: true, Year: not 0 } && HasYears && Years.Contains(saved.Year))
                {
                    IsYearMode = true;
                    _selectedYear = saved.Year;
                    _selectedSeason = activeSeason;
                    RaisePropertyChanged(nameof(SelectedYear));
                    RaisePropertyChanged(nameof(SelectedSeason));
                }
                else
                {
                    IsYearMode = false;
                    // In season mode a saved, still-listed year is kept as the selected year even
                    // though it is not shown.
                    _selectedYear = saved is { Year: not 0 } && HasYears && Years.Contains(saved.Year)
                        ? saved.Year : 0;
                    _selectedSeason = activeSeason;
                    RaisePropertyChanged(nameof(SelectedYear));
                    RaisePropertyChanged(nameof(SelectedSeason));
                }
            }
            finally
            {
                _suppressPersist = false;
            }
        }

        /// <summary>
        /// Leaves year mode first because the season setter and the loader's checks both require
        /// season mode. The same season can't fire the setter, so it is loaded directly.
        /// </summary>
        private void SelectSeason(int season)
        {
            if (IsYearMode)
                IsYearMode = false;

            // Switching back from year mode leaves year episodes in the list, so the season cache
            // decides whether a fetch happens.
            bool forceReload = EpisodeLst.Count == 0 || !HasSeasonCache(season);
            if (SelectedSeason == season)
                _ = LoadSeasonAsync(season, forceReload);
            else
                SelectedSeason = season;

            RaisePropertyChanged(nameof(SeasonChips));
            RaisePropertyChanged(nameof(YearChips));
        }

        private void SelectYear(int year)
        {
            if (!IsYearMode)
                IsYearMode = true;

            bool forceReload = EpisodeLst.Count == 0 || !HasYearCache(year);
            if (SelectedYear == year)
                _ = LoadYearAsync(year, forceReload);
            else
                SelectedYear = year;

            RaisePropertyChanged(nameof(SeasonChips));
            RaisePropertyChanged(nameof(YearChips));
        }

        /// <summary>
        /// Only the mode and the year are stored, and the year is 0 in season mode. The season
        /// itself is not saved.
        /// </summary>
        private void PersistFilter()
        {
            if (_suppressPersist || MTDetail == null)
                return;

            Helper.TvEpisodeFilterStore.Save(MTDetail.id, IsYearMode, IsYearMode ? SelectedYear : 0);
        }

        /// <summary>
        /// These computed properties read MTDetail and PlayingEpisode, so they are re-raised after
        /// a data message. The toggle command's can-execute is refreshed along with them.
        /// </summary>
        private void RaiseFilterUi()
        {
            RaisePropertyChanged(nameof(Seasons));
            RaisePropertyChanged(nameof(Years));
            RaisePropertyChanged(nameof(HasYears));
            RaisePropertyChanged(nameof(HasMultipleSeasons));
            RaisePropertyChanged(nameof(CanOpenFilter));
            RaisePropertyChanged(nameof(SeasonChips));
            RaisePropertyChanged(nameof(YearChips));
            RaisePropertyChanged(nameof(FilterTitle));
            ToggleFilterPopupCommand.RaiseCanExecuteChanged();
        }

        #endregion

        #region Cache loaders

        private bool HasSeasonCache(int season) =>
            _episodesBySeason.TryGetValue(season, out var cached) && cached?.Count > 0;

        private bool HasYearCache(int year) =>
            _episodesByYear.TryGetValue(year, out var cached) && cached?.Count > 0;

        /// <summary>
        /// If the detail's episode list contains the playing season, that whole list becomes the
        /// cache for that season. An existing cache entry is never replaced.
        /// </summary>
        private void SeedCurrentSeasonFromDetail()
        {
            if (MTDetail?.episode == null || MTDetail.episode.Count == 0 || PlayingEpisode == null)
                return;

            int playingSeason = PlayingEpisode.season;
            if (!MTDetail.episode.Any(x => x.season == playingSeason))
                return;

            if (!_episodesBySeason.ContainsKey(playingSeason))
                _episodesBySeason[playingSeason] = MTDetail.episode;
        }

        private async Task LoadSeasonAsync(int season, bool forceReload = false)
        {
            // Taken before the cache check, so even a cache hit makes any in-flight fetch stale.
            int generation = ++_loadGeneration;

            // The cache-hit path finishes synchronously. It assigns a copy, so SetProperty sees a
            // new instance and notifies.
            if (!forceReload && HasSeasonCache(season))
            {
                var cached = _episodesBySeason[season];
                RefreshPlayingFlags(cached);
                EpisodeLst = new List<Models.EpisodeItem>(cached);
                IsLoading = false;
                return;
            }

            IsLoading = true;
            EpisodeLst = new List<Models.EpisodeItem>();

            try
            {
                // An empty dispatcher call at Render priority gives the cleared list and the
                // loading state a chance to render before the fetch.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                }, System.Windows.Threading.DispatcherPriority.Render);

                // Abandons the load if a newer one started, the mode switched, or the selection
                // moved. The finally block still runs.
                if (generation != _loadGeneration || IsYearMode || SelectedSeason != season)
                    return;

                List<Models.EpisodeItem> list = null;
                if (MTDetail != null)
                {
                    // Requested by season, with year 0.
                    string str = await Interface.MbpInterface.TV_episodeAsync(MTDetail.id, season, 0, 1);
                    if (generation != _loadGeneration || IsYearMode || SelectedSeason != season)
                        return;

                    list = await ParseEpisodeListAsync(str);
                    if (list != null)
                    {
                        _episodesBySeason[season] = list;
                        // When the fetched season is the playing one, the result also replaces the
                        // detail model's episode list.
                        if (PlayingEpisode != null && season == PlayingEpisode.season && MTDetail != null)
                            MTDetail.episode = list;
                    }
                    else
                    {
                        // A failed or empty parse drops any cached entry, so the next selection of
                        // this season fetches again.
                        _episodesBySeason.Remove(season);
                    }
                }

                if (generation != _loadGeneration || IsYearMode || SelectedSeason != season)
                    return;

                if (list != null)
                {
                    RefreshPlayingFlags(list);
                    // Assigned on the dispatcher at Background priority, with the staleness check
                    // repeated at that point.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (generation != _loadGeneration || IsYearMode || SelectedSeason != season)
                            return;
                        EpisodeLst = new List<Models.EpisodeItem>(list);
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            finally
            {
                // Clears IsLoading only if this load is still the newest. Early returns inside try
                // also reach this.
                await FinishLoadingAsync(generation);
            }
        }

        /// <summary>
        /// Mirrors LoadSeasonAsync with year-mode checks. Unlike the season loader, it never
        /// updates the detail model's episode list.
        /// </summary>
        private async Task LoadYearAsync(int year, bool forceReload = false)
        {
            int generation = ++_loadGeneration;

            if (!forceReload && HasYearCache(year))
            {
                var cached = _episodesByYear[year];
                RefreshPlayingFlags(cached);
                EpisodeLst = new List<Models.EpisodeItem>(cached);
                IsLoading = false;
                return;
            }

            IsLoading = true;
            EpisodeLst = new List<Models.EpisodeItem>();

            try
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                }, System.Windows.Threading.DispatcherPriority.Render);

                if (generation != _loadGeneration || !IsYearMode || SelectedYear != year)
                    return;

                List<Models.EpisodeItem> list = null;
                if (MTDetail != null)
                {
                    // Requested by year, with season 0.
                    string str = await Interface.MbpInterface.TV_episodeAsync(MTDetail.id, 0, year, 1);
                    if (generation != _loadGeneration || !IsYearMode || SelectedYear != year)
                        return;

                    list = await ParseEpisodeListAsync(str);
                    if (list != null)
                        _episodesByYear[year] = list;
                    else
                        _episodesByYear.Remove(year);
                }

                if (generation != _loadGeneration || !IsYearMode || SelectedYear != year)
                    return;

                if (list != null)
                {
                    RefreshPlayingFlags(list);
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (generation != _loadGeneration || !IsYearMode || SelectedYear != year)
                            return;
                        EpisodeLst = new List<Models.EpisodeItem>(list);
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            finally
            {
                await FinishLoadingAsync(generation);
            }
        }

        /// <summary>
        /// Parses on the thread pool. An empty list is turned into null without a dialog. A failed
        /// parse shows the returned code in a tooltip through a synchronous dispatcher Invoke, and
        /// then also returns null.
        /// </summary>
        private async Task<List<Models.EpisodeItem>> ParseEpisodeListAsync(string json)
        {
            return await Task.Run(() =>
            {
                var list = Interface.IFHandle.Analyze<List<Models.EpisodeItem>>(json, out var code);
                if (list != null)
                    return list.Count > 0 ? list : null;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", code } });
                });
                return null;
            });
        }

        /// <summary>
        /// The generation is checked before dispatching and again on the dispatcher, because a
        /// newer load can start in between.
        /// </summary>
        private async Task FinishLoadingAsync(int generation)
        {
            if (generation != _loadGeneration)
                return;

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (generation == _loadGeneration)
                    IsLoading = false;
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Mutates the items in place, including cached ones. Only items whose id matches the
        /// playing episode get the flag; all others are reset.
        /// </summary>
        private void RefreshPlayingFlags(IEnumerable<Models.EpisodeItem> list)
        {
            if (list == null)
                return;

            foreach (var item in list)
                item.IsPlaying = PlayingEpisode != null && item.id == PlayingEpisode.id;
        }

        /// <summary>
        /// Clears both caches and the list that is shown.
        /// </summary>
        private void ClearEpisodeCache()
        {
            _episodesBySeason.Clear();
            _episodesByYear.Clear();
            EpisodeLst = new List<Models.EpisodeItem>();
        }

        #endregion
    }

    /// <summary>
    /// One selectable season or year. For years, a Value of -1 is displayed as "Unreleased".
    /// </summary>
    internal class FilterChip
    {
        public int Value { get; set; }
        public string DisplayText { get; set; } = string.Empty;
        public bool IsSelected { get; set; }
    }
}
