/*
 * Shows the loading placeholder when an item is an MTDetailModel, MovielistItem,
 * SkeletonScreenModel, PlaylistDetailModel or EpisodeItem with IsSkeletonScreen set. Everything
 * else gets the default template, including these types with the flag cleared, null items and
 * unknown types.
 */
using DalroTia.Resources.Models;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.Helper
{
    public class SkeletonScreenDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TempalteDefault { get; set; }
        public DataTemplate TempalteSkeletonScreen { get; set; }


        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Each type is tested in turn, and an item whose flag is false keeps falling through
            // the remaining checks.
            if (item is MTDetailModel model)
            {
                if (model.IsSkeletonScreen)
                {
                    return TempalteSkeletonScreen;
                }
            }

            if (item is MovielistItem movielistItem)
            {
                if (movielistItem.IsSkeletonScreen)
                {
                    return TempalteSkeletonScreen;
                }
            }

            if (item is SkeletonScreenModel skeletonScreenModel)
            {
                if (skeletonScreenModel.IsSkeletonScreen)
                {
                    return TempalteSkeletonScreen;
                }
            }

            if (item is PlaylistDetailModel playilstItem)
            {
                if (playilstItem.IsSkeletonScreen)
                {
                    return TempalteSkeletonScreen;
                }
            }

            if (item is EpisodeItem episodeItem)
            {
                if (episodeItem.IsSkeletonScreen)
                {
                    return TempalteSkeletonScreen;
                }
            }

            // Reached for real content, null items and unlisted types alike.
            return TempalteDefault;
        }
    }
}
