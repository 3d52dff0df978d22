/*
 * Holds a tab's title and header text, and maps the header to a pack URI for the tab's icon image.
 */
namespace DalroTia.ViewModels
{
    public class TabSelectionItem
    {
        public string Title { get; set; }

        public string Header { get; set; }

        /// <summary>
        /// Computed from Header on every read, so it follows any later change to Header; there is
        /// no setter.
        /// </summary>
        public string Icon
        {
            get
            {
                // Matching is exact and case-sensitive: "TV Shows" picks Tv Shows.png, while "tv
                // shows", null or any unlisted header falls to the default arm and gets the
                // Featured icon.
                return Header switch
                {
                    "Featured"  => "pack://application:,,,/Resources/Images/CefMain/Featured.png",
                    "Movies"    => "pack://application:,,,/Resources/Images/CefMain/Movies.png",
                    "TV Shows"  => "pack://application:,,,/Resources/Images/CefMain/Tv Shows.png",
                    "Movielist" => "pack://application:,,,/Resources/Images/CefMain/MovieList.png",
                    "Search"    => "pack://application:,,,/Resources/Images/CefMain/Search.png",
                    "Favorites" => "pack://application:,,,/Resources/Images/CefMain/Favorites.png",
                    "History"   => "pack://application:,,,/Resources/Images/CefMain/History.png",
                    "My List"   => "pack://application:,,,/Resources/Images/CefMain/My List.png",
                    "Downloads" => "pack://application:,,,/Resources/Images/CefMain/Download.png",
                    _           => "pack://application:,,,/Resources/Images/CefMain/Featured.png",
                };
            }
        }
    }
}
