/*
 * Subtitle text variants under one language, with bindable parsed cues and selection. Items can
 * nest a list of the same type, and SubtitleEncodingModel wraps the top-level list.
 */
using System.Collections.Generic;
using Prism.Mvvm;

namespace DalroTia.Resources.Models
{
    public class SubtitleEncodingItemModel : BindableBase
    {
        public string language { get; set; }
        public List<SubtitleEncodingItemModel> list { get; set; }

        public string ContentText { get; set; }

        private List<SrtModel> _content;
        public List<SrtModel> Content
        {
            get { return _content; }
            set
            {
                // Only reassigning the list notifies; adding cues to the existing list does not.
                SetProperty(ref _content, value);
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }
    }

    public class SubtitleEncodingModel
    {
        public List<SubtitleEncodingItemModel> list { get; set; }
    }
}
