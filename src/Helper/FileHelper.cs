/*
 * Static file helpers: making a name usable in Windows paths, downloading a URL to disk,
 * best-effort recursive deletion, and building cache paths for images and subtitles from a SHA-1
 * of the URL. Two subtitle helpers place files in the shared SubtitleTmpCacheDir, creating it on
 * demand. Downloading and deletion swallow I/O errors, so callers see a failure only as a missing
 * or leftover file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using RestSharp;
using static DalroTia.App;

namespace DalroTia.Resources.Helper
{
    public static class FileHelper
    {
        /// <summary>
        /// 字符处理
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string FilePathSwitch(string path)
        {
            // Replaces the nine characters Windows forbids in file names with spaces, so "A/B: C?"
            // becomes "A B  C ". A null path throws.
            return path.Replace('\\', ' ')
                .Replace('/', ' ')
                .Replace(':', ' ')
                .Replace('*', ' ')
                .Replace('?', ' ')
                .Replace('"', ' ')
                .Replace('<', ' ')
                .Replace('>', ' ')
                .Replace('|', ' ');
        }

        /// <summary>
        /// 文件下载
        /// </summary>
        /// <param name="url">远程文件链接</param>
        /// <param name="path">本地文件地址</param>
        /// <returns></returns>
        public static async Task FileDownload(string url, string path)
        {
            // Directory is null when the path has no parent folder, and then nothing is
            // downloaded.
            DirectoryInfo dirInfo = new FileInfo(path).Directory;
            if (dirInfo != null)
            {
                if (!dirInfo.Exists)
                {
                    Directory.CreateDirectory(dirInfo.FullName);
                }
            }
            else
            {
                return;
            }

            using var client = new RestClient(url);
            // A null result writes nothing, and a failed write is swallowed, so the method
            // completes either way.
            var data = await client.DownloadDataAsync(new RestRequest());
            if (data != null)
            {
                try
                {
                    await File.WriteAllBytesAsync(path, data);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Works depth-first: the files, then each subfolder after its contents, then the folder
        /// itself. Each failed delete is skipped so the rest continues. GetFiles is outside any
        /// try, so a missing directoryInfo throws.
        /// </summary>
        public static void DirectoryFileFolderDeleteTraversal(DirectoryInfo directoryInfo)
        {
            foreach (var file in directoryInfo.GetFiles())
            {
                try
                {
                    file.Delete();
                }
                catch
                {

                }
            }

            foreach (var folder in directoryInfo.GetDirectories())
            {
                DirectoryFileFolderDeleteTraversal(folder);
                try
                {
                    // The recursive call has already tried to delete this folder. This second
                    // non-recursive attempt succeeds only if that one failed and the folder is now
                    // empty; otherwise it throws and is ignored.
                    folder.Delete();
                }
                catch
                {

                }
            }

            try
            {
                directoryInfo.Delete();
            }
            catch
            {

            }
        }

        /// <summary>
        /// The file name is the lowercase 40-hex SHA-1 of the URL plus its extension with any query
        /// cut, so ".../a.jpg?w=200" gives "&lt;hash&gt;.jpg". The yyMM folder comes from the
        /// current UTC time, so the same URL maps to a new path each month.
        /// </summary>
        public static string CacheImagePathFind(string url)
        {
            StringBuilder builder = new();
            using (var sha1 = SHA1.Create())
            {
                byte[] hashBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(url));
                builder.Append(BitConverter.ToString(hashBytes).Replace("-", "").ToLower());
                if (Path.HasExtension(url))
                {
                    builder.Append(Path.GetExtension(url).Split('?')[0]);
                }
            }

            string fileName = builder.ToString();
            return Path.Combine(GlobalVariable.RoamingPath, @"Image\" + DateTime.UtcNow.ToString("yyMM"), fileName);
        }

        /// <summary>
        /// Uses the same naming as CacheImagePathFind but in a fixed Subtitle folder with no month
        /// stamp.
        /// </summary>
        public static string CacheSubtitlePathFind(string url)
        {
            StringBuilder builder = new();
            using (var sha1 = SHA1.Create())
            {
                byte[] hashBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(url));
                builder.Append(BitConverter.ToString(hashBytes).Replace("-", "").ToLower());
                if (Path.HasExtension(url))
                {
                    builder.Append(Path.GetExtension(url).Split('?')[0]);
                }
            }

            string fileName = builder.ToString();
            return Path.Combine(GlobalVariable.RoamingPath, @"Subtitle\" + fileName) ?? "";
        }

        /// <summary>
        /// 播放器「外部手动加载字幕」：写入临时目录，供 LibVLC / MPV / FFmpeg 读取。
        /// 优先使用官方 srt_name；本地字幕上传时再复制到同一目录（<see cref="EnsureSubtitleUploadFilePath"/>）。
        /// </summary>
        public static string SubtitleTmpCacheDir =>
            Path.Combine(GlobalVariable.RoamingPath, @"Subtitle\Subtitle_Tmp_Cache");

        public static string WriteSubtitleTmpCache(string srtName, string content)
        {
            if (string.IsNullOrWhiteSpace(srtName))
                throw new ArgumentException("srt_name is required", nameof(srtName));

            // GetFileName drops any directory part, so "sub/ep1" is stored as "ep1" and then gets
            // ".srt" appended below.
            string fileName = Path.GetFileName(srtName);
            if (!fileName.EndsWith(".srt", StringComparison.OrdinalIgnoreCase) &&
                !fileName.EndsWith(".ass", StringComparison.OrdinalIgnoreCase) &&
                !fileName.EndsWith(".ssa", StringComparison.OrdinalIgnoreCase) &&
                !fileName.EndsWith(".vtt", StringComparison.OrdinalIgnoreCase))
            {
                fileName += ".srt";
            }

            Directory.CreateDirectory(SubtitleTmpCacheDir);
            string fullPath = Path.Combine(SubtitleTmpCacheDir, fileName);
            // Overwrites any existing file of the same name. Null content writes an empty file.
            File.WriteAllText(fullPath, content ?? string.Empty);
            return fullPath;
        }

        /// <summary>
        /// 本地字幕用于 LibVLC 前，复制到临时目录，避免系统临时路径（%TEMP%\DalroTia.*）被 VLC 的 <c>sub-text</c> 拒绝。
        /// </summary>
        public static string EnsureSubtitleUploadFilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return path;

            string fullPath = Path.GetFullPath(path);
            string cacheDir = Path.GetFullPath(SubtitleTmpCacheDir);
            // Files already under the cache folder come back unchanged.
            if (fullPath.StartsWith(cacheDir, StringComparison.OrdinalIgnoreCase))
                return path;

            string ext = Path.GetExtension(path);
            // Only files without one of these four extensions are copied, so a .srt file anywhere
            // is returned as it is.
            if (ext.Equals(".srt", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".ass", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".ssa", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".vtt", StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            Directory.CreateDirectory(SubtitleTmpCacheDir);
            string name = Path.GetFileNameWithoutExtension(path);
            // A file named ".sub" has an empty base name and is stored under a new GUID instead.
            if (string.IsNullOrWhiteSpace(name))
                name = Guid.NewGuid().ToString("N");

            // "C:\x\movie.sub" is copied to "<cache>\movie.srt", replacing an earlier copy with
            // the same base name.
            string destPath = Path.Combine(SubtitleTmpCacheDir, name + ".srt");
            File.Copy(path, destPath, overwrite: true);
            return destPath;
        }
    }
}
