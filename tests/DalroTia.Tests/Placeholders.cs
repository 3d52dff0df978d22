// Compile-only placeholder, not tested: Models/DetailModel.cs (linked for QualityItemModel and
// QualityLstModel) names MTDetailModel in Movielist, and the real MTDetailModel.cs pulls in
// EntityDownloadItem (WPF, App).
namespace DalroTia.Resources.Models
{
    public class MTDetailModel { }
}
