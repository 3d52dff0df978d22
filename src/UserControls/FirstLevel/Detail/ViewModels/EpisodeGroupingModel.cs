/*
 * Bindable item holding Start and End numbers; only IsSelected raises change notifications,
 * through BindableBase.SetProperty.
 */
using Prism.Mvvm;

namespace DalroTia.Resources.UserControls.FirstLevel.Detail.ViewModels;
public class EpisodeGroupingModel : BindableBase
{
    public int Start { get; set; }
    public int End { get; set; }

    private bool _isSelected;
    public bool IsSelected
    {
        get { return _isSelected; }
        set { SetProperty(ref _isSelected, value); }
    }
}
