/*
 * Decides whether a quality entry from a player or detail list is the one a download record refers
 * to, and marks that entry selected. Matches first requires equal original and
 * PlaybackQualityTier. It then tries identifiers from strongest to weakest: an identical existing
 * local file, mfid, fid, m3u8 URL, and finally qly with filename and label checks. ApplySelection
 * relies on FindMatchingListItem, so at most one entry ends up selected.
 */
using DalroTia.Resources.Models;
using System.IO;

namespace DalroTia.Resources.Helper
{
    /// <summary>将「当前下载记录」映射到播放器/详情页的某一画质条目（IsSelected）。</summary>
    internal static class DownloadQualityMatcher
    {
        /// <summary>
        /// downloadFilePath is compared only against qualityItem.path; downloadQuality.path is
        /// never read.
        /// </summary>
        public static bool Matches(QualityItemModel qualityItem, QualityItemModel downloadQuality,
            string? downloadFilePath = null)
        {
            if (downloadQuality == null)
                return false;

            // Original 与 SD/HD 等分档不能混为一组（同属 original==0 时）。
            if (qualityItem.original != downloadQuality.original)
                return false;
            if (qualityItem.PlaybackQualityTier != downloadQuality.PlaybackQualityTier)
                return false;

            // 已下载本地文件：路径一致为最强匹配。
            if (!string.IsNullOrWhiteSpace(qualityItem.path) &&
                !string.IsNullOrWhiteSpace(downloadFilePath) &&
                File.Exists(qualityItem.path) &&
                File.Exists(downloadFilePath) &&
                qualityItem.path.Equals(downloadFilePath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Ids count only when positive on both sides. Once the mfids agree, the label check
            // alone decides, and a label mismatch returns false without trying fid or the URL.
            if (qualityItem.mfid > 0 && downloadQuality.mfid > 0 &&
                qualityItem.mfid == downloadQuality.mfid)
            {
                return MatchesNonOrgQualityLabel(qualityItem, downloadQuality);
            }

            if (qualityItem.fid > 0 && downloadQuality.fid > 0 &&
                qualityItem.fid == downloadQuality.fid)
            {
                if (qualityItem.original == 1)
                    return true;

                return MatchesNonOrgQualityLabel(qualityItem, downloadQuality);
            }

            if (!string.IsNullOrWhiteSpace(qualityItem.m3u8_url) &&
                !string.IsNullOrWhiteSpace(downloadQuality.m3u8_url) &&
                qualityItem.m3u8_url == downloadQuality.m3u8_url)
            {
                return true;
            }

            // Auto never matches on qly alone. A differing non-blank filename vetoes the match,
            // while a blank filename on either side leaves only the label check.
            if (qualityItem.qly == downloadQuality.qly &&
                qualityItem.qly != VideoQualityEnum.Auto)
            {
                if (!string.IsNullOrWhiteSpace(qualityItem.filename) &&
                    !string.IsNullOrWhiteSpace(downloadQuality.filename) &&
                    !qualityItem.filename.Equals(downloadQuality.filename, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return MatchesNonOrgQualityLabel(qualityItem, downloadQuality);
            }

            return false;
        }

        /// <summary>
        /// With original 0, labels "1080P" and "1080p" match and "1080P" and "720P" do not. A blank
        /// label on either side counts as a match.
        /// </summary>
        private static bool MatchesNonOrgQualityLabel(QualityItemModel qualityItem, QualityItemModel downloadQuality)
        {
            if (qualityItem.original == 1)
                return true;

            if (string.IsNullOrWhiteSpace(qualityItem.quality) ||
                string.IsNullOrWhiteSpace(downloadQuality.quality))
            {
                return true;
            }

            return qualityItem.quality.Equals(downloadQuality.quality, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>在列表中找出与 <paramref name="reference"/> 匹配的项（自动解析时用）。</summary>
        public static QualityItemModel? FindMatchingListItem(IEnumerable<QualityItemModel>? list,
            QualityItemModel? reference)
        {
            if (list == null || reference == null)
                return null;

            // The first matching item wins, for example when two id-less items share the same qly.
            return list.FirstOrDefault(item => Matches(item, reference));
        }

        /// <summary>仅将匹配项设为 IsSelected，其余清除。</summary>
        public static void ApplySelection(IEnumerable<QualityItemModel>? list, QualityItemModel? reference)
        {
            if (list == null)
                return;

            QualityItemModel? match = FindMatchingListItem(list, reference);
            // Every other item is cleared, and all items are cleared when no match exists or
            // reference is null.
            foreach (QualityItemModel item in list)
                item.IsSelected = match != null && ReferenceEquals(item, match);
        }
    }
}
