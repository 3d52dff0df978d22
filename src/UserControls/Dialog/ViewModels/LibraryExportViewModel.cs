/*
 * Drives a dialog where the user picks what library data to export (source, target, file format,
 * media kind, row limit and, for list exports, one movie list), asks the server for the export,
 * and saves the returned text to a file the user chooses. Each choice is stored as an index into a
 * static option array, and the display strings are read back by clamping that index. A single
 * ActivePicker string decides which dropdown is open. IsSelectingPlaylist switches between the
 * export form and a movie-list chooser. Export hands the request to a loading dialog, whose close
 * callback parses the reply and opens a save dialog on the UI thread.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels;

/// <summary>
/// Dialog view model. Its state is driven by bound commands and two-way picker flags, and it
/// reports back only through RequestClose.
/// </summary>
class LibraryExportViewModel : BindableBase, IDialogAware
{
    private readonly IDialogService _dialog;
    /// <summary>
    /// Mouse position recorded when a press on a list item begins (PickPlaylistCommand called with
    /// null). It is compared with the position on release to tell a click from a drag.
    /// </summary>
    private Point _playlistClickStart;
    private bool _isSelectingPlaylist;
    private bool _isPlaylistLoading;
    private int _sourceIndex;
    private int _targetIndex;
    private int _formatIndex;
    private int _boxTypeIndex;
    private PlaylistDetailModel _selectedPlaylist;
    private string _activePicker;
    private string _title = "Export Data";
    private string _playlistTab = "mine";
    /// <summary>
    /// The default limit index 3 selects Limits[3], which is 1000 rows.
    /// </summary>
    private int _limitIndex = 3;
    private ObservableCollection<MovielistItem> _playlistList = new();
    /// <summary>
    /// The Value strings are sent to the server as the source and are matched by OnDialogOpened and
    /// ApplyPickerValue. The array order matters because indices are stored, and OnDialogOpened
    /// hardcodes index 2 as its "playlist" fallback.
    /// </summary>
    private static readonly LibraryExportOption[] Sources = new[]
    {
        new LibraryExportOption { Title = "Watch History", Value = "history" },
        new LibraryExportOption { Title = "Favorites", Value = "collect" },
        new LibraryExportOption { Title = "MovieList", Value = "playlist" }
    };
    private static readonly LibraryExportOption[] Targets = new[]
    {
        new LibraryExportOption { Title = "Trakt", Value = "trakt" },
        new LibraryExportOption { Title = "Letterboxd", Value = "letterboxd" },
        new LibraryExportOption { Title = "Simkl", Value = "simkl" },
        new LibraryExportOption { Title = "IMDb", Value = "imdb" },
        new LibraryExportOption { Title = "GalviZa Pro", Value = "mbp" }
    };
    private static readonly LibraryExportOption[] Formats = new[]
    {
        new LibraryExportOption { Title = "CSV", Value = "csv" },
        new LibraryExportOption { Title = "JSON", Value = "json" }
    };
    /// <summary>
    /// The values are numeric strings. Export parses them with int.Parse, and OnDialogOpened
    /// matches them against the integer box_type parameter formatted as text.
    /// </summary>
    private static readonly LibraryExportOption[] BoxTypes = new[]
    {
        new LibraryExportOption { Title = "All", Value = "0" },
        new LibraryExportOption { Title = "Movies", Value = "1" },
        new LibraryExportOption { Title = "TV Shows", Value = "2" }
    };
    /// <summary>
    /// LimitOptions exposes these numbers as strings. ApplyPickerValue parses a picked value back
    /// and looks it up here, falling back to index 3 (1000) when it is not in the list.
    /// </summary>
    private static readonly int[] Limits = { 50, 100, 500, 1000, 5000, 10000 };

    public LibraryExportViewModel(IDialogService dialog)
    {
        _dialog = dialog;
        // On the movie-list page this acts as a back button and only returns to the form. The
        // dialog closes with Cancel only from the export form.
        CloseCommand = new DelegateCommand(() =>
        {
            if (IsSelectingPlaylist)
            {
                IsSelectingPlaylist = false;
                return;
            }
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        });
        // Toggles a row's dropdown: picking the open row again closes it, and picking another row
        // switches to that one.
        SelectRowCommand = new DelegateCommand<object>(p =>
        {
            var picker = $"{p}";
            ActivePicker = ActivePicker == picker ? null : picker;
        });
        // Takes either an option object or a raw value string. It does nothing when no picker is
        // open, because ApplyPickerValue needs the picker name to know which index to set.
        PickOptionCommand = new DelegateCommand<object>(p =>
        {
            if (p is LibraryExportOption option && !string.IsNullOrEmpty(ActivePicker))
                ApplyPickerValue(ActivePicker, option.Value);
            else if (p is string picker && !string.IsNullOrEmpty(ActivePicker))
                ApplyPickerValue(ActivePicker, picker);
        });
        // Requires a signed-in user, otherwise shows the login dialog. The list is fetched only
        // when it is empty: with items present, force is false and LoadPlaylistsAsync returns
        // early, so the cached list is reused.
        SelectPlaylistCommand = new DelegateCommand<object>(async _ =>
        {
            if (App.GlobalVariable.UserInfo is null)
            {
                _dialog.ShowDialog(PrismManager.LoginView, _ => { });
                return;
            }
            ActivePicker = null;
            IsSelectingPlaylist = true;
            await LoadPlaylistsAsync(PlaylistList.Count == 0);
        });
        // An empty tab or the current tab is ignored. A real switch always forces a reload,
        // because the cached list belongs to the previous tab.
        SwitchPlaylistTabCommand = new DelegateCommand<object>(async p =>
        {
            var tab = $"{p}";
            if (string.IsNullOrEmpty(tab) || tab == PlaylistTab)
            {
                return;
            }
            PlaylistTab = tab;
            await LoadPlaylistsAsync(true);
        });
        // Called twice per click: with null on press to store the start point, then with the item
        // on release. The item is selected only when the pointer moved less than the system drag
        // distance on both axes, so dragging or scrolling the list does not pick an item.
        PickPlaylistCommand = new DelegateCommand<object>(p =>
        {
            if (p is null)
            {
                _playlistClickStart = Mouse.GetPosition(null);
                return;
            }
            if (p is not MovielistItem item)
            {
                return;
            }
            var current = Mouse.GetPosition(null);
            var diff = current - _playlistClickStart;
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                SelectedPlaylist = item;
                IsSelectingPlaylist = false;
                // Raised again because the setter raises this only when the value changes;
                // re-picking the same list still refreshes the label.
                RaisePropertyChanged(nameof(PlaylistDisplay));
            }
        });
        ExportCommand = new DelegateCommand(Export);
    }

    public DelegateCommand CloseCommand { get; }
    public DelegateCommand<object> SelectRowCommand { get; }
    public DelegateCommand<object> PickOptionCommand { get; }
    public DelegateCommand<object> SelectPlaylistCommand { get; }
    public DelegateCommand<object> SwitchPlaylistTabCommand { get; }
    public DelegateCommand<object> PickPlaylistCommand { get; }
    public DelegateCommand ExportCommand { get; }
    public IList<LibraryExportOption> SourceOptions { get; } = Sources;
    public IList<LibraryExportOption> TargetOptions { get; } = Targets;
    public IList<LibraryExportOption> FormatOptions { get; } = Formats;
    public IList<LibraryExportOption> BoxTypeOptions { get; } = BoxTypes;
    /// <summary>
    /// Built per instance from Limits, so Title and Value are the same number as text, for example
    /// "1000".
    /// </summary>
    public IList<LibraryExportOption> LimitOptions { get; } = Limits.Select(x => new LibraryExportOption { Title = $"{x}", Value = $"{x}" }).ToList();
    public string Title { get => _title; set => SetProperty(ref _title, value); }
    /// <summary>
    /// Switching pages also updates the title and the inverse flag IsExportPage.
    /// </summary>
    public bool IsSelectingPlaylist
    {
        get => _isSelectingPlaylist;
        set
        {
            if (SetProperty(ref _isSelectingPlaylist, value))
            {
                Title = value ? "Select MovieList" : "Export Data";
                RaisePropertyChanged(nameof(IsExportPage));
            }
        }
    }
    public bool IsExportPage => !IsSelectingPlaylist;
    public string PlaylistTab
    {
        get => _playlistTab;
        set
        {
            if (SetProperty(ref _playlistTab, value))
            {
                RaisePropertyChanged(nameof(IsMineTab));
                RaisePropertyChanged(nameof(IsCollectTab));
            }
        }
    }
    public bool IsMineTab => PlaylistTab == "mine";
    public bool IsCollectTab => PlaylistTab == "collect";
    public bool IsPlaylistLoading { get => _isPlaylistLoading; set => SetProperty(ref _isPlaylistLoading, value); }
    /// <summary>
    /// The derived source properties read SourceIndex, so they are raised here whenever it changes.
    /// </summary>
    public int SourceIndex
    {
        get => _sourceIndex;
        set
        {
            if (SetProperty(ref _sourceIndex, value))
            {
                RaisePropertyChanged(nameof(ShowPlaylistRow));
                RaisePropertyChanged(nameof(SourceDisplay));
                RaisePropertyChanged(nameof(CurrentSource));
            }
        }
    }
    public int TargetIndex { get => _targetIndex; set { if (SetProperty(ref _targetIndex, value)) RaisePropertyChanged(nameof(TargetDisplay)); } }
    public int FormatIndex { get => _formatIndex; set { if (SetProperty(ref _formatIndex, value)) RaisePropertyChanged(nameof(FormatDisplay)); } }
    public int BoxTypeIndex { get => _boxTypeIndex; set { if (SetProperty(ref _boxTypeIndex, value)) RaisePropertyChanged(nameof(BoxTypeDisplay)); } }
    public int LimitIndex { get => _limitIndex; set { if (SetProperty(ref _limitIndex, value)) RaisePropertyChanged(nameof(LimitDisplay)); } }
    public PlaylistDetailModel SelectedPlaylist { get => _selectedPlaylist; set { if (SetProperty(ref _selectedPlaylist, value)) RaisePropertyChanged(nameof(PlaylistDisplay)); } }
    public ObservableCollection<MovielistItem> PlaylistList { get => _playlistList; set => SetProperty(ref _playlistList, value); }
    /// <summary>
    /// Holds "source", "target", "format", "box_type", "limit" or null. All five Is…PickerOpen
    /// flags are derived from it, so at most one dropdown is open at a time.
    /// </summary>
    public string ActivePicker { get => _activePicker; set { if (SetProperty(ref _activePicker, value)) { RaisePropertyChanged(nameof(IsSourcePickerOpen)); RaisePropertyChanged(nameof(IsTargetPickerOpen)); RaisePropertyChanged(nameof(IsFormatPickerOpen)); RaisePropertyChanged(nameof(IsBoxTypePickerOpen)); RaisePropertyChanged(nameof(IsLimitPickerOpen)); } } }
    public bool ShowPlaylistRow => CurrentSource == "playlist";
    /// <summary>
    /// The clamp keeps these getters in range while an index briefly holds -1 from a failed
    /// FindIndex before its fallback is applied. For example, -1 is clamped to 0, giving "history"
    /// and "Watch History".
    /// </summary>
    public string CurrentSource => Sources[Math.Clamp(SourceIndex, 0, Sources.Length - 1)].Value;
    public string SourceDisplay => Sources[Math.Clamp(SourceIndex, 0, Sources.Length - 1)].Title;
    public string TargetDisplay => Targets[Math.Clamp(TargetIndex, 0, Targets.Length - 1)].Title;
    public string FormatDisplay => Formats[Math.Clamp(FormatIndex, 0, Formats.Length - 1)].Title;
    public string BoxTypeDisplay => BoxTypes[Math.Clamp(BoxTypeIndex, 0, BoxTypes.Length - 1)].Title;
    public string LimitDisplay => $"{Limits[Math.Clamp(LimitIndex, 0, Limits.Length - 1)]}";
    public string PlaylistDisplay => SelectedPlaylist?.name ?? "Select";
    /// <summary>
    /// When a popup binding sets this to false, the picker is closed only if it is still the active
    /// one. A popup closing as another opens therefore does not close the new one.
    /// </summary>
    public bool IsSourcePickerOpen { get => ActivePicker == "source"; set { if (!value && ActivePicker == "source") ActivePicker = null; else if (value) ActivePicker = "source"; } }
    public bool IsTargetPickerOpen { get => ActivePicker == "target"; set { if (!value && ActivePicker == "target") ActivePicker = null; else if (value) ActivePicker = "target"; } }
    public bool IsFormatPickerOpen { get => ActivePicker == "format"; set { if (!value && ActivePicker == "format") ActivePicker = null; else if (value) ActivePicker = "format"; } }
    public bool IsBoxTypePickerOpen { get => ActivePicker == "box_type"; set { if (!value && ActivePicker == "box_type") ActivePicker = null; else if (value) ActivePicker = "box_type"; } }
    public bool IsLimitPickerOpen { get => ActivePicker == "limit"; set { if (!value && ActivePicker == "limit") ActivePicker = null; else if (value) ActivePicker = "limit"; } }
    public event Action<IDialogResult> RequestClose;
    public bool CanCloseDialog() => true;
    public void OnDialogClosed() { }
    /// <summary>
    /// All parameters are optional. The source defaults to "history", and a passed playlist
    /// overrides the source and switches it to the movie-list export.
    /// </summary>
    public void OnDialogOpened(IDialogParameters parameters)
    {
        var source = parameters.GetValue<string>("source") ?? "history";
        SourceIndex = Array.FindIndex(Sources, x => x.Value == source);
        if (SourceIndex < 0)
            SourceIndex = 0;
        if (parameters.ContainsKey("box_type"))
        {
            var boxType = parameters.GetValue<int>("box_type");
            BoxTypeIndex = Array.FindIndex(BoxTypes, x => x.Value == $"{boxType}");
            if (BoxTypeIndex < 0)
                BoxTypeIndex = 0;
        }
        var playlist = parameters.GetValue<PlaylistDetailModel>("playlist");
        if (playlist is not null)
        {
            SelectedPlaylist = playlist;
            SourceIndex = Array.FindIndex(Sources, x => x.Value == "playlist");
            if (SourceIndex < 0)
                SourceIndex = 2;
        }
        // Refreshes every label, including those whose setters did not fire because the index was
        // unchanged.
        RaiseOptionProperties();
    }

    /// <summary>
    /// Maps a picked value back to an index. An unknown value resets to the first option, or to
    /// 1000 rows for the limit. A non-numeric limit leaves the limit unchanged.
    /// </summary>
    private void ApplyPickerValue(string picker, string value)
    {
        switch (picker)
        {
            case "source":
                SourceIndex = Array.FindIndex(Sources, x => x.Value == value);
                if (SourceIndex < 0)
                {
                    SourceIndex = 0;
                }
                // Clears the chosen list when the source moves away from "playlist", so Export
                // sends pid 0 instead of a stale list id.
                if (CurrentSource != "playlist")
                    SelectedPlaylist = null;
                break;
            case "target":
                TargetIndex = Array.FindIndex(Targets, x => x.Value == value);
                if (TargetIndex < 0)
                    TargetIndex = 0;
                break;
            case "format":
                FormatIndex = Array.FindIndex(Formats, x => x.Value == value);
                if (FormatIndex < 0)
                    FormatIndex = 0;
                break;
            case "box_type":
                BoxTypeIndex = Array.FindIndex(BoxTypes, x => x.Value == value);
                if (BoxTypeIndex < 0)
                    BoxTypeIndex = 0;
                break;
            case "limit":
                if (int.TryParse(value, out var limit))
                {
                    LimitIndex = Array.IndexOf(Limits, limit);
                    if (LimitIndex < 0)
                        LimitIndex = 3;
                }
                break;
        }
        // Closes the dropdown after any pick, even for an unrecognised picker name.
        ActivePicker = null;
        RaiseOptionProperties();
    }

    private void RaiseOptionProperties()
    {
        RaisePropertyChanged(nameof(ShowPlaylistRow));
        RaisePropertyChanged(nameof(SourceDisplay));
        RaisePropertyChanged(nameof(TargetDisplay));
        RaisePropertyChanged(nameof(FormatDisplay));
        RaisePropertyChanged(nameof(BoxTypeDisplay));
        RaisePropertyChanged(nameof(LimitDisplay));
        RaisePropertyChanged(nameof(PlaylistDisplay));
        RaisePropertyChanged(nameof(CurrentSource));
    }

    /// <summary>
    /// Only one load runs at a time. While it runs, the list shows six skeleton placeholders (one
    /// instance repeated). It fetches page 1 of up to 500 lists for the tab captured at the start.
    /// </summary>
    private async Task LoadPlaylistsAsync(bool force = false)
    {
        if (IsPlaylistLoading)
        {
            return;
        }
        if (!force && PlaylistList.Count > 0)
        {
            return;
        }
        IsPlaylistLoading = true;
        var tab = PlaylistTab;
        PlaylistList = new ObservableCollection<MovielistItem>(Enumerable.Repeat(
            new MovielistItem { IsSkeletonScreen = true }, 6));
        try
        {
            // Any tab other than "collect" requests "mine".
            var result = await MbpInterface.Playlists_list_v4Async(tab == "collect" ? "collect" : "mine", 1, 500, 0, null);
            var analyzed = IFHandle.Analyze<ObservableCollection<MovielistItem>>(result, out _);
            PlaylistList = analyzed ?? new ObservableCollection<MovielistItem>();
        }
        catch (Exception)
        {
            PlaylistList = new ObservableCollection<MovielistItem>();
        }
        finally
        {
            IsPlaylistLoading = false;
        }
        // If the tab changed during the fetch, the switch command's own load returned early at the
        // loading check, so the new tab is loaded here. For example: "mine" is loading, the user
        // taps "collect", the inner call returns, and after finally "mine" != "collect" forces a
        // reload.
        if (tab != PlaylistTab)
        {
            await LoadPlaylistsAsync(true);
        }
    }

    /// <summary>
    /// Requires a signed-in user, and requires a chosen list when the source is "playlist". Without
    /// a list, pid is 0.
    /// </summary>
    private void Export()
    {
        if (App.GlobalVariable.UserInfo is null)
        {
            _dialog.ShowDialog(PrismManager.LoginView, _ => { });
            return;
        }
        var source = CurrentSource;
        if (source == "playlist" && SelectedPlaylist is null)
        {
            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel { code = 0, msg = "Please select a MovieList" } } }, null);
            return;
        }
        var target = Targets[Math.Clamp(TargetIndex, 0, Targets.Length - 1)].Value;
        var format = Formats[Math.Clamp(FormatIndex, 0, Formats.Length - 1)].Value;
        var pid = SelectedPlaylist?.lid ?? 0;
        var limit = Limits[Math.Clamp(LimitIndex, 0, Limits.Length - 1)];
        // Every index is clamped before use, so an out-of-range index falls back to the nearest
        // valid option instead of throwing.
        var boxType = int.Parse(BoxTypes[Math.Clamp(BoxTypeIndex, 0, BoxTypes.Length - 1)].Value);
        // Library_exportAsync is started while these parameters are built, and the loading dialog
        // receives the running task. The close callback gets the reply text under "request", and
        // an empty reply ends silently.
        _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters {
            { "task", MbpInterface.Library_exportAsync(source, target, format, pid, limit, boxType) }
        }, args =>
        {
            var request = args.Parameters.GetValue<string>("request");
            if (string.IsNullOrEmpty(request))
            {
                return;
            }

            string content = null;
            string serverFilename = null;
            // A code of 1 counts as success. Content comes from the typed result when it is
            // present, otherwise from the raw data payload.
            var result = IFHandle.Analyze<LibraryExportData>(request, out var code);
            if (code.code == 1 && result is not null && !string.IsNullOrEmpty(result.content))
            {
                content = result.content;
                serverFilename = result.filename;
            }
            else if (code.code == 1)
            {
                TryParseExportPayload(code.data, out content, out serverFilename);
            }

            // A success that carries no content is turned into an error message with code 0, so
            // the user sees why nothing was saved.
            if (code.code != 1 || string.IsNullOrEmpty(content))
            {
                if (code.code == 1)
                {
                    code.msg = "The server did not return an export file";
                    code.code = 0;
                }
                // Dispatcher.Invoke runs the tooltip on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", code } }, null);
                });
                return;
            }

            var finalContent = content;
            // A cleaned server filename is preferred, and a generated name is used when none was
            // sent.
            var finalFilename = SanitizeFileName(serverFilename) ?? DefaultFileName(source, target, format);
            Application.Current.Dispatcher.Invoke(() =>
            {
                var save = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = finalFilename,
                    Filter = format == "json" ? "JSON (*.json)|*.json|All files (*.*)|*.*" : "CSV (*.csv)|*.csv|All files (*.*)|*.*",
                    DefaultExt = format
                };
                if (save.ShowDialog() == true)
                {
                    // Encoding.UTF8 writes a byte-order mark before the text. Cancelling the save
                    // dialog writes nothing and shows no message.
                    File.WriteAllText(save.FileName, finalContent, Encoding.UTF8);
                    _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", new CodeMsgModel { code = 1, msg = "Exported successfully" } } }, null);
                }
            });
        });
    }

    /// <summary>
    /// Accepts a JObject or any value whose string form parses as JSON. A failed parse leaves both
    /// outputs null, as do missing keys.
    /// </summary>
    private static void TryParseExportPayload(object data, out string content, out string filename)
    {
        content = null;
        filename = null;
        if (data is null)
        {
            return;
        }

        JObject obj = data as JObject;
        if (obj is null)
        {
            try
            {
                obj = JObject.Parse($"{data}");
            }
            catch
            {
                return;
            }
        }

        content = obj.Value<string>("content");
        filename = obj.Value<string>("filename");
    }

    /// <summary>
    /// Returns null for blank names so the caller's default is used. The name is percent-decoded;
    /// if decoding throws, the raw name is kept. For example, "my%20list/a:b.csv" becomes "my
    /// list-a-b.csv".
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }
        try
        {
            fileName = Uri.UnescapeDataString(fileName);
        }
        catch
        {
        }
        return fileName.Replace('/', '-').Replace(':', '-');
    }

    private static string DefaultFileName(string source, string target, string format)
    {
        // Gives, for example, "dalrotia-history-trakt-<yyyyMMdd-HHmmss>.csv", built from the
        // local clock at export time.
        return $"dalrotia-{source}-{target}-{DateTime.Now:yyyyMMdd-HHmmss}.{format}";
    }
}
