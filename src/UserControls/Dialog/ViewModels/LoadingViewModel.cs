/*
 * Runs a Prism loading dialog that either waits for work passed in by the caller or resolves
 * everything needed to play a title, then closes with Yes and a result or with No. With a "task"
 * parameter it awaits a string-task array, a string task or a plain task, and closes on the UI
 * dispatcher. Otherwise it fetches the title detail, picks an episode for TV titles, then fetches
 * the quality list and returns all three. Every server reply is first checked for an expired
 * session through AbortIfAuthExpired. Errors go through ShowErrorOrAbort, which shows a tooltip
 * and then closes with No.
 */
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class LoadingViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Used to open the tooltip and TC dialogs on top of this loading dialog.
        /// </summary>
        private readonly IDialogService _dialog;
        public string Title { get; set; } = string.Empty;

        private bool _canClose = true;
        /// <summary>
        /// Set from the optional "CanClose" dialog parameter when the dialog opens; SetProperty
        /// raises change notification so bindings update.
        /// </summary>
        public bool CanClose
        {
            get { return _canClose; }
            set { SetProperty(ref _canClose, value); }
        }

        public event Action<IDialogResult> RequestClose;
        public LoadingViewModel(IDialogService dialog)
        {
            _dialog = dialog;
            // The manual close always reports No, the same result callers get on failure or
            // logout.
            CloseCommand = new DelegateCommand(() => { RequestClose?.Invoke(new DialogResult(ButtonResult.No)); });
        }

        public DelegateCommand CloseCommand { get; set; }

        /// <summary>
        /// Prism may always close this dialog; the CanClose property does not feed into this check.
        /// </summary>
        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// If auth required (global flag from API or embedded in message), close dialog and return true.
        /// </summary>
        private bool AbortIfAuthExpired(CodeMsgModel? codeMsg = null)
        {
            if (IFHandle.IsDeviceLoggedOut)
            {
                // An expired session closes the dialog with No and shows no error tooltip, so
                // callers see it as a plain cancel.
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                return true;
            }
            // The message-based check only runs when a parsed reply is supplied; the parameterless
            // call tests the global flag alone.
            if (codeMsg != null && IFHandle.RequiresForcedLogout(codeMsg.code, codeMsg.msg))
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                return true;
            }
            return false;
        }

        /// <summary>
        /// The auth check comes first so an expired session never shows a tooltip; otherwise the
        /// message is shown under "Msg" and the dialog then closes with No.
        /// </summary>
        private void ShowErrorOrAbort(CodeMsgModel codeMsg)
        {
            if (AbortIfAuthExpired(codeMsg)) return;
            _dialog.ShowDialog(PrismManager.TooltipView, new DialogParameters { { "Msg", codeMsg } }, null);
            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
        }

        /// <summary>
        /// The parameter bag picks the mode: a "task" key means wait-and-return, a "downloadurl"
        /// key means resolve playback, and with neither the dialog stays open until closed by
        /// command.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.TryGetValue("CanClose", out bool b))
            {
                CanClose = b;
            }

            if (parameters.ContainsKey("task"))
            {
                #region download episode
                // The cast order matters: a Task<string> is also a Task, so the string-task casts
                // are tried before the plain Task cast, or the result would be lost.
                Task<string>[]? tasks = parameters.GetValue<object>("task") as Task<string>[];
                if (tasks != null)
                {
                    // Task.WhenAll completes only after every task in the array has finished.
                    // ContinueWith resumes on a pool thread, so the close is marshalled back to
                    // the UI dispatcher. If any task faulted or was cancelled, the dialog closes
                    // with No.
                    await Task.WhenAll<string>(tasks).ContinueWith(t =>
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The logout flag is tested before the task state, and t.Result (one
                            // string per task, in array order) is only read on the success path.
                            if (IFHandle.IsDeviceLoggedOut || t.IsFaulted || t.IsCanceled)
                                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                            else
                                RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters() { { "requests", t.Result } }));
                        });
                    });
                }
                else
                {
                    Task<String>? request = parameters.GetValue<object>("task") as Task<String>;
                    if (request != null)
                    {
                        // A single string task returns its result under "request", unlike the
                        // array case, which uses "requests".
                        await request.ContinueWith(t =>
                        {
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (IFHandle.IsDeviceLoggedOut || t.IsFaulted || t.IsCanceled)
                                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                                else
                                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, new DialogParameters() { { "request", t.Result } }));
                            });
                        });
                    }
                    else
                    {
                        Task? task = parameters.GetValue<object>("task") as Task;
                        if (task != null)
                        {
                            // For a plain task there is no result to return, and only the logout
                            // flag leads to No; the task's faulted or cancelled state is not
                            // inspected.
                            await task.ContinueWith(task =>
                            {
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (IFHandle.IsDeviceLoggedOut)
                                        RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                                    else
                                        RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
                                });
                            });
                        }
                    }
                }
                #endregion
            }
            else
            {
                #region play episode

                if (parameters.ContainsKey("downloadurl"))
                {
                    // Starts as an empty model so the error path still has a message object when
                    // no source matched and nothing was analysed.
                    CodeMsgModel codeMsg = new CodeMsgModel();
                    #region parse playbackurl
                    String? jsonMTDetail;
                    MTDetailModel? mTDetail;
                    // A caller that already holds the detail passes it as "MTDetail" and skips the
                    // detail request.
                    if (!parameters.TryGetValue("MTDetail", out mTDetail))
                    {
                        FTDetailModel? ftDetail = parameters.GetValue<object>("downloadurl") as FTDetailModel;
                        if (ftDetail != null)
                        {
                            // Each branch first deserializes the raw reply as a code/message pair
                            // to catch a forced logout, and only then analyses it into the detail
                            // model.
                            jsonMTDetail = await MbpInterface.MovieTV_detailAsync((int)ftDetail.box_type, ftDetail.id);
                            if (AbortIfAuthExpired(JsonOperation.DeserializeObject<CodeMsgModel>(jsonMTDetail))) return;
                            mTDetail = IFHandle.Analyze<MTDetailModel>(jsonMTDetail, out codeMsg);
                        }
                        else
                        {
                            Dictionary<string, string>? downloadData = parameters.GetValue<object>("downloadurl") as Dictionary<string, string>;
                            if (downloadData != null)
                            {
                                // Both "id" and "box_type" must be present; int.Parse throws on
                                // non-numeric values.
                                if (downloadData.TryGetValue("id", out string? id) && downloadData.TryGetValue("box_type", out string? box_type))
                                {
                                    jsonMTDetail = await MbpInterface.MovieTV_detailAsync(int.Parse(box_type), int.Parse(id));
                                    if (AbortIfAuthExpired(JsonOperation.DeserializeObject<CodeMsgModel>(jsonMTDetail))) return;
                                    mTDetail = IFHandle.Analyze<MTDetailModel>(jsonMTDetail, out codeMsg);
                                }
                            }
                            else
                            {
                                RecommendItem? recommendItem = parameters.GetValue<object>("downloadurl") as RecommendItem;
                                if (recommendItem != null)
                                {
                                    // A recommended item is always requested with box type 1.
                                    jsonMTDetail = await MbpInterface.MovieTV_detailAsync(1, recommendItem.mid);
                                    if (AbortIfAuthExpired(JsonOperation.DeserializeObject<CodeMsgModel>(jsonMTDetail))) return;
                                    mTDetail = IFHandle.Analyze<MTDetailModel>(jsonMTDetail, out codeMsg);
                                }
                            }
                        }
                    }
                    // Reached when the source was of no known type, a dictionary lacked keys, or
                    // analysis failed; codeMsg then holds the analysis message or the empty
                    // default.
                    if (mTDetail == null)
                    {
                        ShowErrorOrAbort(codeMsg!);
                        return;
                    }

                    if (AbortIfAuthExpired()) return;

                    // Titles tagged "tc" first show the TC dialog; a No from it asks this dialog
                    // to close with No.
                    if (mTDetail.quality_tags_new?.Any(x => x.Equals("tc")) == true)
                    {
                        _dialog.ShowDialog(PrismManager.TCView, args =>
                        {
                            if (args.Result == ButtonResult.No)
                            {
                                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                                return;
                            }
                        });
                    }

                    DalroTia.Resources.Models.EpisodeItem? episode;
                    // A caller-supplied episode is kept unless the request is for the next episode
                    // or the given one is already watched to the end.
                    if (parameters.TryGetValue("Episode", out episode) && episode != null)
                    {
                        #region next episode
                        string? jsonDownloadUrl_next;
                        // The "downloadurl" value is the literal string "Next" when the caller
                        // wants the episode after the given one.
                        if ((jsonDownloadUrl_next = parameters.GetValue<object>("downloadurl") as String) != null && jsonDownloadUrl_next?.Equals("Next") == true)
                        {
                            String? jsonEpisodes = await MbpInterface.TV_episodeAsync(mTDetail.id, episode.season, 0, 1);
                            if (AbortIfAuthExpired(JsonOperation.DeserializeObject<CodeMsgModel>(jsonEpisodes))) return;
                            List<EpisodeItem>? episodes = IFHandle.Analyze<List<EpisodeItem>>(jsonEpisodes, out codeMsg);
                            if (episodes != null)
                            {
                                // The whole season is fetched and searched for episode + 1; for
                                // example, episode 5 of season 2 looks for episode 6 in season 2
                                // only, with progress reset to zero seconds.
                                EpisodeItem? tmp = episodes.FirstOrDefault(x => x.episode == (episode.episode + 1));
                                if (tmp != null)
                                {
                                    episode = tmp;
                                    episode.play_progress = new Play_progress() { seconds = 0 };
                                }
                                else
                                {
                                    // Past the last episode of the season the episode is cleared
                                    // and this message is what the error path shows for TV titles.
                                    episode = null;
                                    codeMsg = new CodeMsgModel() { code = -1, msg = "No more episode." };
                                }
                            }
                        }
                        else if (episode.play_progress?.over == 1)
                        {
                            // A finished episode restarts from zero seconds instead of resuming at
                            // its end.
                            episode.play_progress = new Play_progress() { seconds = 0 };
                        }
                        #endregion
                    }
                    else if (mTDetail.box_type == 2)
                    {
                        #region load episode
                        Dictionary<string, string>? se_e;
                        // Without an Episode parameter, a dictionary source may name the season
                        // and episode explicitly as strings.
                        if ((se_e = parameters.GetValue<object>("downloadurl") as Dictionary<string, string>) != null && se_e.TryGetValue("season", out string? season) && se_e.TryGetValue("episode", out string? strEpisode))
                        {
                            String? jsonEpisodes = await MbpInterface.TV_episodeAsync(mTDetail.id, int.Parse(season), 0, 1);
                            if (AbortIfAuthExpired(JsonOperation.DeserializeObject<CodeMsgModel>(jsonEpisodes))) return;
                            List<EpisodeItem>? episodes = IFHandle.Analyze<List<EpisodeItem>>(jsonEpisodes, out codeMsg);
                            if (episodes != null)
                            {
                                EpisodeItem? tmp = episodes.FirstOrDefault(x => x.episode == int.Parse(strEpisode));
                                if (tmp != null)
                                {
                                    episode = tmp;
                                }
                            }
                        }
                        else
                        {
                            // Otherwise the watch history drives the choice, defaulting to season
                            // 1 when there is no history.
                            String? jsonEpisodes = await MbpInterface.TV_episodeAsync(mTDetail.id, mTDetail?.history?.season ?? 1, 0, 1);
                            if (AbortIfAuthExpired(JsonOperation.DeserializeObject<CodeMsgModel>(jsonEpisodes))) return;
                            List<EpisodeItem>? episodes = IFHandle.Analyze<List<EpisodeItem>>(jsonEpisodes, out codeMsg);
                            if (episodes != null)
                            {
                                if (mTDetail?.history?.over == 1)
                                {
                                    // Finished history moves on: with history at season 2 episode
                                    // 3 and over = 1, season 2 is fetched and episode 4 chosen
                                    // from zero seconds; if season 2 has only 3 episodes, episode
                                    // 3 is picked again.
                                    EpisodeItem? tmp = episodes.FirstOrDefault(x => x.episode == mTDetail.history.episode + 1);
                                    if (tmp != null)
                                    {
                                        episode = tmp;
                                        episode.play_progress = new Play_progress() { seconds = 0 };
                                    }
                                    else
                                    {
                                        episode = episodes.FirstOrDefault(x => x.episode == (mTDetail.history.episode));
                                    }
                                }
                                else
                                {
                                    // Unfinished or missing history resumes the recorded episode,
                                    // or episode 1 when there is none.
                                    EpisodeItem? tmp = episodes.FirstOrDefault(x => x.episode == (mTDetail?.history?.episode ?? 1));
                                    if (tmp != null)
                                    {
                                        episode = tmp;
                                    }
                                }
                            }
                        }
                        #endregion
                    }
                    // TV titles cannot play without an episode; codeMsg is whatever the last
                    // analysis or the "No more episode." branch left in it.
                    if (mTDetail.box_type == 2 && episode == null)
                    {
                        ShowErrorOrAbort(codeMsg!);
                        return;
                    }
                    #endregion

                    #region parse downloadUrl
                    // Movies send season and episode 0; the box type is forced non-null by the
                    // cast.
                    String? jsonQualityLst = await MbpInterface.MovieTV_downloadurl_v4Async((int)mTDetail.box_type!, mTDetail.id, episode?.season ?? 0, episode?.episode ?? 0, "play");
                    // The same forced-logout check as the detail request, applied to the
                    // quality-list reply.
                    if (AbortIfAuthExpired(JsonOperation.DeserializeObject<CodeMsgModel>(jsonQualityLst))) return;

                    // Analysis messages go to a separate variable so earlier detail or episode
                    // messages are not reused for this error.
                    QualityLstModel? qualityLstModel = IFHandle.Analyze<QualityLstModel>(jsonQualityLst, out CodeMsgModel cm_res);
                    if (qualityLstModel != null)
                    {
                        // Auto-parse HLS format files if present
                        QualityLstModel.ParseHLSFromList(qualityLstModel, jsonQualityLst);

                        // The title counts as playable when the plain quality list is non-empty or
                        // HLS parsing produced at least one file group.
                        if (qualityLstModel.list?.Count > 0 || (qualityLstModel.hasHLS && qualityLstModel.hlsGroupedFiles != null && qualityLstModel.hlsGroupedFiles.Count > 0))
                        {
                            // These three keys are the dialog's successful playback result;
                            // Episode stays null for movies.
                            DialogParameters? parameters_temp = new DialogParameters
                            {
                                { "MTDetail",mTDetail},
                                { "Episode",episode },
                                { "QualityLst",qualityLstModel }
                            };
                            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, parameters_temp));
                        }
                        else
                        {
                            // A readable reply with nothing playable yields a code 0 "NOT
                            // AVAILABLE" tooltip, and the dialog then closes with No.
                            DialogParameters? parameters_temp = new DialogParameters
                            {
                                { "Msg",new CodeMsgModel(){ code=0,msg="NOT AVAILABLE"} }
                            };
                            _dialog.ShowDialog(PrismManager.TooltipView, parameters_temp, null);
                            RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                        }
                    }

                    else
                    {
                        // The quality list could not be analysed, so its own message is shown
                        // unless the session has expired.
                        ShowErrorOrAbort(cm_res);
                    }
                    #endregion
                }
                #endregion
            }
        }
    }
}
