/*
 * Picks a search result template from the item's runtime type: actor or playlist collections, a
 * skeleton-flagged MTDetailModel, or else the movie template.
 */
using DalroTia.Resources.Models;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.Helper
{
    public class SearchDataTemplateSelector: DataTemplateSelector
    {
        public DataTemplate TempalteMovies { get; set; }
        public DataTemplate TempalteActors { get; set; }
        public DataTemplate TempaltePlaylists { get; set; }
        public DataTemplate TempalteSkeletonScreen { get; set; }


        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The element type must match exactly. A List<ActorModel>, or an ObservableCollection
            // of a type derived from ActorModel, falls through to TempalteMovies.
            if (item is System.Collections.ObjectModel.ObservableCollection<ActorModel>)
                return TempalteActors;

            if (item is System.Collections.ObjectModel.ObservableCollection<PlaylistDetailModel>)
                return TempaltePlaylists;

            // An MTDetailModel with IsSkeletonScreen false still uses the movie template.
            if (item is MTDetailModel itemModel && itemModel.IsSkeletonScreen)
                return TempalteSkeletonScreen;

            return TempalteMovies;
        }
    }
}
