/*
 * Handles subtitle messages that carry its own key on the shared event aggregator. A
 * SubtitleProperty message gives the subtitle model that is currently applied. A SubtitleItem
 * message downloads that item's file behind a loading dialog and parses it as SRT into Property,
 * which holds a candidate subtitle. A VoteData message replaces the vote list.
 * SubtitleFunctionSwitchCommand copies the candidate into the applied model and updates the
 * subtitle list. SubtitleVoteCommand forwards a vote with the candidate's sid. The subscription
 * lasts until UnloadedCommand runs.
 */
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Collections.Generic;
using static DalroTia.Resources.Extensions.PrismManager;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    internal class SubtitleVoteViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        public DelegateCommand<object> UnloadedCommand { get; set; }
        /// <summary>
        /// 字幕功能切换命令
        /// </summary>
        public DelegateCommand<object> SubtitleFunctionSwitchCommand { get; set; }
        /// <summary>
        /// 字幕投票命令
        /// </summary>
        public DelegateCommand<object> SubtitleVoteCommand { get; set; }
        /// <summary>
        /// Plain property with no change notification, filled only from a SubtitleProperty message;
        /// it stays null until one arrives.
        /// </summary>
        public SubtitlePropertyModel SubtitleProperty { get; set; }
        private SubtitlePropertyModel _property;
        public SubtitlePropertyModel Property
        {
            // Created on first read, so the getter never returns null and the commands can read
            // Property.Item without checking Property first.
            get { return _property ??= new SubtitlePropertyModel(); }
            set { SetProperty(ref _property, value); }
        }
        private List<SubtitleItemVoteDataModel> _voteData;
        public List<SubtitleItemVoteDataModel> VoteData
        {
            get => _voteData; set => SetProperty(ref _voteData, value);
        }
        public SubtitleVoteViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;
            // The filter passes only messages whose Key equals this view model's key, so messages
            // meant for other view models are never handled here.
            _eventAggregator.GetEvent<Helper.MessageSentEvent>().Subscribe(OnMessageReceived, childs => childs.Key.Equals(DalroTia.Resources.Extensions.PrismManager.SubtitleVoteViewModel));
            UnloadedCommand = new DelegateCommand<object>(p =>
            {
                // Stops message delivery to this instance once its view unloads.
                _eventAggregator.GetEvent<Helper.MessageSentEvent>().Unsubscribe(OnMessageReceived);
            });
            SubtitleFunctionSwitchCommand = new DelegateCommand<object>(p =>
            {
                // Does nothing until a SubtitleProperty message has supplied the applied model.
                if (SubtitleProperty is not null)
                {

                    if (p.Equals("Return"))
                    {
                        // "Return" publishes PopSubtitle = true to the player view and leaves the
                        // applied subtitle's item and text unchanged.
                        _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new Helper.KeyDictionary(PlayerView, new() { { "PopSubtitle", true } }));
                        SubtitleProperty.Content = SubtitleProperty.Content;
                        return;
                    }
                    // Copies item, raw text and parsed content into the existing applied object
                    // instead of replacing the reference, so any other code holding that object
                    // sees the new values.
                    SubtitleProperty.Item = Property.Item;
                    SubtitleProperty.ContentText = Property.ContentText;
                    SubtitleProperty.Content = Property.Content;
                    //更改ListView选中状态
                    _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new Helper.KeyDictionary(DalroTia.Resources.Extensions.PrismManager.VideoSubtitleLstViewModel, new() { { "SubtitleItem", SubtitleProperty.Item } }));

                }
            });
            SubtitleVoteCommand = new DelegateCommand<object>(p =>
            {
                // sid is null when no subtitle item has been loaded yet, through the ?. on Item.
                _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new Helper.KeyDictionary(DalroTia.Resources.Extensions.PrismManager.SubtitleContentViewModel, new() { { "SubtitleVote", p }, { "sid", Property.Item?.sid } }));
            });
        }
        private void OnMessageReceived(Helper.KeyDictionary message)
        {
            // Checks keys in a fixed order and returns on the first match, so a message carrying
            // several of these keys is handled only for the first one.
            if (message.Value is { } data)
            {
                if (data.GetValueOrDefault("SubtitleProperty") is SubtitlePropertyModel sp)
                {
                    SubtitleProperty = sp;
                    return;
                }
                if (data.GetValueOrDefault("SubtitleItem") is SubtitleItemModel si)
                {
                    Property.Item = si;
                    // Item is set before the download finishes. If the dialog ends with anything
                    // other than Yes, Property keeps the new item but the text and content of the
                    // previous one.
                    _dialog.ShowDialog(LoadingView, new DialogParameters { { "task", Interface.IFHandle.ApiGetRequestAsync(Property.Item.file_path) } }, dr =>
                     {
                         if (dr.Result == ButtonResult.Yes)
                         {
                             Property.ContentText = dr.Parameters.GetValue<string>("request");
                             Property.Content = Helper.SubtitleOperation.ParseSrt(Property.ContentText);
                         }
                     });
                    return;
                }
                if (data.GetValueOrDefault("VoteData") is List<SubtitleItemVoteDataModel> vd)
                {
                    VoteData = vd;
                }

            }
        }

    }
}
