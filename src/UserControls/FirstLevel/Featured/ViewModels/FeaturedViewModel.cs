/*
 * Passes any navigation into the featured page on to the featured list view in
 * FeaturedViewRegionName. When the incoming "value" parameter is a string of any content, the list
 * receives "value" set to "Loading"; otherwise it receives no parameters. Because
 * IsNavigationTarget returns true, Prism reuses the existing instance, so OnNavigatedTo runs again
 * on every visit.
 */
using DalroTia.Resources.Extensions;
using Prism.Mvvm;
using Prism.Regions;
using System.Windows;

namespace DalroTia.Resources.UserControls.FirstLevel.Featured.ViewModels
{
    internal class FeaturedViewModel: BindableBase, INavigationAware
    {
        private readonly IRegionManager _regionManager;
        public FeaturedViewModel(IRegionManager regionManager)
        {
            _regionManager = regionManager;
        }
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext.Parameters.GetValue<object>("value") is string)
            {
                _regionManager.RequestNavigate(PrismManager.FeaturedViewRegionName, PrismManager.FeaturedLstView,new NavigationParameters { { "value", "Loading" } });
            }
            else
            {
                _regionManager.RequestNavigate(PrismManager.FeaturedViewRegionName, PrismManager.FeaturedLstView);
            }
            
        }
    }
}
