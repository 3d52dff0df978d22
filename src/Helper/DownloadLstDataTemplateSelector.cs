/*
 * Chooses a template for a download list entry. Entries with a nonzero Id use the entrance
 * template until their Status is Completed, then the movie template. An Id of 0 uses the TV
 * template.
 */
using DalroTia.Resources.Context;
using System.Windows;
using System.Windows.Controls;

namespace DalroTia.Resources.Helper
{
    public class DownloadLstDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TempalteEntrance { get; set; }
        public DataTemplate TempalteMovie { get; set; }
        public DataTemplate TempalteTv { get; set; }


        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The as-cast yields null for a null item or another type, which falls through to
            // TempalteMovie at the end.
            var Download = item as EntityDownloadItem;
            if (Download != null)
            {
                if (Download.Id != 0)
                {
                    if (Download.Status != Downloader.DownloadStatus.Completed)
                    {
                        return TempalteEntrance;
                    }
                    else
                    {
                        return TempalteMovie;
                    }
                }
                else
                {
                    return TempalteTv;
                }
            }

            return TempalteMovie;
        }
    }
}
