using System.Globalization;
using System.Windows;

namespace DalroTia.Resources.Helper;

/// <summary>
/// Minimal UI strings that do not have entries in the app resource dictionaries.
/// </summary>
internal static class AppLocalizedStrings
{
    /// <summary>
    /// Prefers the app's configured country code and falls back to the OS UI language when the
    /// setting is missing or blank.
    /// </summary>
    private static string CurrentLanguageCode()
    {
        var fromMap = App.GlobalVariable.SettingConstant?.CountryCode;
        if (!string.IsNullOrWhiteSpace(fromMap)) return fromMap!;
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    }

    /// <summary>
    /// App-language tooltip for the HLS queue footer: (multi-line body, button tooltip).
    /// </summary>
    public static (string BodyText, string ButtonTooltip) HlsAudioPriorityFooterText()
    {
        // Lower-cased so "zh-CN" and "ZH" also match; any code other than zh, zh-cn or zh-tw gets
        // the English text.
        var lang = CurrentLanguageCode().ToLowerInvariant();
        if (lang is "zh-cn" or "zh")
            return (
                "音频将根据您的语言优先级自动选择并下载，无需每次手动选择。",
                "设置音频语言优先级");
        if (lang == "zh-tw")
            return (
                "音頻將根據您的語言優先級自動選擇並下載，無需每次手動選擇。",
                "設置音頻語言優先級");
        return (
            "Audio will be picked and downloaded automatically following your language priority. No need to choose every time. ",
            "Set Audio Language Priority");
    }
}
