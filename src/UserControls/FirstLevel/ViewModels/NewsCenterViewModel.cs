/*
 * Loads up to 100 articles each time the view is navigated to and opens an article's web page when
 * one is clicked; a new instance is built on each visit.
 */
using static DalroTia.Resources.Commands.ControlCommands;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System.Collections.Generic;

namespace DalroTia.Resources.UserControls.FirstLevel.ViewModels
{
    internal class NewsCenterViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private List<ArticleModel> _articleLst;
        public DelegateCommand<object> NavigateDetailCommand { get; set; }
        public List<ArticleModel> ArticleLst { get => _articleLst; set => SetProperty(ref _articleLst, value); }
        public bool KeepAlive => false;

        public NewsCenterViewModel()
        {
            // Parameters that are not an ArticleModel are ignored; the page address is built from
            // the article id.
            NavigateDetailCommand = new DelegateCommand<object>(p => { if (p is ArticleModel model) ProcessStartCommand.Execute($"https://www.streamhub.example/news/{model.id}"); });
        }
        public bool IsNavigationTarget(NavigationContext navigationContext) => false;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The list is read from the article_list field of the response; if Analyze yields no
            // list, ArticleLst keeps its previous value.
            if (IFHandle.Analyze<List<ArticleModel>>(await MbpInterface.Article_listAsync(1, 100), out CodeMsgModel cmm, nameof(ArticleListData.article_list)) is List<ArticleModel> lst)
                ArticleLst = lst;
        }
    }
}
