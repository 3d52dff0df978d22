/*
 * Describes one entry of the player's context menu as a tree. Each item can carry its own
 * collection of child items, and all three properties notify bound views when they change.
 */
using Prism.Mvvm;
using System.Collections.ObjectModel;

namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 播放器右键菜单项
    /// </summary>
    public class MenuItemModel : BindableBase
    {
        private string? _header;
        public string? Header
        {
            get { return _header; }
            set { SetProperty(ref _header, value); }
        }

        /// <summary>
        /// Each item keeps its own checked state. Nothing here unchecks sibling items.
        /// </summary>
        private bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set { SetProperty(ref _isChecked, value); }
        }

        /// <summary>
        /// A null value means the item has no submenu. An ObservableCollection lets children be
        /// added or removed after binding.
        /// </summary>
        private ObservableCollection<MenuItemModel>? _menuSelection;
        /// <summary>
        /// 子菜单
        /// </summary>
        public ObservableCollection<MenuItemModel>? MenuSelection
        {
            get { return _menuSelection; }
            set { SetProperty(ref _menuSelection, value); }
        }
    }
}
