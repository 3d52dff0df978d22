namespace DalroTia.Resources.Models
{
    /// <summary>
    /// 清晰度設定。ORG 為原始檔，其餘為解析度等級。
    /// </summary>
    public enum VideoQualityEnum
    {
        /// <summary>
        /// Numeric values follow this order: ORG is 0 and Auto is 8.
        /// </summary>
        ORG, EightK, FourK, TwoK, OneK, SevenP, FourP, ThreeP, Auto
    }

    /// <summary>
    /// 播放引擎
    /// </summary>
    public enum PlayerEngine
    {
        Vlc, Mpv, FFmpeg
    }

    /// <summary>
    /// 文字字幕類型
    /// </summary>
    public enum SubtitleType
    {
        Subtitle,
        OpenSubtitle,
        LocalSubtitle
    }
}
