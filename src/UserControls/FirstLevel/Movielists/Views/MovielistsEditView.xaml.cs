/*
 * Code-behind whose constructor only calls InitializeComponent, building this UserControl from its
 * XAML markup; it adds no other logic.
 */
using DalroTia.Resources.Models;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.UserControls.FirstLevel.Movielists.Views
{
    /// <summary>
    /// MovielistsEditView.xaml 的交互逻辑
    /// </summary>
    public partial class MovielistsEditView : UserControl
    {
        public MovielistsEditView()
        {
            InitializeComponent();
        }
    }
}
