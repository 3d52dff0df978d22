/*
 * Multi-value converter that takes an available height and subtracts the rendered height of the
 * last comment's ListView item from it.
 */
using DalroTia.Resources.Models;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace DalroTia.Resources.Converter;

public class ActualHeightItemsToHeightConverter : IMultiValueConverter
{
    public object? Convert(object[] values, Type? targetType, object? parameter, CultureInfo? culture)
    {
        if (values.First() is double actualHeight)
        {
            double value = 0;
            // Expects values[3] to be the ListView and values[2] to be its comment collection; any
            // other shapes leave nothing subtracted.
            if (values[3] is ListView _listView)
            {
                if (values[2] is ObservableCollection<CommentModel> collection && collection.Count > 0)
                {
                    // ContainerFromItem yields null while the last item has no generated
                    // container, and in that case nothing is subtracted.
                    var listViewItem = _listView.ItemContainerGenerator.ContainerFromItem(collection.Last()) as ListViewItem;
                    if (listViewItem != null)
                    {
                        value += listViewItem.ActualHeight;
                    }
                }
            }
            // Example: actualHeight 600 and a last item 120 tall give 480; an empty collection
            // gives the full 600.
            return actualHeight - value;
        }
        // Any first value that is not a double gives 0.
        return 0;
    }

    public object[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo? culture) => throw new NotSupportedException();
} 
