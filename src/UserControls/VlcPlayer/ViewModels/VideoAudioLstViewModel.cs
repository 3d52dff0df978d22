/*
 * Keeps the audio track list and tells the player view model which track to play. When a new list
 * arrives, it first tries to keep the previous selection. Clicking a track may instead open a VIP
 * page rather than switching. At most one instance listens at a time, because each new instance
 * tells earlier ones to unsubscribe before it subscribes.
 */
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Linq;
using static DalroTia.Resources.Extensions.PrismManager;

namespace DalroTia.Resources.UserControls.VlcPlayer.ViewModels
{
    internal class VideoAudioLstViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialog;
        public DelegateCommand<object> UnloadedCommand { get; set; }
        public DelegateCommand<object> ListViewItemMouseDownCommand { get; set; }
        private AudioLstModel _audioLst;
        public AudioLstModel AudioLst { get => _audioLst; set => SetProperty(ref _audioLst, value); }
        public VideoAudioLstViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _eventAggregator = eventAggregator;
            _dialog = dialog;
            // This must come before the Subscribe call below. In the other order, this instance
            // would receive its own "Unsubscribe" message and drop its own subscription.
            _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new Helper.KeyDictionary(DalroTia.Resources.Extensions.PrismManager.VideoAudioLstViewModel, new() { { "Unsubscribe", null } }));
            _eventAggregator.GetEvent<Helper.MessageSentEvent>().Subscribe(OnMessageReceived, childs => childs.Key.Equals(DalroTia.Resources.Extensions.PrismManager.VideoAudioLstViewModel));

            ListViewItemMouseDownCommand = new DelegateCommand<object>(p =>
            {
                if (p is AudioInfoModel a)
                {
                    // Published on every click, before the checks below, even when the track is
                    // already selected or gets refused.
                    _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new Helper.KeyDictionary(PlayerView, new() { { "PopAudio", false } }));

                    if (a.IsSelected) return;
                    // If UserInfo is null, isvip == 0 is false. No redirect happens then, and the
                    // track is selected.
                    if (a.vip_only != 0 && App.GlobalVariable.UserInfo?.isvip == 0)
                    {
                        Helper.BrowserAuthHelper.OpenAuthenticated(_dialog, App.GlobalVariable.ServerVariable.url_vip);
                        return;
                    }

                    // Exactly one track, the clicked one, ends up selected.
                    foreach (var item in AudioLst.audio_list)
                    {
                        item.IsSelected = item == a;
                    }
                    _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new Helper.KeyDictionary(DalroTia.Resources.Extensions.PrismManager.PlayerViewModel, new() { { "AudioInfo", a } }));
                }
            });
        }
        private void OnMessageReceived(Helper.KeyDictionary message)
        {
            if (message.Value is { } data)
            {
                if (data.ContainsKey("Unsubscribe"))
                {
                    _eventAggregator.GetEvent<Helper.MessageSentEvent>().Unsubscribe(OnMessageReceived);
                    return;
                }
                if (data.GetValueOrDefault("AudioLst") is AudioLstModel al)
                {
                    AudioInfoModel audioItem = null;
                    if (AudioLst is not null)
                    {
                        // The old selection is remembered only if its download_url is a string.
                        audioItem = AudioLst.audio_list.FirstOrDefault(x => x.IsSelected && x.download_url is string);
                        AudioLst = al;
                    }
                    else
                    {
                        AudioLst = al;
                    }
                    AudioInfoModel audio = null;
                    // An id of 0 is never matched.
                    if (audioItem is not null && audioItem.id != 0)
                    {
                        audio = AudioLst.audio_list.FirstOrDefault(x => x.id == audioItem.id);
                    }
                    // Falls back to the first track with lang "eng" and an int download_url, but
                    // only if no track in the new list already comes selected. Example: the old
                    // list had id 5 selected and the new list lacks id 5 but has one flagged
                    // track. Then audio stays null and that flag is kept.
                    if (audio is null && !AudioLst.audio_list.Any(x => x.IsSelected))
                    {
                        audio = AudioLst.audio_list.FirstOrDefault(x => x.lang?.Equals("eng") == true && x.download_url is int);
                    }
                    audioItem = audio;
                    if (audioItem is not null)//有音轨可以选择才执行 
                    {
                        foreach (var item in AudioLst.audio_list)
                        {
                            item.IsSelected = item == audioItem;
                        }
                        // The player is notified only when the selection was chosen here, not when
                        // the incoming list already had one.
                        _eventAggregator.GetEvent<Helper.MessageSentEvent>().Publish(new Helper.KeyDictionary(DalroTia.Resources.Extensions.PrismManager.PlayerViewModel, new() { { "AudioInfo", audioItem } }));
                    }
                }
            }
        }
    }
}
