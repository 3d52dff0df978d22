/*
 * Backs the settings page: on navigation it binds to the application-wide settings object in
 * App.GlobalVariable and subscribes to its SettingsChanged event. Each reported change serializes
 * that whole object, logs diagnostic details, hands the JSON to App.Context.RecordAdd under the
 * name "SettingConstant", and then reacts to a few specific properties. The commands edit the same
 * shared object: they reset or capture shortcut keys, pick a download folder and clear cached
 * files, and they open the speed test and audio language priority dialogs. Commands that read
 * SettingConstant assume OnNavigatedTo has already run.
 */
using DalroTia.Resources.Context;
using DalroTia.Resources.Extensions;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace DalroTia.Resources.UserControls.FirstLevel.ViewModels
{
    internal class SettingsViewModel : BindableBase, INavigationAware
    {
        #region PrivateFields
        private readonly IDialogService _dialog;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Holds the same reference as App.GlobalVariable.SettingConstant once OnNavigatedTo has
        /// run, and is null before that.
        /// </summary>
        private SettingModel _settingConstant;
        #endregion

        #region PublicFields/Properties
        /// <summary>
        /// SettingConstant
        /// </summary>
        public SettingModel SettingConstant
        {
            get { return _settingConstant; }
            set { SetProperty(ref _settingConstant, value); }
        }
        #endregion

        #region Constructors
        public SettingsViewModel(IEventAggregator eventAggregator, IDialogService dialog)
        {
            _dialog = dialog;
            _eventAggregator = eventAggregator;

            #region Command         
            // Replaces the whole list with seven default bindings instead of editing the existing
            // entries; Full Screen is the only two-key combination.
            ShortcutKeyResetCommand = new DelegateCommand<object>((p) =>
            {
                SettingConstant.ShortcutKeys = new List<ShortcutKeyModel>()
        {
          new(){ Title="Play/Pause",Keys=new List<Key>(){Key.Space}},
          new(){ Title="Volume Up",Keys=new List<Key>(){Key.Up}},
          new(){ Title="Volume Down",Keys=new List<Key>(){Key.Down}},
          new(){ Title="Fast Forward",Keys=new List<Key>(){Key.Right}},
          new(){ Title="Rewind",Keys=new List<Key>(){Key.Left}},
          new(){ Title="Full Screen",Keys=new List<Key>(){Key.LeftAlt,Key.Enter}},
          new(){ Title="Exit Full Screen",Keys=new List<Key>(){Key.Escape}}
        };
            });
            ShortcutKeySetCommand = new DelegateCommand<object>((p) =>
            {
                // Expects the KeyEventArgs of a TextBox whose DataContext is the ShortcutKeyModel
                // being edited; any other parameter does nothing.
                if (p is System.Windows.Input.KeyEventArgs keyEventArgs)
                {
                    if (keyEventArgs.Source is System.Windows.Controls.TextBox textBox)
                    {
                        if (textBox.DataContext is ShortcutKeyModel shortcutKeyModel)
                        {
                            // Marking the event handled stops the TextBox from taking the key as
                            // text input, even when the press is a modifier alone.
                            keyEventArgs.Handled = true;
                            // While Alt is held, WPF reports Key.System and puts the real key in
                            // SystemKey, so SystemKey is read instead.
                            var key = keyEventArgs.SystemKey == Key.None
                                        ? keyEventArgs.Key
                                        : keyEventArgs.SystemKey;
                            // LeftShift through RightAlt are the six Shift, Ctrl and Alt keys in
                            // the Key enum, so pressing a modifier alone changes nothing and the
                            // user can keep holding it.
                            if (key < Key.LeftShift || key > Key.RightAlt)
                            {
                                // Modifiers are added in the fixed order Ctrl, Alt, Shift, and
                                // right-side keys are stored as their left-side ones; e.g.
                                // RightShift+Ctrl+F gives [LeftCtrl, LeftShift, F].
                                var newKeys = new List<Key>();
                                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                                {
                                    newKeys.Add(Key.LeftCtrl);
                                }
                                if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                                {
                                    newKeys.Add(Key.LeftAlt);
                                }
                                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                                {
                                    newKeys.Add(Key.LeftShift);
                                }
                                newKeys.Add(key);
                                // Replaces the Keys list rather than changing it in place.
                                shortcutKeyModel.Keys = newKeys;
                                // Saves the whole global settings object as JSON right after the
                                // new combination is stored.
                                App.Context.RecordAdd(new EntityRecordItem() { Property = "SettingConstant", Value = JsonConvert.SerializeObject(App.GlobalVariable.SettingConstant) });
                            }

                        }
                    }
                }
            });
            DownloadPathSelectCommand = new DelegateCommand<object>((p) =>
            {
                var folderBrowserDialog = new FolderBrowserDialog();
                var dialogResult = folderBrowserDialog.ShowDialog();

                // Cancel or an empty selection leaves DownloadPath unchanged.
                if (dialogResult == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(folderBrowserDialog.SelectedPath))
                {
                    SettingConstant.DownloadPath = folderBrowserDialog.SelectedPath;
                }
            });
            SpeedTestCommand = new DelegateCommand<object>((p) =>
            {
                _dialog.ShowDialog(PrismManager.SpeedTestView);
            });
            ClearCacheCommand = new DelegateCommand<object>((p) =>
            {
                // Runs the traversal on the thread pool so the UI stays responsive; the task is
                // not awaited, so the command returns at once and any exception stays inside the
                // task.
                Task.Run(() =>
                {
                    FileHelper.DirectoryFileFolderDeleteTraversal(new DirectoryInfo(App.GlobalVariable.RoamingPath));
                });
            });
            // ToList gives the dialog its own copy, so edits made there reach the settings only
            // through the OK callback; a null collection becomes an empty list.
            OpenAudioLanguagePriorityCommand = new DelegateCommand<object>((p) =>
            {
                // Ensure we have a valid list
                var currentList = SettingConstant.AudioDownloadLanguagePriority?.ToList() ?? new List<KeyValuePair<string, string>>();
                AppLogger.Info($"[AudioLanguagePriority] Opening dialog, current priority count: {currentList.Count}", nameof(SettingsViewModel));
                if (currentList.Count > 0)
                {
                    // Only the first five entries are logged, each written as Key(Value).
                    var priorityText = string.Join(" > ", currentList.Take(5).Select(x => $"{x.Key}({x.Value})"));
                    AppLogger.Info($"[AudioLanguagePriority] Current priorities: {priorityText}", nameof(SettingsViewModel));
                }
                
                _dialog.ShowDialog(PrismManager.AudioLanguagePriorityView, new DialogParameters { { "PriorityList", currentList } }, (args) =>
                {
                    // Any other result, or a null list, leaves the setting untouched.
                    if (args.Result == ButtonResult.OK)
                    {
                        var newList = args.Parameters.GetValue<List<KeyValuePair<string, string>>>("PriorityList");
                        if (newList != null)
                        {
                            AppLogger.Info($"[AudioLanguagePriority] Dialog closed with OK, updated priority count: {newList.Count}", nameof(SettingsViewModel));
                            if (newList.Count > 0)
                            {
                                var priorityText = string.Join(" > ", newList.Take(5).Select(x => $"{x.Key}({x.Value})"));
                                AppLogger.Info($"[AudioLanguagePriority] Updated priorities: {priorityText}", nameof(SettingsViewModel));
                            }
                            // A new ObservableCollection replaces the old instance instead of
                            // changing its items.
                            SettingConstant.AudioDownloadLanguagePriority = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<string, string>>(newList);
                            
                            // Verify after setting
                            AppLogger.Info($"[AudioLanguagePriority] After setting, SettingConstant.AudioDownloadLanguagePriority count: {SettingConstant.AudioDownloadLanguagePriority?.Count ?? 0}", nameof(SettingsViewModel));
                            // After navigation both properties point to one settings object, so
                            // the two logged counts come from the same collection.
                            AppLogger.Info($"[AudioLanguagePriority] After setting, App.GlobalVariable.SettingConstant.AudioDownloadLanguagePriority count: {App.GlobalVariable.SettingConstant.AudioDownloadLanguagePriority?.Count ?? 0}", nameof(SettingsViewModel));
                        }
                    }
                });
            });
            #endregion
        }

        /// <summary>
        /// Gets the display text for audio language priority
        /// </summary>
        public string AudioLanguagePriorityDisplayText
        {
            get
            {
                // Falls back to "English" when SettingConstant or the collection is null, or the
                // collection is empty.
                if (SettingConstant?.AudioDownloadLanguagePriority != null && SettingConstant.AudioDownloadLanguagePriority.Count > 0)
                {
                    // Shows at most five keys; e.g. seven entries with keys a to g give "a > b > c
                    // > d > e > ...", while exactly five entries get no suffix.
                    var topLanguages = SettingConstant.AudioDownloadLanguagePriority.Take(5).Select(x => x.Key);
                    var result = string.Join(" > ", topLanguages);
                    if (SettingConstant.AudioDownloadLanguagePriority.Count > 5)
                    {
                        result += " > ...";
                    }
                    return result;
                }
                return "English";
            }
        }
        #endregion

        #region Command     
        public DelegateCommand<object> ShortcutKeyResetCommand { get; set; }
        public DelegateCommand<object> ShortcutKeySetCommand { get; set; }
        public DelegateCommand<object> DownloadPathSelectCommand { get; set; }
        public DelegateCommand<object> SpeedTestCommand { get; set; }
        public DelegateCommand<object> ClearCacheCommand { get; set; }
        public DelegateCommand<object> OpenAudioLanguagePriorityCommand { get; set; }
        #endregion

        #region Interface
        /// <summary>
        /// Detect if navigation is available
        /// </summary>
        /// <param name="navigationContext"></param>
        /// <returns></returns>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true makes Prism reuse this instance on each navigation to the view, so
            // OnNavigatedTo can run on it many times.
            return true;
        }
        /// <summary>
        /// The SettingsChanged subscription stays in place after navigating away.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            this.SettingConstant = App.GlobalVariable.SettingConstant;
            // Raised explicitly because SetProperty does not notify when the same object is
            // assigned again on a later visit.
            this.RaisePropertyChanged(nameof(SettingConstant));
            // Removing the handler before adding it keeps this instance subscribed only once,
            // however many times the page is visited.
            this.SettingConstant.SettingsChanged -= SettingsConstant_SettingsChanged;
            this.SettingConstant.SettingsChanged += SettingsConstant_SettingsChanged;
        }
        #endregion

        #region Methods
        /// <summary>
        /// An empty propertyName is logged the same way as an AudioDownloadLanguagePriority change,
        /// but it matches none of the property-specific branches at the end.
        /// </summary>
        private void SettingsConstant_SettingsChanged([CallerMemberName] string propertyName = "")
        {
            AppLogger.Info($"[SettingsChanged] Property changed: {propertyName}", nameof(SettingsViewModel));
            
            // Log current AudioDownloadLanguagePriority before saving
            if (propertyName.Equals("AudioDownloadLanguagePriority") || propertyName == "")
            {
                var currentPriority = App.GlobalVariable.SettingConstant.AudioDownloadLanguagePriority;
                if (currentPriority != null && currentPriority.Count > 0)
                {
                    var priorityText = string.Join(" > ", currentPriority.Take(5).Select(x => $"{x.Key}({x.Value})"));
                    AppLogger.Info($"[SettingsChanged] AudioDownloadLanguagePriority before save: count={currentPriority.Count}, first 5: {priorityText}", nameof(SettingsViewModel));
                }
                else
                {
                    AppLogger.Warning($"[SettingsChanged] AudioDownloadLanguagePriority is null or empty before save", nameof(SettingsViewModel));
                }
            }
            
            // The settings are serialized once, and the same string is both logged by length and
            // stored.
            var serializedSettings = JsonConvert.SerializeObject(App.GlobalVariable.SettingConstant);
            AppLogger.Info($"[SettingsChanged] Serialized SettingConstant length: {serializedSettings.Length}", nameof(SettingsViewModel));
            
            // Log if AudioDownloadLanguagePriority is in serialized JSON
            if (serializedSettings.Contains("AudioDownloadLanguagePriority"))
            {
                // Logs the JSON from the quoted property name up to the first ']' after it, cut to
                // 200 characters; e.g. if that ']' lies 350 characters later, only the first 200
                // are written.
                var startIdx = serializedSettings.IndexOf("\"AudioDownloadLanguagePriority\"");
                var endIdx = serializedSettings.IndexOf("]", startIdx) + 1;
                if (endIdx > startIdx && endIdx < serializedSettings.Length)
                {
                    var priorityPart = serializedSettings.Substring(startIdx, Math.Min(200, endIdx - startIdx));
                    AppLogger.Info($"[SettingsChanged] AudioDownloadLanguagePriority in JSON: {priorityPart}...", nameof(SettingsViewModel));
                }
            }
            else
            {
                AppLogger.Warning($"[SettingsChanged] AudioDownloadLanguagePriority NOT found in serialized JSON!", nameof(SettingsViewModel));
            }
            
            // Stores the whole settings object under "SettingConstant" on every change, before any
            // of the property-specific reactions below.
            App.Context.RecordAdd(new EntityRecordItem() { Property = "SettingConstant", Value = serializedSettings });
            
            AppLogger.Info($"[SettingsChanged] Settings saved to database", nameof(SettingsViewModel));
            
            if (propertyName.Equals(nameof(SettingConstant.CountryCode)))
            {
                // A country change sends CefBrowserViewModel a message through the event
                // aggregator with "IsCookieFinished" set to false.
                _eventAggregator.GetEvent<MessageSentEvent>().Publish(new KeyDictionary(PrismManager.CefBrowserViewModel, new Dictionary<string, object>() { { "IsCookieFinished", false } }));

            }
            else if (propertyName.Equals(nameof(SettingConstant.AudioDownloadLanguagePriority)))
            {
                // The display text is computed on each read, so bindings must be told to read it
                // again when the list changes.
                this.RaisePropertyChanged(nameof(AudioLanguagePriorityDisplayText));
            }
            else if (propertyName.Equals(nameof(SettingConstant.IsOld)))
            {
                // Failures while writing the mode file are swallowed, so the restart below still
                // happens.
                try
                {
                    // Writes the IsOld value as text to CEF/Mode.mbp under RoamingPath, creating
                    // the CEF folder first if it is absent.
                    var CEFPath = Path.Combine(App.GlobalVariable.RoamingPath, "CEF");
                    if (!Directory.Exists(CEFPath))
                    {
                        Directory.CreateDirectory(CEFPath);
                    }

                    var path = Path.Combine(CEFPath, "Mode.mbp");
                    File.WriteAllText(path,$"{SettingConstant.IsOld}");
                }
                catch
                {

                }
                // Starts a new instance of the executable with the argument Restart(<IsOld>), then
                // ends this process; the settings record was already handed to RecordAdd above.
                Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, $"Restart({SettingConstant.IsOld})") { UseShellExecute = true });
                Process.GetCurrentProcess().Kill();
                Environment.Exit(0);
            }
        }
        #endregion
    }
}
