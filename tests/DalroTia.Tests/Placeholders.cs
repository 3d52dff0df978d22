// Compile-only placeholder, not tested: Models/DetailModel.cs (linked for QualityItemModel and
// QualityLstModel) names MTDetailModel in Movielist, and the real MTDetailModel.cs pulls in
// EntityDownloadItem (WPF, App).
namespace DalroTia.Resources.Models
{
    public class MTDetailModel { }
}

// Compile-only placeholder, not tested: Helper/HlsPlaybackUrlResolver.cs and HlsAudioTrackMatcher.cs
// read the user agent and the audio language settings from App, which is WPF.
namespace DalroTia
{
    public static class App
    {
        public static GlobalVariableModel GlobalVariable { get; } = new();
    }

    public class GlobalVariableModel
    {
        public string UserAgent { get; set; } = "";
        public SettingModel? SettingConstant { get; set; }
    }

    public class SettingModel
    {
        public List<KeyValuePair<string, string>>? AudioDownloadLanguagePriority { get; set; }
        public string? CountryCode { get; set; }
    }
}
