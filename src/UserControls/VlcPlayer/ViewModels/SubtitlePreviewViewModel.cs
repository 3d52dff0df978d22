/*
 * Previews a subtitle before it is applied to the player. Messages keyed with
 * PrismManager.SubtitlePreviewViewModel deliver either SubtitleProperty, the player's live
 * subtitle model, or a SubtitleItem to preview. A local item is read from disk and parsed as SRT
 * into Property. An OpenSubtitles item is downloaded and re-encoded behind a loading dialog, and
 * the result is applied on the UI thread. Applying copies Property into SubtitleProperty, rewrites
 * the item's upload temp file from the edited text and notifies VideoSubtitleLstViewModel.
 * srt_name and upload_file_path are stored on the item for the later transcode and upload steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    using static DalroTia.App;

    internal class SubtitlePreviewViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;

        /// <summary>
        /// 接收的参数
        /// </summary>
        public SubtitlePropertyModel SubtitleProperty { get; set; }

        /// <summary>
        /// Selected index into Country. It is used unchecked as Country[CountryIndex] when stamping
        /// a local subtitle's language, so it must stay within that list's range.
        /// </summary>
        private int _countryIndex = 21;
        public int CountryIndex { get => _countryIndex; set => SetProperty(ref _countryIndex, value); }

        /// <summary>
        /// 字幕
        /// </summary>
        private SubtitlePropertyModel _property;
        /// <summary>
        /// The getter creates an empty model on first read, so Property.Item and Property.Content
        /// can be reached without a null check on Property. Assigning null means the next read
        /// creates a fresh model.
        /// </summary>
        public SubtitlePropertyModel Property { get => _property ?? (_property = new SubtitlePropertyModel()); set => SetProperty(ref _property, value); }

        /// <summary>
        /// 支持的语言
        /// </summary>
        public List<KeyValuePair<string, string>> Country { get; set; } = GlobalVariable.SettingConstant.Country;

        public SubtitlePreviewViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;

            //订阅事件
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, (msg) => msg.Key.Equals(PrismManager.SubtitlePreviewViewModel));
            //页面关闭
            UnloadedCommand = new DelegateCommand<object>((p) => { _eventAggregator.GetEvent<MessageSentEvent>().Unsubscribe(OnMessageReceived); });

            //字幕功能切换
            SubtitleFunctionSwitchCommand = new DelegateCommand<object>(async (p) =>
            {
                // Both branches do nothing until the live SubtitleProperty has arrived by message.
                if (SubtitleProperty is not null)
                {
                    if (p.Equals("Return"))
                    {
                        // "Return" asks PlayerView to show the subtitle popup. Content is then
                        // reassigned to itself so its setter runs again; any effect depends on
                        // SubtitlePropertyModel.
                        _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.PlayerView, new() { { "PopSubtitle", true } }));
                        SubtitleProperty.Content = SubtitleProperty.Content;
                    }
                    else
                    {
                        // Only a non-empty parsed preview is applied. An empty or unparsed preview
                        // just reassigns the live content to itself.
                        if (Property.Content?.Count > 0)
                        {
                            if (Property.Item?.Type == SubtitleType.LocalSubtitle)
                            {
                                // For local subtitles, the language picked in Country is written
                                // onto the item before it is shared, with the pair's Value going
                                // to lang and its Key to language.
                                Property.Item.lang = Country[CountryIndex].Value;
                                Property.Item.language = Country[CountryIndex].Key;
                            }
                            // The live model receives the same item object, not a copy, so later
                            // changes to the item are seen through both models.
                            SubtitleProperty.Item = Property.Item;
                            SubtitleProperty.ContentText = Property.ContentText;
                            SubtitleProperty.Content = Property.Content;
                            if (Property.Item != null && !string.IsNullOrWhiteSpace(Property.ContentText))
                            {
                                try
                                {
                                    // Awaited before publishing, so VideoSubtitleLstViewModel
                                    // receives an item whose upload_file_path already points at
                                    // the edited text when the write succeeded.
                                    await EnsureUploadTempFromContentAsync(Property.Item, Property.ContentText);
                                }
                                catch (Exception)
                                {
                                    // The subtitle list is still updated below; the upload temp
                                    // file keeps its earlier state.
                                }
                            }

                            _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.VideoSubtitleLstViewModel, new() { { "SubtitleItem", SubtitleProperty.Item } }));
                        }
                        else
                            SubtitleProperty.Content = SubtitleProperty.Content;
                    }
                }
            });

            //字幕转码
            SubtitleTranscodeCommand = new DelegateCommand<object>((p) =>
            {
                // The language is stamped the same way as in the apply path, and then the
                // transcode view receives Property.Item, which may still be null if no item was
                // previewed.
                if (Property.Item?.Type == SubtitleType.LocalSubtitle)
                {
                    Property.Item.lang = Country[CountryIndex].Value;
                    Property.Item.language = Country[CountryIndex].Key;
                }
                //转码
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.SubtitleContentViewModel, new() { { "SubtitleSwitch", PrismManager.SubtitleTranscodeView }, { "SubtitleItem", Property.Item } }));
            });
        }

        /// <summary>
        /// 获取参数
        /// </summary>
        /// <param name="message"></param>
        private void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is { } parameter)
            {
                // A SubtitleProperty message takes priority. A SubtitleItem is only looked at when
                // that key is absent.
                if (parameter.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel subtitleItem)
                    SubtitleProperty = subtitleItem;
                else
                {
                    if (parameter.GetValueOrDefault("SubtitleItem") is SubtitleItemModel item)
                    {
                        Property.Item = item;
                        if (Property.Item.Type == SubtitleType.OpenSubtitle)
                        {
                            // The download task starts as soon as the dialog parameters are built,
                            // and the loading dialog receives the running task. On Yes, the
                            // dialog's "request" string is applied as the conversion result.
                            _dialog.ShowDialog(PrismManager.LoadingView, new DialogParameters { { "task", DownloadAndConvertOpenSubtitleAsync(Property.Item) } }, (args) =>
                            {
                                if (args.Result == ButtonResult.Yes)
                                {
                                    ApplyOpenSubtitleConvertResult(args.Parameters.GetValue<string>("request"));
                                }
                            });
                            // Returns early so that, for OpenSubtitles, content is filled only by
                            // the dialog callback.
                            return;
                        }
                        else
                        {
                            // Other item types read file_path synchronously and parse it as SRT. A
                            // missing or unreadable file throws out of this handler.
                            Property.ContentText = File.ReadAllText(Property.Item.file_path);
                            Property.Content = SubtitleOperation.ParseSrt(Property.ContentText);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// OpenSubtitles：下载 → 临时存储 → 转换编码、压缩 zip
        /// </summary>
        private static async Task<string> DownloadAndConvertOpenSubtitleAsync(SubtitleItemModel item)
        {
            // When the download response has a non-blank "link" field, it replaces item.file_path.
            // If file_path is still blank after that, the raw download response is returned
            // instead of a conversion result.
            var downloadResult = await MbpInterface.Opensubtitles_downloadAsync(item.sid).ConfigureAwait(false);
            var downloadDataStr = IFHandle.Analyze<string>(downloadResult, out _, "link");
            if (downloadDataStr is not null && !string.IsNullOrWhiteSpace(downloadDataStr))
                item.file_path = downloadDataStr;
            if (string.IsNullOrWhiteSpace(item.file_path))
                return downloadResult;

            //下载到本地临时存储
            var cachePath = FileHelper.CacheSubtitlePathFind(item.file_path);
            await FileHelper.FileDownload(item.file_path, cachePath).ConfigureAwait(false);

            // The target encoding defaults to UTF-8 and is replaced by the "language" field of a
            // stored "SubtitleEncode" record when that record parses and the field is not blank.
            string targetEncoding = "UTF-8";
            var encodeStr = App.Context.RecordGet("SubtitleEncode");
            if (encodeStr is not null)
            {
                var encodeObj = JsonOperation.DeserializeObject<SubtitleEncodingItemModel>(encodeStr);
                if (encodeObj is not null && !string.IsNullOrWhiteSpace(encodeObj.language))
                    targetEncoding = encodeObj.language;
            }

            // Because of ConfigureAwait(false), this method may finish off the UI thread, which is
            // why its result is applied through the dispatcher.
            var convertResult = await MbpInterface.Srt_convert_encodingAsync(targetEncoding, "zip_file", cachePath).ConfigureAwait(false);
            return convertResult;
        }

        /// <summary>
        /// OpenSubtitles 下载并转码完成后：在界面线程更新 Property.Item / Content
        /// </summary>
        private void ApplyOpenSubtitleConvertResult(string convertJson)
        {
            // A null parse result leaves Property untouched. Otherwise the item gets its name and
            // temp file first, and then ContentText and the parsed Content are replaced.
            void Apply()
            {
                var resultObj = IFHandle.Analyze<SubtitleConvertModel>(convertJson, out _);
                if (resultObj is null) return;

                if (Property.Item is not null)
                    ApplyConvertResult(Property.Item, resultObj);

                Property.ContentText = resultObj.srt_content;
                Property.Content = SubtitleOperation.ParseSrt(Property.ContentText);
            }

            // Apply runs directly when there is no current Application or when this is already the
            // UI thread. Otherwise Invoke blocks until the UI thread has run it.
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                Apply();
                return;
            }
            if (dispatcher.CheckAccess())
            {
                Apply();
                return;
            }
            dispatcher.Invoke(Apply);
        }

        /// <summary>
        /// 将接口返回的最新字幕文件名与内容写入 Item，供后续字幕转码/上传时使用
        /// </summary>
        private static void ApplyConvertResult(SubtitleItemModel item, SubtitleConvertModel convert)
        {
            // Without an srt_name the item is left unchanged. Otherwise the converted content is
            // written to a temp cache file under that name, and its path is stored for upload.
            if (string.IsNullOrWhiteSpace(convert.srt_name)) return;

            // 后续调用转码字幕功能需要写入
            item.srt_name = convert.srt_name;
            item.upload_file_path = FileHelper.WriteSubtitleTmpCache(convert.srt_name, convert.srt_content);
        }

        /// <summary>
        /// 手动编辑字幕后：将当前内容写入临时文件，供后续转码直接上传（不再重新编码）
        /// </summary>
        private static async Task EnsureUploadTempFromContentAsync(SubtitleItemModel item, string content)
        {
            // An item that already has srt_name, from an OpenSubtitles conversion or an earlier
            // apply, only gets its temp file rewritten with the edited content. A local item
            // without a name has its file on disk converted just to learn the name; the converted
            // text is discarded in favour of the edited content.
            var srtName = item.srt_name;
            if (string.IsNullOrWhiteSpace(srtName))
            {
                // 本地字幕没有 download 返回值，先转码获取后缀文件名，再用编辑后的内容覆盖为最终上传内容
                if (!string.IsNullOrWhiteSpace(item.file_path) && File.Exists(item.file_path))
                {
                    var convertJson = await MbpInterface.Srt_convert_encodingAsync("UTF-8", "zip_file", item.file_path);
                    var resultObj = IFHandle.Analyze<SubtitleConvertModel>(convertJson, out _);
                    if (resultObj is not null && !string.IsNullOrWhiteSpace(resultObj.srt_name))
                    {
                        item.srt_name = resultObj.srt_name;
                        srtName = resultObj.srt_name;
                        item.upload_file_path = FileHelper.WriteSubtitleTmpCache(resultObj.srt_name, content);
                    }
                }
                // If the file is missing or the conversion yields no name, upload_file_path keeps
                // its earlier value.
                return;
            }

            item.upload_file_path = FileHelper.WriteSubtitleTmpCache(srtName, content);
        }

        /// <summary>
        /// 页面关闭
        /// </summary>
        public DelegateCommand<object> UnloadedCommand { get; set; }

        /// <summary>
        /// 字幕功能切换
        /// </summary>
        public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }

        /// <summary>
        /// 字幕转码
        /// </summary>
        public DelegateCommand<object> SubtitleTranscodeCommand { get; set; }
    }
}
