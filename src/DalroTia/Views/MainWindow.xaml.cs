/*
 * Code-behind for the main shell window, which reacts only to messages sent through Prism's
 * MessageSentEvent with Key equal to PrismManager.MainWindow. Each message's dictionary is checked
 * key by key in a fixed order, and the first key present decides the action. The actions are
 * closing, activating, dragging, a tray balloon, search-box text and focus, or closing the user
 * popup. Failing those, a region-view name drives the catalogue list and radio buttons so they
 * match the view shown. A separate SizeChanged handler adjusts the uniform grid's right margin as
 * the window width changes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Prism.Events;
using Prism.Regions;
using System.Reflection;
using System.Windows.Input;
using DalroTia.Resources.Extensions;
using DalroTia.ViewModels;
using DalroTia.Resources.Helper;
using HandyControl.Data;

namespace DalroTia.Views
{
    public partial class MainWindow : Window
    {
        private readonly IRegionManager _regionManager;

        private readonly IEventAggregator _eventAggregator;

        public MainWindow(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            InitializeComponent();

            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            // The subscription runs on the publisher's thread and keeps only a weak reference to
            // this handler. The filter drops messages meant for other windows.
            _eventAggregator.GetEvent<MessageSentEvent>().Subscribe(OnMessageReceived, ThreadOption.PublisherThread, false, msg => msg.Key.Equals(PrismManager.MainWindow));
        }

        /// <summary>
        /// This is async void because one branch awaits a delay; the other branches finish
        /// synchronously before the first await.
        /// </summary>
        private async void OnMessageReceived(KeyDictionary message)
        {
            if (message.Value is { } keyValues)
            {
                // Branch order matters: a message with several recognised keys acts only on the
                // earliest one listed here.
                if (keyValues.ContainsKey("Close"))
                {
                    Close();
                }
                else if (keyValues.ContainsKey("Activate"))
                {
                    Activate();
                }
                else if (keyValues.ContainsKey("DragMove"))
                {
                    DragMove();
                }
                else if (keyValues.ContainsKey("NotifyIcon"))
                {
                    Noti.ShowBalloonTip("DalroTia", "Application background running", NotifyIconInfoType.None);
                }
                else if (keyValues.ContainsKey("TxtSearch"))
                {
                    if (keyValues.ContainsKey("IsFocus"))
                    {
                        // Focus is applied about 200 ms after the message, once control has
                        // returned to the dispatcher. The caret is then put at the end of the
                        // existing text, not selecting it.
                        await Task.Delay(200);
                        TxtSearch.Focus();
                        TxtSearch.SelectionStart = TxtSearch.Text.Length;
                    }
                    else
                    {
                        // A missing "Text" entry or a non-string value leaves the box unchanged.
                        // An empty or whitespace string restores the placeholder caption and hides
                        // the search button.
                        if (keyValues.GetValueOrDefault("Text") is string value)
                        {
                            TxtSearch.Text = value;

                            if (string.IsNullOrWhiteSpace(value))
                            {
                                TbtnSearch.Content = "Search For Your Private Cinema";

                                BtnSearch.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                TbtnSearch.Content = value;

                                BtnSearch.Visibility = Visibility.Visible;
                            }
                        }
                    }
                }
                else if (keyValues.ContainsKey("TbtnSearch"))
                {
                    // The toggle button's caption is recomputed from whatever the text box already
                    // holds, using the same placeholder rule as the "Text" branch.
                    if (string.IsNullOrWhiteSpace(TxtSearch.Text))
                    {
                        TbtnSearch.Content = "Search For Your Private Cinema";

                        BtnSearch.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        TbtnSearch.Content = TxtSearch.Text;

                        BtnSearch.Visibility = Visibility.Visible;
                    }
                }
                else if (keyValues.ContainsKey("PopUserInfo"))
                {
                    PopUserInfo.IsOpen = false;
                }
                else
                {
                    // The value under the region-name key selects which navigation control looks
                    // selected. The four catalogue views map to list indices 0 to 3, with both
                    // radio buttons unchecked.
                    if (keyValues.GetValueOrDefault(PrismManager.MainViewRegionName) is string value)
                    {
                        if (value.Equals(PrismManager.FeaturedView))
                        {
                            LstCatalogue.SelectedIndex = 0;
                            RBtnMyLibrary.IsChecked = false;
                            RBtnDownloads.IsChecked = false;
                        }
                        else if (value.Equals(PrismManager.MoviesView))
                        {
                            LstCatalogue.SelectedIndex = 1;
                            RBtnMyLibrary.IsChecked = false;
                            RBtnDownloads.IsChecked = false;
                        }
                        else if (value.Equals(PrismManager.TVShowsView))
                        {
                            LstCatalogue.SelectedIndex = 2;
                            RBtnMyLibrary.IsChecked = false;
                            RBtnDownloads.IsChecked = false;
                        }
                        else if (value.Equals(PrismManager.MovielistsView))
                        {
                            LstCatalogue.SelectedIndex = 3;
                            RBtnMyLibrary.IsChecked = false;
                            RBtnDownloads.IsChecked = false;
                        }
                        else if (value.Equals(PrismManager.MyLibraryView))
                        {
                            // For My Library the catalogue selection is cleared, but RBtnDownloads
                            // is not unchecked here.
                            LstCatalogue.SelectedIndex = -1;
                            RBtnMyLibrary.IsChecked = true;
                        }
                        else if (value.Equals(PrismManager.DownloadsView))
                        {
                            LstCatalogue.SelectedIndex = -1;
                            RBtnDownloads.IsChecked = true;
                        }
                        else
                        {
                            // Any unrecognised view name clears the catalogue and both radio
                            // buttons.
                            LstCatalogue.SelectedIndex = -1;
                            RBtnMyLibrary.IsChecked = false;
                            RBtnDownloads.IsChecked = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The right margin is 50 above a width of 1676. Below that it grows by half the shortfall,
        /// capped at 140.
        /// </summary>
        private void grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (grid.ActualWidth > 1676)
            {
                uniformGrid.Margin = new Thickness(0, 0, 50, 0);
            }
            else
            {
                // For example, a width of 1500 gives (176 / 2) + 50 = 138. A width of 1400 gives
                // 188, which is capped to 140. The cap applies for any width under 1496.
                uniformGrid.Margin = new Thickness(0, 0, (1676 - grid.ActualWidth) / 2 + 50 > 140 ? 140 : (1676 - grid.ActualWidth) / 2 + 50, 0);
            }
        }
    }
}
