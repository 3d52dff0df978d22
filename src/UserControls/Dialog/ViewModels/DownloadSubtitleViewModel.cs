/*
 * Backs a dialog that lists the online subtitles for one downloaded item and lets the user preview
 * or download them. OnDialogOpened fetches the subtitle list for the item's title, quality and
 * episode. It marks entries already saved locally and drops saved entries whose file is gone.
 * Preview and download both run a task through the loading dialog and act in its callback when the
 * result is Yes. A download adds a local copy of the entry to the item's subtitle list,
 * re-serializes that list into JsonSubtitles and saves the app context.
 */
using System.Collections.Generic;
using System.Linq;
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Path = System.IO.Path;
using File = System.IO.File;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class DownloadSubtitleViewModel : BindableBase, IDialogAware
    {
        private readonly IDialogService _dialog;

        /// <summary>
        /// Grouped list from the API; each group's subtitles are what the dialog shows and what
        /// IsSelected is set on.
        /// </summary>
        private SubtitleLstModel _subtitleLst;

        public SubtitleLstModel SubtitleLst
        {
            get { return _subtitleLst; }
            set { SetProperty(ref _subtitleLst, value); }
        }

        private EntityDownloadItem _downloadItem;

        public EntityDownloadItem DownloadItem
        {
            get { return _downloadItem; }
            set { SetProperty(ref _downloadItem, value); }
        }

        private List<SrtModel> _subtitleContent;

        public List<SrtModel> SubtitleContent
        {
            get { return _subtitleContent; }
            set { SetProperty(ref _subtitleContent, value); }
        }

        private string _title;

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        public DownloadSubtitleViewModel(IDialogService dialog)
        {
            _dialog = dialog;
            CloseCommand = new DelegateCommand(() =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });

            // Shows the parsed lines of a subtitle; any parameter that is not a subtitle item
            // clears the preview.
            SubtitleLookCommand = new DelegateCommand<object>((p) =>
            {
                if (p is SubtitleItemModel item)
                {
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        { "task",IFHandle.ApiGetRequestAsync(item.file_path)}
                    }, (args) =>
                    {
                        // On Yes, the callback reads the text under "request" and parses it as
                        // SRT.
                        if (args.Result == ButtonResult.Yes)
                        {
                            string msg = args.Parameters.GetValue<string>("request");
                            SubtitleContent = SubtitleOperation.ParseSrt(msg);
                        }
                    });
                }
                else
                {
                    SubtitleContent = null;
                }
            });

            SubtitleDownloadCommand = new DelegateCommand<object>((p) =>
            {
                // IsSelected is set before the loading dialog opens, so a second click on the same
                // entry is ignored.
                if (p is SubtitleItemModel subtitleItem && !subtitleItem.IsSelected)
                {
                    subtitleItem.IsSelected = true;
                    // Saves beside the downloaded file under Subtitle\<language>. For example, a
                    // file in D:\Movies with language "English" gives D:\Movies\Subtitle\English\
                    // followed by the file name passed through FilePathSwitch.
                    string path = Path.Combine(DownloadItem.FileInfo.Directory.FullName, "Subtitle", subtitleItem.language, FileHelper.FilePathSwitch(subtitleItem.file_name));
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters
                    {
                        { "task",FileHelper.FileDownload(subtitleItem.file_path,path)}
                    }, (args) =>
                    {
                        if (args.Result == ButtonResult.Yes)
                        {
                            // A JSON round trip builds a separate object, so resetting IsSelected
                            // and the path on the stored copy leaves the listed entry selected and
                            // pointing online.
                            SubtitleItemModel item = JsonConvert.DeserializeObject<SubtitleItemModel>(JsonConvert.SerializeObject(subtitleItem));
                            if (item != null)
                            {
                                item.IsSelected = false;
                                item.Type = SubtitleType.LocalSubtitle;
                                item.file_path = path;
                                DownloadItem.Subtitles.Add(item);
                                // JsonSubtitles is the persisted form of Subtitles and is
                                // rewritten after every change before the context is saved.
                                DownloadItem.JsonSubtitles = JsonConvert.SerializeObject(DownloadItem.Subtitles);
                                App.Context.ContextSave();
                            }
                        }
                    });
                }
            });
        }

        #region IDialogAware

        public DelegateCommand CloseCommand { get; set; }

        public DelegateCommand<object> SubtitleLookCommand { get; set; }

        public DelegateCommand<object> SubtitleDownloadCommand { get; set; }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Title = string.Empty;
            if (parameters.GetValue<object>("value") is EntityDownloadItem entityDownloadItem)
            {
                DownloadItem = entityDownloadItem;
                // Movies have no Episode, so season and episode are sent as 0. A null parse result
                // leaves the previous list and marks nothing.
                SubtitleLstModel subtitleLstModel = IFHandle.Analyze<SubtitleLstModel>(await MbpInterface.MovieTV_srt_list_v2Async(entityDownloadItem.MTDetail.box_type, entityDownloadItem.MTDetail.id, entityDownloadItem.QualityItem.fid, entityDownloadItem.Episode?.season ?? 0, entityDownloadItem.Episode?.episode ?? 0), out CodeMsgModel _);
                if (subtitleLstModel != null)
                {
                    SubtitleLst = subtitleLstModel;
                    foreach (var item in SubtitleLst.list)
                    {
                        foreach (var subtitileItem in item.subtitles)
                        {
                            // Stored subtitles are matched to online entries by sid.
                            SubtitleItemModel subtitle = DownloadItem.Subtitles.FirstOrDefault(x => x.sid == subtitileItem.sid);
                            if (subtitle != null)
                            {
                                // An entry counts as downloaded only while its local file still
                                // exists.
                                if (File.Exists(subtitle.file_path))
                                {
                                    subtitileItem.IsSelected = true;
                                }
                                else
                                {
                                    // A stored entry whose file was deleted is removed and the
                                    // change is saved, so it can be downloaded again. Subtitles is
                                    // a different collection from the one being looped over.
                                    DownloadItem.Subtitles.Remove(subtitle);
                                    DownloadItem.JsonSubtitles = JsonConvert.SerializeObject(DownloadItem.Subtitles);
                                    App.Context.ContextSave();
                                }
                            }
                        }
                    }
                }
            }
        }

        public event System.Action<IDialogResult> RequestClose;
        #endregion
    }
}
