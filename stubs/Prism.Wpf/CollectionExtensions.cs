// Stand-in for Prism.Wpf's CollectionExtensions (package not served here): AddRange for Collection<T>
// and so for ObservableCollection<T>, one Add (and one change notification) per item.
namespace System.Collections.ObjectModel
{
    public static class CollectionExtensions
    {
        public static void AddRange<T>(this Collection<T> collection, IEnumerable<T> items)
        {
            ArgumentNullException.ThrowIfNull(collection);
            ArgumentNullException.ThrowIfNull(items);
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
