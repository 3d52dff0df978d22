/*
 * Backs the featured home list: it holds rows of items, fills them on navigation, and turns
 * clicks, play, delete and "more" requests into dialogs, navigation or messages on the shared
 * MessageSentEvent. OnNavigatedTo fills LstFetured in one of three ways: with placeholders, from
 * cache and then online, or online only. A later Refresh message swaps only the box_type 4 row.
 * Item commands go through NavigateDetailCommand, which tells a click from a drag and then plays
 * the item or hands it to DetailLoadCommand. Playback always goes through the loading dialog and
 * then a new player window.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using static DalroTia.Resources.Interface.MbpInterface;

namespace DalroTia.Resources.UserControls.FirstLevel.Featured.ViewModels;

class FeaturedLstViewModel : BindableBase, INavigationAware
{
	/// <summary>
	/// Nullable, so every dialog call uses ?. and does nothing when no dialog service was injected.
	/// </summary>
	private readonly IDialogService? _dialog;
	private readonly IContainerExtension _container;
	private readonly IRegionManager _regionManager;
	private readonly IEventAggregator _eventAggregator;

	/// <summary>
	/// Rows shown on the page. Some paths replace the whole collection and others replace one
	/// element, so bindings must watch both the property and the collection.
	/// </summary>
	private ObservableCollection<FeaturedLstModel>? _lstFetured;
	public ObservableCollection<FeaturedLstModel>? LstFetured
	{
		get { return _lstFetured; }
		set { SetProperty(ref _lstFetured, value); }
	}
	public FeaturedLstViewModel(IDialogService? dialog,
				IContainerExtension container,
				IRegionManager regionManager,
				IEventAggregator eventAggregator)
	{
		_dialog = dialog;
		_container = container;
		_regionManager = regionManager;

		_eventAggregator = eventAggregator;

		// Only messages keyed to this view model reach OnMessageReceived. They run on the
		// publisher's thread, and the subscription holds this instance weakly (false).
		_eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, (msg) => { return msg.Key.Equals(PrismManager.FeaturedLstViewModel); });

		// Captured by the command closure, so the press position persists between the two Execute
		// calls of one click.
		Point Start = default;
		NavigateDetailCommand = new DelegateCommand<object>(
			new Action<object>((p) =>
		   {
			   // The view calls this command twice: once with null on press, to record the start,
			   // and once with the item on release.
			   if (p == null)
			   {
				   Start = Mouse.GetPosition(null);
			   }
			   else
			   {
				   Point end = Mouse.GetPosition(null);
				   Vector v = end - Start;
				   // The release counts as a click only if movement stays under both system drag
				   // thresholds. With thresholds of 4, (100,100) to (102,101) gives v=(2,1) and is
				   // a click. (100,100) to (110,100) gives X=10 and is ignored as a drag.
				   if (Math.Abs(v.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(v.Y) < SystemParameters.MinimumVerticalDragDistance)
				   {

					   // Items found in the box_type 4 row start playback directly; all others go
					   // to DetailLoadCommand.
					   if (LstFetured?.FirstOrDefault((x) => { return x.box_type == 4; })?.list?.Contains(p) == true)
					   {
						   // The item itself is passed as "downloadurl". On Yes the dialog returns
						   // MTDetail, Episode and QualityLst, and the same player start-up as
						   // Detial_protocol runs.
						   _dialog?.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "downloadurl", p } }, (arg) =>
						   {

							   if (arg.Result == ButtonResult.Yes && arg.Parameters is DialogParameters dp)
							   {
								   MTDetailModel mTDetail = dp.GetValue<MTDetailModel>("MTDetail");
								   EpisodeItem episode = dp.GetValue<EpisodeItem>("Episode");
								   QualityLstModel qualityLst = dp.GetValue<QualityLstModel>("QualityLst");
								   _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "Close", null! } }));
								   Window playerWindow = PlayerWindowFactory.Create(_container);
								   RegionManager.SetRegionManager(playerWindow, _regionManager);
								   HandyControl.Tools.WindowHelper.SetWindowToForeground(playerWindow);
								   _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "MediaPlay", null! }, { "MTDetail", mTDetail! }, { "Episode", episode }, { "QualityLst", qualityLst } }));
							   }

						   });
						   return;
					   }
					   else
					   {
						   DetailLoadCommand?.Execute(p);
						   return;
					   }


				   }
			   }
		   }));
		DetailLoadCommand = new DelegateCommand<object>(
			new Action<object>((p) =>
			{
				// Non-FTDetailModel arguments are ignored. A nonzero type picks the route by type;
				// type 0 picks it by lid, then box_type, then name.
				if (p is FTDetailModel fTDetail)
					if (fTDetail.type != 0)
					{
						// Types 5, 6 and 7 map to movie, TV and playlist detail views. The main
						// window view model performs the navigation, with the item as "value".
						if (fTDetail.type == 5 || fTDetail.type == 6 || fTDetail.type == 7)
						{
							string viewName = string.Empty;
							if (fTDetail.type == 5)
							{
								viewName = PrismManager.MovieDetailView;
							}
							else if (fTDetail.type == 6)
							{
								viewName = PrismManager.TVDetailView;
							}
							else if (fTDetail.type == 7)
							{
								viewName = PrismManager.PlaylistDetailView;
							}
							if (!string.IsNullOrWhiteSpace(viewName))
							{
								_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, viewName }, { "value", fTDetail } }));
							}
						}
						else if (!string.IsNullOrWhiteSpace(fTDetail.url)
							&& Uri.TryCreate(fTDetail.url, UriKind.Absolute, out Uri? link)
							&& (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
						{
							// Any other nonzero type opens url in the shell's default handler.
							// This happens only if the url parses as absolute http or https, so
							// relative or other-scheme urls do nothing.
							Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
						}
					}
					else
					{
						string viewName = string.Empty;
						// lid is checked first, so a type 0 item with lid 5 and box_type 1 opens
						// the playlist view, not the movie view.
						if (fTDetail.lid != 0)
						{
							viewName = PrismManager.PlaylistDetailView;
						}
						else if (fTDetail.box_type == 1)
						{
							viewName = PrismManager.MovieDetailView;
						}
						else if (fTDetail.box_type == 2)
						{
							viewName = PrismManager.TVDetailView;
						}
						else if (!string.IsNullOrWhiteSpace(fTDetail.name))
						{
							// An item with no lid or known box_type but a name goes to MoviesView
							// with the raw argument. It returns early so the generic publish below
							// is skipped.
							_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, PrismManager.MoviesView }, { "value", p } }));
							return;
						}
						if (!string.IsNullOrWhiteSpace(viewName))
						{
							_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, viewName }, { "value", fTDetail } }));
						}
					}
			}));
		DetailPlayCommand = new DelegateCommand<object>(
			new Action<object>((p) =>
			{
				// Same flow as the box_type 4 branch of NavigateDetailCommand, without the click
				// check or row test.
				_dialog?.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "downloadurl", p } }, (arg) =>
				{
					if (arg.Result == ButtonResult.Yes && arg.Parameters is DialogParameters dp)
					{
						MTDetailModel mTDetail = dp.GetValue<MTDetailModel>("MTDetail");
						EpisodeItem episode = dp.GetValue<EpisodeItem>("Episode");
						QualityLstModel qualityLst = dp.GetValue<QualityLstModel>("QualityLst");
						_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "Close", null! } }));
						Window playerWindow = PlayerWindowFactory.Create(_container);
						RegionManager.SetRegionManager(playerWindow, _regionManager);
						HandyControl.Tools.WindowHelper.SetWindowToForeground(playerWindow);
						_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "MediaPlay", null! }, { "MTDetail", mTDetail! }, { "Episode", episode }, { "QualityLst", qualityLst } }));

					}
				});


			}));
		DetailDeleteCommand = new DelegateCommand<object>(
			new Action<object>((p) =>
			{
				if (p is FTDetailModel model)
				{
					// User_watch_plan_delAsync is called here, before the dialog opens. The dialog
					// receives its task as "task" and returns the response text as "request".
					_dialog?.ShowDialog(PrismManager.LoadingView, new DialogParameters() { { "task", User_watch_plan_delAsync(model.box_type, model.id) } }, (args) =>
					{
						if (args.Result == ButtonResult.Yes)
						{
							IFHandle.Analyze<object>(args.Parameters.GetValue<string>("request"), out CodeMsgModel? codeMsg);
							// Code 1 removes the item from the first row containing it. Any other
							// code, or an unparsable response (codeMsg null), shows the tooltip
							// dialog instead.
							if (codeMsg?.code == 1)
							{
								LstFetured?.First((x) => { return x.list?.Contains(model) == true; }).list!.Remove(model);
							}
							else
							{
								_dialog?.ShowDialog(PrismManager.TooltipView, new DialogParameters() { { "Msg", codeMsg! } }, null);
							}
						}
					});
				}
			}));
		MoreMovieTvCommand = new DelegateCommand<object>(
			new Action<object>((p) =>
			{
				if (p is FeaturedLstModel model)
				{
					// A box_type 4 row opens MyLibraryView through the main window. Other rows
					// navigate this page's region to FeaturedCatMoreView with the row as "value".
					if (model.box_type == 4)
					{
						_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.MainWindowViewModel, new Dictionary<string, object>() { { PrismManager.MainViewRegionName, PrismManager.MyLibraryView } }));
					}
					else
					{
						_regionManager?.RequestNavigate(PrismManager.FeaturedViewRegionName, PrismManager.FeaturedCatMoreView, new NavigationParameters() { { "value", p } });

					}
				}
			}));
	}
	public DelegateCommand<object> NavigateDetailCommand { get; set; }
	public DelegateCommand<object> DetailLoadCommand { get; set; }
	public DelegateCommand<object> DetailPlayCommand { get; set; }
	public DelegateCommand<object> DetailDeleteCommand { get; set; }
	public DelegateCommand<object> MoreMovieTvCommand { get; set; }

	/// <summary>
	/// Handles messages that passed the key filter set in the constructor.
	/// </summary>
	private void OnMessageReceived(KeyDictionary message)
	{
		if (message.Value is Dictionary<string, object> param)
		{
			if (param.ContainsKey("DetailLoadCommand"))
			{
				// If this key holds an FTDetailModel, the item is opened and the method returns,
				// so a Refresh in the same message is skipped. A non-FTDetailModel value falls
				// through to the Refresh check.
				if (param["DetailLoadCommand"] is FTDetailModel model)
				{
					DetailLoadCommand?.Execute(model);
					return;
				}
			}
			if (param.ContainsKey("Refresh"))
			{
				// Discarded task: the caller does not wait. RefreshHomeContinueWatchingRowAsync
				// catches and logs its own exceptions.
				_ = RefreshHomeContinueWatchingRowAsync();
			}
		}
	}

	/// <summary>
	/// 重新拉取首页续播（box_type == 4）区块，仅在数据变化时替换。
	/// </summary>
	private async Task RefreshHomeContinueWatchingRowAsync()
	{
		try
		{
			// Nothing is fetched until the page has rows, since this only updates an existing row.
			if (LstFetured == null || LstFetured.Count == 0)
			{
				return;
			}

			string raw = await MbpInterface.Home_list_type_v5Async("all", 1, 10);
			var batch = IFHandle.Analyze<List<FeaturedLstModel>>(raw, out _);
			if (batch == null)
			{
				return;
			}

			var newContinue = batch.FirstOrDefault(x => x.box_type == 4);
			if (newContinue == null)
			{
				return;
			}

			// The collection change runs on the UI dispatcher. The fetch above may have resumed
			// elsewhere, and the collection is bound to the view.
			await Application.Current.Dispatcher.InvokeAsync(() =>
			{
				if (LstFetured == null)
				{
					return;
				}

				int idx = -1;
				for (int i = 0; i < LstFetured.Count; i++)
				{
					if (LstFetured[i].box_type == 4)
					{
						idx = i;
						break;
					}
				}

				// If the current list has no box_type 4 row, the new row is dropped rather than
				// added.
				if (idx < 0)
				{
					return;
				}

				// Rows are compared by their JSON form. An identical row is left in place, which
				// avoids a collection Replace notification and rebinding.
				if (!JsonConvert.SerializeObject(LstFetured[idx]).Equals(JsonConvert.SerializeObject(newContinue)))
				{
					LstFetured[idx] = newContinue;
					AppLogger.Info("首页续播区块已刷新", nameof(FeaturedLstViewModel));
				}
			});
		}
		catch (Exception ex)
		{
			AppLogger.Exception(ex, "刷新首页续播区块失败", nameof(FeaturedLstViewModel));
		}
	}

	/// <summary>
	/// Returning true makes Prism reuse this instance, so LstFetured survives between navigations;
	/// the placeholder and cache logic below depends on that.
	/// </summary>
	public bool IsNavigationTarget(NavigationContext navigationContext) => true;
	public void OnNavigatedFrom(NavigationContext navigationContext) { }
	/// <summary>
	/// async void, so the surrounding try/catch is the only place this method's exceptions are
	/// handled.
	/// </summary>
	public async void OnNavigatedTo(NavigationContext navigationContext)
	{
		try
		{
			AppLogger.Info("开始加载首页数据", nameof(FeaturedLstViewModel));
			
			// A string "value" parameter only shows 10 placeholder rows of 7 empty items each,
			// with box_type -1. The next navigation without it then takes the cache-and-online
			// path.
			if (navigationContext.Parameters.GetValue<object>("value") is string param)
			{
				LstFetured = new ObservableCollection<FeaturedLstModel>(Enumerable.Repeat(new FeaturedLstModel()
				{
					name = "Loading",
					box_type = -1,
					list = new ObservableCollection<FTDetailModel>(Enumerable.Repeat(new FTDetailModel(), 7))
				}, 10));
			}
			else
			{
				// Placeholders present means nothing real has loaded yet. The cache is shown
				// first, then the online result. With no placeholders, including a null list, only
				// the online call is made.
				if (LstFetured?.Any((x) => x.box_type == -1) == true)
				{
					AppLogger.Info("尝试从缓存加载首页数据", nameof(FeaturedLstViewModel));
					
					string? local = App.Context.InterfaceGetValue("Home_list_type_v5");
					if (local != null)
					{
						var lstFetured = IFHandle.Analyze<ObservableCollection<FeaturedLstModel>?>(local, out _);
						if (lstFetured != null)
						{
							AppLogger.Info("成功从缓存加载首页数据", nameof(FeaturedLstViewModel));
							
							// Only the first row with a blank type is removed; further blank-type
							// rows stay.
							var untypedRow = lstFetured.FirstOrDefault((x) => { return string.IsNullOrWhiteSpace(x.type); });
							if (untypedRow != null)
								lstFetured.Remove(untypedRow);
							string? cachedAdverts = App.Context.InterfaceGetValue("Advertisement_v3");
							if (cachedAdverts != null)
							{
								var LstAdvertisement = IFHandle.Analyze<List<FTDetailModel>?>(cachedAdverts, out _);
								if (LstAdvertisement != null)
								{
									// Cached adverts become a box_type 0 row at index 0, ahead of
									// all other rows.
									lstFetured.Insert(0, new() { box_type = 0, list = new(LstAdvertisement) });
								}
							}
							LstFetured = lstFetured;
						}
						else
						{
							AppLogger.Warning("从缓存加载首页数据失败或数据为空", nameof(FeaturedLstViewModel));
						}
					}
					else
					{
						AppLogger.Warning("从缓存加载首页数据失败或数据为空", nameof(FeaturedLstViewModel));
					}
					
					AppLogger.Info("开始调用 Home_list_type_v5Async 接口", nameof(FeaturedLstViewModel));
					// Called even when the cache loaded, so the cached rows show while this
					// request is pending.
					var lstFeturedOnlineResult = await Home_list_type_v5Async("all", 1, 10);
					AppLogger.Info($"Home_list_type_v5Async 接口返回: {AppLogger.ResponseSummary(lstFeturedOnlineResult)}", nameof(FeaturedLstViewModel));
					
					var lstFeturedOnline = IFHandle.Analyze<ObservableCollection<FeaturedLstModel>?>(lstFeturedOnlineResult, out CodeMsgModel? codeMsg);
					if (lstFeturedOnline != null)
					{
						AppLogger.Info("成功解析首页数据", nameof(FeaturedLstViewModel));
						
						var untypedRow = lstFeturedOnline.FirstOrDefault((x) => { return string.IsNullOrWhiteSpace(x.type); });
						if (untypedRow != null)
							lstFeturedOnline.Remove(untypedRow);
						AppLogger.Info("开始调用 Advertisement_v3Async 接口", nameof(FeaturedLstViewModel));
						var onlineAdvertisementResult = await Advertisement_v3Async();
						AppLogger.Info($"Advertisement_v3Async 接口返回: {AppLogger.ResponseSummary(onlineAdvertisementResult)}", nameof(FeaturedLstViewModel));
						
						// Reuses codeMsg, so after this line it describes the advert response, not
						// the home list response.
						var LstAdvertisement = IFHandle.Analyze<List<FTDetailModel>?>(onlineAdvertisementResult, out codeMsg);
						if (LstAdvertisement != null)
						{
							AppLogger.Info("成功解析广告数据", nameof(FeaturedLstViewModel));
							// Adverts become the first row only when they parse. Otherwise the
							// list is used without an advert row and the failure is logged.
							lstFeturedOnline.Insert(0, new() { box_type = 0, list = new(LstAdvertisement) });
						}
						else
						{
							AppLogger.Warning($"广告数据解析失败，codeMsg.code: {codeMsg?.code}, codeMsg.msg: {codeMsg?.msg}", nameof(FeaturedLstViewModel));
							AppLogger.Warning("广告接口响应: " + AppLogger.ResponseSummary(onlineAdvertisementResult), nameof(FeaturedLstViewModel));
						}
						
						// Only the box_type 4 rows are compared. The online list replaces the
						// whole collection when that row differs or placeholders remain, so changes
						// in other rows alone do not replace the cached list.
						if (LstFetured?.Any((x) => x.box_type == -1) != false || JsonConvert.SerializeObject(LstFetured?.FirstOrDefault((x) => x.box_type == 4)) != JsonConvert.SerializeObject(lstFeturedOnline.FirstOrDefault((x) => x.box_type == 4)))
						{
							LstFetured = lstFeturedOnline;
							AppLogger.Info("首页数据已更新", nameof(FeaturedLstViewModel));
						}
					}
					else
					{
						AppLogger.Error($"首页数据解析失败，codeMsg.code: {codeMsg?.code}, codeMsg.msg: {codeMsg?.msg}", nameof(FeaturedLstViewModel));
						AppLogger.Error("首页接口响应: " + AppLogger.ResponseSummary(lstFeturedOnlineResult), nameof(FeaturedLstViewModel));
					}
				}
				else
				{
					AppLogger.Info("直接调用接口获取首页数据", nameof(FeaturedLstViewModel));
					
					// Parsed as a List, not a collection, because it only feeds the comparison
					// below or a new ObservableCollection.
					string lstFeturedOnline = await Home_list_type_v5Async("all", 1, 10);
					AppLogger.Info($"Home_list_type_v5Async 接口返回: {AppLogger.ResponseSummary(lstFeturedOnline)}", nameof(FeaturedLstViewModel));
					
					var returnData = IFHandle.Analyze<List<FeaturedLstModel>?>(lstFeturedOnline, out CodeMsgModel? codeMsg);
					if (returnData != null)
					{
						AppLogger.Info("成功解析首页数据", nameof(FeaturedLstViewModel));
						
						// With no list yet, the whole result is used; no blank-type row is removed
						// and no advert row is added on this path.
						if (LstFetured == null)
						{
							LstFetured = new ObservableCollection<FeaturedLstModel>(returnData);
							AppLogger.Info("首页数据已更新", nameof(FeaturedLstViewModel));
						}
						else if (JsonConvert.SerializeObject(LstFetured.FirstOrDefault((x) => x.box_type == 4)) != JsonConvert.SerializeObject(returnData.FirstOrDefault((x) => x.box_type == 4)))
						{
							// Only the box_type 4 row is synced; other rows stay as they were. A
							// missing old row means the new one is appended. A missing new row
							// means the old one is removed. Otherwise it is replaced at the same
							// index.
							int idx = LstFetured.ToList().FindIndex((x) => x.box_type == 4);
							var newRow = returnData.FirstOrDefault((x) => x.box_type == 4);
							if (idx < 0)
								LstFetured.Add(newRow!);
							else if (newRow == null)
								LstFetured.RemoveAt(idx);
							else
								LstFetured[idx] = newRow;
							AppLogger.Info("首页数据已更新", nameof(FeaturedLstViewModel));
						}
					}
					else
					{
						AppLogger.Error($"首页数据解析失败，codeMsg.code: {codeMsg?.code}, codeMsg.msg: {codeMsg?.msg}", nameof(FeaturedLstViewModel));
						AppLogger.Error("首页接口响应: " + AppLogger.ResponseSummary(lstFeturedOnline), nameof(FeaturedLstViewModel));
					}
				}
			}
			
			AppLogger.Info("首页数据加载完成", nameof(FeaturedLstViewModel));
		}
		catch (Exception ex)
		{
			AppLogger.Exception(ex, "首页数据加载过程中发生异常", nameof(FeaturedLstViewModel));
		}
	}

	/// <summary>
	/// Dialog callback that publishes Close to any open player before creating a new window. It
	/// attaches the region manager so the window's regions resolve, brings the window forward, and
	/// then sends MediaPlay with the three values the dialog returned.
	/// </summary>
	private void Detial_protocol(IDialogResult arg)
	{
		if (arg.Result == ButtonResult.Yes && arg.Parameters is DialogParameters dp)
		{
			MTDetailModel mTDetail = dp.GetValue<MTDetailModel>("MTDetail");
			EpisodeItem episode = dp.GetValue<EpisodeItem>("Episode");
			QualityLstModel qualityLst = dp.GetValue<QualityLstModel>("QualityLst");
			_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "Close", null! } }));
			Window playerWindow = PlayerWindowFactory.Create(_container);
			RegionManager.SetRegionManager(playerWindow, _regionManager);
			HandyControl.Tools.WindowHelper.SetWindowToForeground(playerWindow);
			_eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerViewModel, new Dictionary<string, object>() { { "MediaPlay", null! }, { "MTDetail", mTDetail! }, { "Episode", episode }, { "QualityLst", qualityLst } }));
		}
	}
}
