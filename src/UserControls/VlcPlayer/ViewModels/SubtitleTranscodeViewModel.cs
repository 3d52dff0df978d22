/*
 * Lets the user pick a character encoding for a subtitle, fetches the subtitle re-encoded from the
 * backend, previews the parsed entries and passes the result back to other view models. It listens
 * on the shared message event for messages keyed to itself. One message carries the
 * SubtitlePropertyModel to fill. Another carries the SubtitleItemModel, which loads the encoding
 * list through a loading dialog, restores the last recorded language (or picks the first entry)
 * and converts the subtitle with it. SubtitleEncodeCommand converts again when the selection
 * changes, and SubtitleFunctionSwitchCommand either returns to the preview or commits the chosen
 * encoding.
 */
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Annotations;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    internal class SubtitleTranscodeViewModel : BindableBase
    {

        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        /// <summary>
        /// Backing field for Encoding; it is replaced as a whole each time a new encoding list is
        /// parsed.
        /// </summary>
        private SubtitleEncodingModel _encoding;


        /// <summary>
        /// Plain auto-property with no change notification, set only from an incoming message; both
        /// commands check it or SubtitleItem for null before use.
        /// </summary>
        public SubtitlePropertyModel SubtitleProperty { get; set; }

        public SubtitleItemModel SubtitleItem { get; set; }

        public SubtitleEncodingModel Encoding
        {
            get => _encoding;
            set => SetProperty(ref _encoding, value);
        }


        public SubtitleTranscodeViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;
            // The same event type is shared by several view models, so the filter passes only
            // messages whose Key names this view model.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, filter: msg => msg.Key.Equals(PrismManager.SubtitleTranscodeViewModel));

            // Unsubscribing on unload stops the aggregator from calling OnMessageReceived on this
            // instance after its view is gone.
            UnloadedCommand = new DelegateCommand<object>(p => { _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived); });

            // The lambda is async void, so Execute returns at the first await and the rest of the
            // work runs after the conversion request finishes.
            SubtitleFunctionSwitchCommand = new DelegateCommand<object>(async p =>
            {
                if (SubtitleProperty != null)
                {
                    // Any parameter other than "Return" is treated as confirming the current
                    // encoding.
                    if (p.Equals("Return"))
                    {
                        _eventAggregator.GetEvent<MessageSentEvent>()
                        .Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new Dictionary<string, object>
                        {
                            { "SubtitleSwitch", PrismManager.SubtitlePreviewView },
                            {"SubtitleItem", SubtitleItem }
                         }));
                    }
                    else
                    {
                        // Selection is two levels deep: the selected group, then the selected item
                        // inside it. The result is null if Encoding is not loaded or nothing is
                        // selected at either level.
                        SubtitleEncodingItemModel subtitleEncodingItem = Encoding?.list.FirstOrDefault(x => x.IsSelected)?.list.FirstOrDefault(x => x.IsSelected);
                        // Confirming goes ahead only when the conversion produced at least one
                        // parsed entry. A null or empty Content falls to the else branch.
                        if (subtitleEncodingItem != null && subtitleEncodingItem.Content?.Count > 0)
                        {
                            // Only the language is stored under "SubtitleEncode";
                            // OnMessageReceived reads it back to restore the selection the next
                            // time an item arrives.
                            App.Context.RecordAdd(new EntityRecordItem
                            {
                                Property = "SubtitleEncode",
                                Value = JsonConvert.SerializeObject(new SubtitleEncodingItemModel
                                {
                                    language = subtitleEncodingItem.language
                                })
                            });
                            SubtitleProperty.Item = SubtitleItem;
                            SubtitleProperty.ContentText = subtitleEncodingItem.ContentText;
                            SubtitleProperty.Content = subtitleEncodingItem.Content;
                            if (SubtitleItem != null && !string.IsNullOrWhiteSpace(subtitleEncodingItem.ContentText))
                            {
                                // When no srt_name was obtained earlier, the conversion is
                                // requested again only to get a name. Its content is not used; the
                                // text already previewed is what gets written.
                                if (string.IsNullOrWhiteSpace(SubtitleItem.srt_name))
                                {
                                    string file_path = SubtitleItem.Type == SubtitleType.OpenSubtitle ? FileHelper.CacheSubtitlePathFind(SubtitleItem.file_path) : SubtitleItem.file_path;
                                    string result = await MbpInterface.Srt_convert_encodingAsync(subtitleEncodingItem.language, "zip_file", file_path);
                                    SubtitleConvertModel? innerRes = IFHandle.Analyze<SubtitleConvertModel>(result, out _);
                                    if (innerRes != null && !string.IsNullOrWhiteSpace(innerRes.srt_name))
                                    {
                                        SubtitleItem.srt_name = innerRes.srt_name;
                                    }
                                }
                                // The temporary file is written only when a name is known;
                                // otherwise upload_file_path keeps its previous value.
                                if (!string.IsNullOrWhiteSpace(SubtitleItem.srt_name)) {
                                    SubtitleItem.upload_file_path = FileHelper.WriteSubtitleTmpCache(SubtitleItem.srt_name, subtitleEncodingItem.ContentText);
                                }
                            }
                            // Sends SubtitleProperty.Item, which was just set to SubtitleItem, to
                            // the subtitle list view model.
                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoSubtitleLstViewModel, new Dictionary<string, object>
                            {
                                { "SubtitleItem", SubtitleProperty.Item }
                            }));
                        }
                        else
                        {
                            SubtitleProperty.Content = SubtitleProperty.Content;
                        }
                    }
                }
            });

            // Expects the SelectionChangedEventArgs of the encoding list as its parameter; any
            // other parameter type is ignored.
            SubtitleEncodeCommand = new DelegateCommand<object>(async p =>
            {
                if (SubtitleItem != null)
                {
                    SelectionChangedEventArgs? args = p as SelectionChangedEventArgs;
                    if (args is not null && args.AddedItems.Count > 0)
                    {
                        // Only the first added item is used. If it is not a
                        // SubtitleEncodingItemModel, the as cast yields null and nothing happens.
                        object subtitleEncode = args.AddedItems[0];
                        SubtitleEncodingItemModel? subtitleEncodingItem = subtitleEncode as SubtitleEncodingItemModel;
                        if (subtitleEncodingItem is not null)
                        {
                            // OpenSubtitle items are first resolved to their cached local path;
                            // other types use file_path directly.
                            string file_path = SubtitleItem.Type == SubtitleType.OpenSubtitle ? FileHelper.CacheSubtitlePathFind(SubtitleItem.file_path) : SubtitleItem.file_path;
                            string result = await MbpInterface.Srt_convert_encodingAsync(subtitleEncodingItem.language, "zip_file", file_path);
                            SubtitleConvertModel? res = IFHandle.Analyze<SubtitleConvertModel>(result, out _);
                            // If the response cannot be parsed, Content is reset to an empty list
                            // so the preview clears. ContentText keeps the text of the previous
                            // conversion.
                            if (res is not null)
                            {
                                subtitleEncodingItem.ContentText = res.srt_content;
                                subtitleEncodingItem.Content = SubtitleOperation.ParseSrt(res.srt_content);          //字幕
                                if (!string.IsNullOrWhiteSpace(res.srt_name))
                                {
                                    SubtitleItem.srt_name = res.srt_name;
                                    SubtitleItem.upload_file_path = FileHelper.WriteSubtitleTmpCache(res.srt_name, res.srt_content);
                                }
                            }
                            else
                            {
                                subtitleEncodingItem.Content = new();
                            }
                        }
                    }
                }
            });
        }

        public DelegateCommand<object> UnloadedCommand { get; set; }



        public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }

        public DelegateCommand<object> SubtitleEncodeCommand { get; set; }


        /*消息处理*/
        private void OnMessageReceived(KeyDictionary message)
        {
            // Messages whose value is not a dictionary are ignored.
            if (message.Value is Dictionary<string, object> dic)
            {
                // A message is handled as one kind only. If it carries both keys, SubtitleProperty
                // wins and the encoding list is not loaded.
                if (dic.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitle)
                {
                    this.SubtitleProperty = subtitle;
                }
                else if (dic.GetValueOrDefault("SubtitleItem") is SubtitleItemModel item)
                {
                    this.SubtitleItem = item;
                    // Loading the encoding list runs through the loading dialog; the result is
                    // parsed only on Yes.
                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Encoding_listAsync() } }, args =>
                    {
                        // Any result other than Yes leaves Encoding and the selection unchanged.
                        if (args.Result == ButtonResult.Yes)
                        {
                            string result = args.Parameters.GetValue<string>("request");
                            SubtitleEncodingModel? res = IFHandle.Analyze<SubtitleEncodingModel>(result, out CodeMsgModel codes);
                            if (res is not null)
                            {
                                // Assigning through the property raises change notification, so
                                // the view rebinds to the new list.
                                Encoding = res;

                                // 语言选中记录
                                string? record = App.Context.RecordGet("SubtitleEncode");
                                // A missing record leads to the default selection below. A record
                                // whose language no longer appears in the list leaves everything
                                // unselected.
                                SubtitleEncodingItemModel? encode = record is not null ? record.DeserializeObject<SubtitleEncodingItemModel>() : null;
                                if (encode is not null)
                                {
                                    // Searches for the group that contains the recorded language,
                                    // then for the item inside it; both must be flagged for the
                                    // two-level lookup further down to succeed.
                                    SubtitleEncodingItemModel? subtitleEncodingItemModel = Encoding.list.FirstOrDefault(x => x.list.Any(y => y.language.Equals(encode.language)));
                                    if (subtitleEncodingItemModel is not null)
                                    {
                                        SubtitleEncodingItemModel? recordedItem = subtitleEncodingItemModel?.list.FirstOrDefault(x => x.language.Equals(encode.language));
                                        if (recordedItem is not null)
                                        {
                                            subtitleEncodingItemModel!.IsSelected = true;
                                            recordedItem.IsSelected = true;
                                        }
                                    }
                                }
                                else
                                {
                                    // The default is the first group and its first item. This
                                    // requires the list and that group to be non-empty.
                                    Encoding.list.First().IsSelected = true;
                                    Encoding.list.First().list.First().IsSelected = true;
                                }

                                // Null here (for example, a recorded language that is no longer
                                // offered) means no conversion runs and the preview stays empty.
                                SubtitleEncodingItemModel? subtitleEncodingItem = Encoding.list.FirstOrDefault(x => x.IsSelected)?.list.FirstOrDefault(x => x.IsSelected);
                                if (subtitleEncodingItem is not null)
                                {
                                    // OpenSubtitle items resolve to their cached path, the same
                                    // way SubtitleEncodeCommand does.
                                    string file_path = SubtitleItem.Type == SubtitleType.OpenSubtitle ? FileHelper.CacheSubtitlePathFind(SubtitleItem.file_path) : SubtitleItem.file_path;
                                    // The conversion task is created here and handed to the
                                    // loading dialog, which is expected to await it and return its
                                    // text under "request" with a Yes result.
                                    _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", MbpInterface.Srt_convert_encodingAsync(subtitleEncodingItem.language, "zip_file", file_path) } }, convertArgs =>
                                    {
                                        // Both a non-Yes result and an unparsable response reset
                                        // Content to an empty list, leaving the preview blank.
                                        if (convertArgs.Result == ButtonResult.Yes)
                                        {
                                            string convertResult = convertArgs.Parameters.GetValue<string>("request");
                                            SubtitleConvertModel? convertRes = IFHandle.Analyze<SubtitleConvertModel>(convertResult, out _);
                                            if (convertRes is not null)
                                            {
                                                // The raw text is kept in ContentText because
                                                // confirming later copies it and writes it to the
                                                // temporary file.
                                                subtitleEncodingItem.ContentText = convertRes.srt_content;
                                                subtitleEncodingItem.Content = SubtitleOperation.ParseSrt(convertRes.srt_content);          //字幕
                                                if (!string.IsNullOrWhiteSpace(convertRes.srt_name))
                                                {
                                                    // A name returned here means the confirm command can
                                                    // skip its own conversion request.
                                                    SubtitleItem.srt_name = convertRes.srt_name;
                                                    SubtitleItem.upload_file_path = FileHelper.WriteSubtitleTmpCache(convertRes.srt_name, convertRes.srt_content);
                                                }
                                            }
                                            else
                                            {
                                                subtitleEncodingItem.Content = new();
                                            }
                                        }
                                        else
                                        {
                                            subtitleEncodingItem.Content = new();
                                        }
                                    });
                                }
                            }
                        }
                    });
                }
            }
        }

    }
}
