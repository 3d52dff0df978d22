/*
 * Builds the ordered list of audio download languages for a priority dialog and returns it when
 * the dialog closes. OnDialogOpened merges three sources in order: the caller's "PriorityList"
 * parameter (or else the saved setting), then a fixed list of default codes, then every known
 * country entry. It keeps only the first entry for each Value. CloseCommand returns the current
 * order as a List under "PriorityList" with ButtonResult.OK.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class AudioLanguagePriorityViewModel : BindableBase, IDialogAware
    {
        private ObservableCollection<KeyValuePair<string, string>> _priorityList = new();

        public AudioLanguagePriorityViewModel()
        {
            // ToList builds a new list, so the caller receives a snapshot rather than the bound
            // collection.
            CloseCommand = new DelegateCommand<object>((p) => RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters
            {
                { "PriorityList", PriorityList.ToList() }
            })));
        }

        public ObservableCollection<KeyValuePair<string, string>> PriorityList
        {
            get { return _priorityList; }
            set { SetProperty(ref _priorityList, value); }
        }

        public DelegateCommand<object> CloseCommand { get; set; }

        public string Title => "Audio Download Language Priority";

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog() { return true; }
        public void OnDialogClosed() { }
        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Duplicates are detected by each pair's Value. With no settings loaded, only the
            // caller's or saved entries can appear.
            var all = App.GlobalVariable.SettingConstant?.Country ?? new List<KeyValuePair<string, string>>();
            string[] defaults = new[] { "en", "fr", "de", "it", "es", "ar", "tr", "ru", "th", "in", "id", "zh-CN", "pt-PT", "pt", "hi", "ja", "ko" };

            var resultList = new List<KeyValuePair<string, string>>();
            var resultSet = new HashSet<string>();

            var localPriorityList = new List<KeyValuePair<string, string>>();
            var paramPriorityList = parameters.GetValue<List<KeyValuePair<string, string>>>("PriorityList");

            // The parameter takes precedence over the saved setting only when it is non-empty; an
            // empty list falls through.
            if (paramPriorityList != null && paramPriorityList.Count > 0)
            {
                localPriorityList = paramPriorityList;
            }
            else if (App.GlobalVariable.SettingConstant?.AudioDownloadLanguagePriority != null && App.GlobalVariable.SettingConstant.AudioDownloadLanguagePriority.Count > 0)
            {
                localPriorityList = App.GlobalVariable.SettingConstant.AudioDownloadLanguagePriority.ToList();
            }

            // For example, a saved list of just fr puts fr first, followed by the other defaults
            // in order (en, de, it, ...), and fr is not added again.
            foreach (var item in localPriorityList)
            {
                if (!resultSet.Contains(item.Value))
                {
                    resultList.Add(item);
                    resultSet.Add(item.Value);
                }
            }

            // Defaults are appended in their listed order, but only codes found in all are added;
            // a code missing there is skipped.
            foreach (var langCode in defaults)
            {
                if (!resultSet.Contains(langCode))
                {
                    var found = all.FirstOrDefault(x => x.Value == langCode);
                    // When nothing matches, FirstOrDefault on these structs yields a pair of two
                    // nulls, which this comparison detects.
                    if (!found.Equals(default(KeyValuePair<string, string>)))
                    {
                        resultList.Add(found);
                        resultSet.Add(langCode);
                    }
                }
            }

            // Whatever remains in all is appended in its original order, so each Value appears
            // once in the final list.
            foreach (var item in all)
            {
                if (!resultSet.Contains(item.Value))
                {
                    resultList.Add(item);
                    resultSet.Add(item.Value);
                }
            }

            PriorityList = new ObservableCollection<KeyValuePair<string, string>>(resultList);
        }
    }
}
