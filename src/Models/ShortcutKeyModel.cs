/*
 * Describes one player shortcut as a title and an ordered key list, with Prism change notification
 * for WPF binding. Description is computed on each read and excluded from JSON. It joins the keys
 * with "+" after folding left and right modifier variants into one name, so LeftCtrl followed by
 * Enter shows as "Ctrl+Enter".
 */
using Newtonsoft.Json;
using Prism.Mvvm;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 播放器快捷键
    /// </summary>
    public class ShortcutKeyModel : BindableBase
    {
        private string _title;
        /// <summary>
        /// 功能名称，例如 "Play/Pause"
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private List<Key> _keys;
        /// <summary>
        /// 按键组合，修饰键在前
        /// </summary>
        public List<Key> Keys
        {
            get { return _keys; }
            set
            {
                if (SetProperty(ref _keys, value))
                {
                    // Description has no backing field, so the Keys setter raises its change too.
                    // SetProperty only reports a change when a different list is assigned, so
                    // editing the current list in place refreshes neither property.
                    RaisePropertyChanged(nameof(Description));
                }
            }
        }

        /// <summary>
        /// 显示用的按键文字，例如 "Alt+Enter"
        /// </summary>
        [JsonIgnore]
        public string Description => Keys is null ? string.Empty : string.Join("+", Keys.Select(KeyName));

        private static string KeyName(Key key)
        {
            return key switch
            {
                Key.LeftCtrl or Key.RightCtrl => "Ctrl",
                Key.LeftAlt or Key.RightAlt => "Alt",
                Key.LeftShift or Key.RightShift => "Shift",
                Key.Enter => "Enter",
                Key.Escape => "Esc",
                _ => key.ToString(),
            };
        }
    }
}
