/*
 * View-model state for a media player control that can run on a VLC, MPV or FFmpeg engine, with
 * the FFmpeg case reported through IsFlyleaf. The bindable properties store the current title
 * detail, episode, episode title and selected quality, and raise change notifications through
 * Prism's SetProperty. The player switch and the context-menu tree are created lazily on first
 * read. The menu's contents depend on Engine, so Engine has to be set before MenuSelection is
 * first read. A helper marks quality entries as downloaded by matching them against completed
 * downloads whose files still exist on disk.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Controls;
using FlyleafLib.MediaPlayer;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using Microsoft.Win32;
using DalroTia.Resources.Commands;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using DalroTia.Resources.UserControls.VlcPlayer.ViewModels;
using DalroTia.Resources.UserControls.VlcPlayer.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
	internal partial class PlayerViewModel : BindableBase
	{
		private readonly IDialogService _dialog;
		private readonly IRegionManager? _regionManager;
		private readonly IContainerExtension? _container;
		private readonly IEventAggregator? _eventAggregator;

		/// <summary>
		/// Stays null until the MediaPlayerSwitch getter first runs, which creates the instance.
		/// </summary>
		private MediaPlayerSwitch? _mediaPlayerSwitch;
		private MenuItemModel? _menuSelection;
		private MTDetailModel _mTDetail;
		private EpisodeItem _episode;
		private EpisodeTitleModel _episodeTitle;
		public QualityItemModel? _videoInfo;
		private QualityLstModel? _qualityLst;
		private Slider? SliderProgress { get; set; }
		public MediaPlayerSwitch MediaPlayerSwitch
		{
			get
			{
				// The buffering and tip handlers are attached only on this lazy-creation path. An
				// instance passed through the setter is stored as is, without them.
				if (_mediaPlayerSwitch is null)
				{
					_mediaPlayerSwitch = new MediaPlayerSwitch();
					_mediaPlayerSwitch.IsBufferingChanged += MediaPlayerSwitch_IsBufferingChanged;
					_mediaPlayerSwitch.HasTipChanged += MediaPlayerSwitch_HasTipChanged;
				}

				return _mediaPlayerSwitch;
			}
			set => SetProperty(ref _mediaPlayerSwitch, value);
		}

		public MenuItemModel? MenuSelection
		{
			get
			{
				// The menu is built once. Engine is read only at this moment, so changing Engine
				// later leaves the existing tree unchanged.
				if (_menuSelection is null)
				{
					_menuSelection = new()
					{
						MenuSelection = new()
						{
							new() { Header = $"Pause ({App.GlobalVariable.SettingConstant.ShortcutKeys?.FirstOrDefault(x => x.Title == "Play/Pause")?.Description})" },
							new MenuItemModel()
							{
								Header = "Speed",
								MenuSelection = new()
								{
									new MenuItemModel() { Header = "Slower" },
									new MenuItemModel() { Header = "Slower(fine)" },
									new MenuItemModel() { Header = "Normal Speed", IsChecked = true },
									new MenuItemModel() { Header = "Faster(fine)" },
									new MenuItemModel() { Header = "Faster" }
								}
							},
							new MenuItemModel()
							{
								Header = "Always on top",
							},
							new MenuItemModel() { Header = $"Full Screen ({App.GlobalVariable.SettingConstant.ShortcutKeys?.FirstOrDefault(x => x.Title == "Full Screen")?.Description})" },
							new MenuItemModel() { Header = "Maximize" },
							new()
							{
								Header = "Video",
								MenuSelection = Engine == PlayerEngine.FFmpeg ? [
										new() { Header = "Aspect Ratio", MenuSelection = new()
											{
												new() { Header = "Default", IsChecked = true },
												new() { Header = "4:3" },
												new() { Header = "16:9" },
												new() { Header = "16:10" },
												new() { Header = "21:9" }
											}
										}
									]
								: [
										new() { Header = "Brightness" },
										new() { Header = "Aspect Ratio", MenuSelection = new()
											{
												new() { Header = "Default", IsChecked = true },
												new() { Header = "4:3" },
												new() { Header = "16:9" },
												new() { Header = "16:10" },
												new() { Header = "21:9" }
											}
										},
										new() { Header = "Crop", MenuSelection = new()
											{
												new() { Header = "Default", IsChecked = true },
												new() { Header = "4:3" },
												new() { Header = "16:9" },
												new() { Header = "16:10" },
												new() { Header = "21:9" }
											}
										}
								]
							},

							 new() { Header = "Audio", MenuSelection = Engine == PlayerEngine.FFmpeg ? [
										new() { Header = "Mute" },
										new() { Header = "Audio delay" }
								] : [
										new() { Header = "Mute" },
										new()
										{
											Header = "Soundtrack",
											MenuSelection = new()
											{
												new() { Header = "Stereo" },
												new() { Header = "RStereo" },
												new() { Header = "Left" },
												new() { Header = "Right" },
												new() { Header = "Dolbys" }
											}
										},
										new() { Header = "Audio delay" }
								]
							},

							new()
							{
								Header = "Other Setting",
								MenuSelection = Engine == PlayerEngine.FFmpeg ? [
									new MenuItemModel()
									{
										// This branch runs only when Engine is FFmpeg, so FFmpeg
										// is the only checked entry. The FFmpeg tree also omits
										// Brightness, Crop, Soundtrack and NetworkCaching.
										Header = "Switch Player",
										MenuSelection = new()
										{
											new(){Header = "VLC" , IsChecked = Engine == PlayerEngine.Vlc },
											new(){Header = "MPV" , IsChecked = Engine == PlayerEngine.Mpv },
											new(){Header = "FFmpeg" , IsChecked = Engine == PlayerEngine.FFmpeg },
										}
									},
									new(){ Header = "Decoding",
										MenuSelection = new()
										{
											new MenuItemModel(){Header ="Hardware"},
											new MenuItemModel(){Header ="Software"}
										},
									},
								] :
								[
									new MenuItemModel()
									{
										// This branch covers every non-FFmpeg engine; the VLC or
										// MPV entry is checked according to Engine, and
										// NetworkCaching appears only here.
										Header = "Switch Player",
										MenuSelection = new()
										{
											new(){Header = "VLC" , IsChecked = Engine == PlayerEngine.Vlc },
											new(){Header = "MPV" , IsChecked = Engine == PlayerEngine.Mpv },
											new(){Header = "FFmpeg" , IsChecked = Engine == PlayerEngine.FFmpeg },
										}
									},
									new() { Header = "NetworkCaching" },
									new MenuItemModel(){ Header = "Decoding",
										MenuSelection = new()
										{
											new MenuItemModel(){Header ="Hardware"},
											new MenuItemModel(){Header ="Software"}
										}
									}
								]
							},
							new() { Header = "Exit" }
						},
            
					};
				}

				return _menuSelection;
			}
			// Assigning null here makes the next get rebuild the menu, which is how a new Engine
			// value would show up in the tree.
			set => SetProperty(ref _menuSelection, value);
		}

		public MTDetailModel MTDetail
		{
			get => _mTDetail;
			set => SetProperty(ref _mTDetail, value);
		}

		public EpisodeItem Episode
		{
			get => _episode;
			set => SetProperty(ref _episode, value);
		}

		public EpisodeTitleModel EpisodeTitle
		{
			get => _episodeTitle;
			set => SetProperty(ref _episodeTitle, value);
		}

		public QualityItemModel? VideoInfo
		{
			get => _videoInfo;
			set => SetProperty(ref _videoInfo, value);
		}

		/// <summary>
		/// Unlike the public properties, this one raises no change notification.
		/// </summary>
		private QualityLstModel? QualityLst { get => _qualityLst; set => _qualityLst = value; }

		private bool _initialHlsAudioActivated;
		private bool _isPlayingDownloadedHLS;
		public bool IsPlayingDownloadedHLS
		{
			get => _isPlayingDownloadedHLS;
			// The private setter means only this class can change the flag, while bindings still
			// get notified.
			private set => SetProperty(ref _isPlayingDownloadedHLS, value);
		}

		// Match QualityLst download flags when opening a file directly (not only from Available Links).
		private void MatchDownloadedItemsWithQualityList(QualityLstModel qualityLst, MTDetailModel mtDetail, EpisodeItem? episode)
		{
			// A null or empty list has nothing to mark, so the download list is never queried.
			if (qualityLst.list == null || qualityLst.list.Count == 0)
				return;

			// Keeps completed downloads for the same title id. When an episode is given, the
			// download's episode id must match it; when episode is null, only downloads with no
			// episode count. For example, episode id 7 keeps a download with Episode.id 7 and
			// drops both an episode-less download and one with id 8.
			var movieDownloads = App.Context.DownloadLstGet().Where(x => x.Status == Downloader.DownloadStatus.Completed &&
				x.MTDetail?.id == mtDetail.id && (episode != null ? (x.Episode != null && x.Episode.id == episode.id) : x.Episode == null)).ToList();
			if (movieDownloads.Count == 0)
				return;

			foreach (var qualityItem in qualityLst.list)
			{
				// The first download with a non-null QualityItem that the matcher accepts is used.
				// The matcher also receives the file's full path.
				var matchingDownload = movieDownloads.FirstOrDefault(downloadItem =>
					downloadItem.QualityItem != null &&
					Helper.DownloadQualityMatcher.Matches(qualityItem, downloadItem.QualityItem, downloadItem.FileInfo.FullName));
				// The file must still exist on disk. The flag is only ever set to true here, so an
				// item that was already marked stays marked even when no match is found.
				if (matchingDownload != null && File.Exists(matchingDownload.FileInfo.FullName))
					qualityItem.IsDownloaded = true;
			}
		}

		public PlayerEngine Engine { get; set; }
		/// <summary>
		/// Derived from Engine on every read. Neither this nor Engine raises a change notification,
		/// so bindings do not refresh when Engine changes.
		/// </summary>
		public bool IsFlyleaf => Engine == PlayerEngine.FFmpeg;
		private int RePlayCount { get; set; } = 0;

		private bool _isSkipEndingNoteClosed;
		private DateTime? _openingTipShownAt;
		/// <summary>
		/// Used together with _openingTipShownAt. For example, a tip shown at 10:00:00 is due to
		/// hide at 10:00:05.
		/// </summary>
		private const int OPENING_TIP_AUTO_HIDE_SECONDS = 5;
		private const int TIME_CHANGED_UPDATE_THROTTLE_MS = 100; // Only update UI every 100ms
		private int _audioLoadGeneration;

		// Quality hot-swap only (runtime switch mid-player); not used for manual playlist prev/next.
		private int _hotSwapToken;
		private QualityItemModel? _hotSwapPrevious;
		private QualityItemModel? _hotSwapTarget;
		/// <summary>
		/// A token kept separately from _hotSwapToken, so the quality-switch note and the swap
		/// itself each have their own counter.
		/// </summary>
		private int _qualitySwitchNoteToken;
		private bool _hotSwapRefreshAudio;
		private string? _qualitySwitchNote;
	}
}
