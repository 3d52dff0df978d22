/*
 * Acts as a shell for the downloads area. It stays reusable as a navigation target, and each
 * arrival navigates the downloads region to the list view, which rebuilds its contents.
 */
using Prism.Mvvm;
using Prism.Regions;
using DalroTia.Resources.Extensions;

namespace DalroTia.Resources.UserControls.FirstLevel.Downloads.ViewModels;

internal class DownloadsViewModel(IRegionManager regionManager) : BindableBase, INavigationAware
{
    private readonly IRegionManager _regionManager = regionManager;

    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        return true;
    }

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        _regionManager.RequestNavigate(PrismManager.DownloadsViewRegionName, PrismManager.DownloadLstView);
    }
}
