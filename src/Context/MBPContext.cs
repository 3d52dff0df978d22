/*
 * Entity Framework context over a SQLite file that keeps download entries, a per-module cache of
 * interface responses and simple property records. One lock object serializes the public
 * operations of an instance. ContextSave takes the same lock, which is reentrant on the calling
 * thread, so the other methods can call it while already holding it. Interface responses are
 * encrypted before storage and decrypted on read, and only whitelisted modules are kept. The
 * cleanup and migration methods hold one open connection with secure_delete on, then checkpoint
 * the write-ahead log so removed data is overwritten rather than left in free pages or the log
 * file.
 */
using Downloader;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.IO;

namespace DalroTia.Resources.Context
{
    public class MBPContext(): DbContext()
    {
        /// <summary>
        /// Guards this instance only; separate context instances do not share it.
        /// </summary>
        private readonly object monitor = new();
        /// <summary>
        /// Purpose string passed to LocalDataProtector on every protect and unprotect call, so a
        /// stored value can only be read back under the same purpose.
        /// </summary>
        private const string InterfaceProtectionPurpose = "InterfaceCache";
        /// <summary>
        /// Record key and value marking that the one-time compaction has run. Changing the value
        /// makes MigrateAndPruneInterfaceCache compact once more.
        /// </summary>
        private const string LocalCacheSecurityVersionProperty = "LocalCacheSecurityVersion";
        private const string CurrentLocalCacheSecurityVersion = "1";

        /// <summary>
        /// Only these modules are written by InterfaceAdd and survive
        /// MigrateAndPruneInterfaceCache. Matching is ordinal, so case must match exactly.
        /// </summary>
        private static readonly HashSet<string> PersistedInterfaceModules = new(StringComparer.Ordinal)
        {
            "Mini_install",
            "Home_list_type_v5",
            "Advertisement_v3"
        };

        /// <summary>
        /// Modules whose rows RemoveAuthenticationInterfaceCache deletes. None of them is in the
        /// persisted set, so InterfaceAdd never writes them.
        /// </summary>
        private static readonly HashSet<string> AuthenticationInterfaceModules = new(StringComparer.Ordinal)
        {
            "Login",
            "Login_captcha",
            "Login_captcha_v2",
            "Login_google",
            "Login_google_v2",
            "Login_qrcode",
            "Login_qrcode_v2",
            "Login_thirdpart",
            "User_token",
            "Userinfo"
        };

        public DbSet<EntityDownloadItem> DownloadLst { get; set; }

        public DbSet<EntityInterfaceItem> InterfaceLst { get; set; }

        /// <summary>
        /// 记录模块
        /// </summary>
        public DbSet<EntityRecordItem> RecordLst { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The database lives at the roaming path's Data folder as DalroTia.db. The folder is
            // created on first use because SQLite creates a missing file but not missing
            // directories.
            var usersConfigDir = Path.Combine(App.GlobalVariable.RoamingPath, "Data");
            if (!string.IsNullOrEmpty(usersConfigDir))
            {
                //这个文件夹是否存在
                if (!Directory.Exists(usersConfigDir))
                {
                    //不存在创建文件夹
                    Directory.CreateDirectory(usersConfigDir);
                }
            }
            var dbPath = Path.Combine(usersConfigDir, "DalroTia.db");

            optionsBuilder.UseSqlite($"Data Source={dbPath}");
            // Lazy loading makes related entities load on first access instead of together with
            // the parent query.
            optionsBuilder.UseLazyLoadingProxies();
        }

        public void ContextSave()
        {
            lock (monitor)
            {
                this.SaveChanges();
            }
        }

        /// <summary>
        /// 下载关联获取
        /// </summary>
        /// <returns></returns>
        public List<EntityDownloadItem> DownloadLstGet()
        {
            // Any query failure yields an empty list, which callers cannot tell apart from a table
            // with no rows.
            lock (monitor)
            {
                try
                {
                    return DownloadLst.ToList();
                }
                catch { }

                return [];
            }
        }
        /// <summary>
        ///  删除下载
        /// </summary>
        public void DownloadRemove(EntityDownloadItem item)
        {
            // Steps run in a fixed order: stop a running transfer, unlink the item from its detail
            // or episode, delete subtitle files, delete the row, then delete folders. One outer
            // catch swallows everything, so a failure midway leaves the earlier steps in effect.
            try
            {
                if (item.Status == DownloadStatus.Running)
                {
                    item.DownloadStop();
                }
                if (item.MTDetail != null)
                {
                    // A null Episode means a single-title download whose link lives on the detail;
                    // otherwise the link sits on the episode.
                    if (item.Episode == null)
                    {
                        item.MTDetail.DownloadItem = null;
                    }
                    else if (item.Episode != null)
                    {
                        item.Episode.DownloadItem = null;
                    }
                }
                if (item.Subtitles != null && item.Subtitles.Count >0)
                {
                    foreach (var sub in item.Subtitles)
                    {
                        if (!string.IsNullOrWhiteSpace(sub.file_path))
                        {
                            if (System.IO.File.Exists(sub.file_path))
                            {
                                try
                                {
                                    System.IO.File.Delete(sub.file_path);
                                }
                                catch { }
                            }
                        }
                    }
                }
                // The row is deleted and saved before the folder checks below, so the
                // other-episodes query no longer sees this item.
                lock (monitor)
                {
                    DownloadLst.Remove(item);
                    this.ContextSave();
                }

                DirectoryInfo? itemDirectory = item.FileInfo.Directory;
                if (itemDirectory != null)
                {
                    var sub = Path.Combine(itemDirectory.FullName, "Subtitle");
                    if (Directory.Exists(sub))
                    {
                        try
                        {
                            FileHelper.DirectoryFileFolderDeleteTraversal(new DirectoryInfo(sub));
                        }
                        catch { }
                    }
                    // A single-title download owns its folder outright, so the whole directory is
                    // deleted.
                    if (item.Episode == null)
                    {
                        FileHelper.DirectoryFileFolderDeleteTraversal(itemDirectory);
                    }
                    else
                    {
                        // Deletes the episode's own folder first. The series folder under the
                        // download path is deleted further down only when no other episode row
                        // with the same detail id remains.
                        FileHelper.DirectoryFileFolderDeleteTraversal(itemDirectory);
                        // 检查是否有其他集数引用同一个 MovieDetailModel
                        // The list is read directly, not through DownloadLstGet, so a failed query
                        // throws and keeps the series folder instead of reading as "no other episodes".
                        bool hasOtherEpisodes;
                        lock (monitor)
                        {
                            hasOtherEpisodes = DownloadLst.ToList().Any(x => 
                                x.MTDetail != null && x.MTDetail.id == item.MTDetail!.id && x.Episode != null);
                        }
                        
                        if (!hasOtherEpisodes && item.MTDetail != null)
                        {
                            // The series folder path is the download path joined with the detail
                            // title after FilePathSwitch.
                            var title = FileHelper.FilePathSwitch(item.MTDetail.title);
                            var seriesDirPath = Path.Combine(App.GlobalVariable.SettingConstant.DownloadPath, title);
                            if (Directory.Exists(seriesDirPath))
                            {
                                try
                                {
                                    FileHelper.DirectoryFileFolderDeleteTraversal(new DirectoryInfo(seriesDirPath));
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// downloadSingle下载添加
        /// </summary>
        public void DownloadAdd(EntityDownloadItem item)
        {
            // Failures are swallowed, so a failed insert leaves no row and gives the caller no
            // error.
            lock (monitor)
            {
                try
                {
                    DownloadLst.Add(item);
                    this.ContextSave();
                }
                catch { }
            }

        }
        public void DownloadReplace(EntityDownloadItem item)
        {
            lock (monitor)
            {
                // The item is written to JSON and read back as a new instance; the tracked
                // original is deleted and the copy added in the same save. This method has no
                // catch, so errors reach the caller, and a null result changes nothing.
                var ser = JsonConvert.SerializeObject(item);
                var dser = JsonOperation.DeserializeObject<EntityDownloadItem>(ser);
                if (dser != null)
                {
                    DownloadLst.Remove(item);
                    DownloadLst.Add(dser);
                    this.ContextSave();
                }
            }
        }

        public void InterfaceAdd(EntityInterfaceItem item)
        {
            lock (monitor)
            {
                try
                {
                    // Blank modules and modules outside the whitelist are dropped silently.
                    if (string.IsNullOrWhiteSpace(item.Module) || !PersistedInterfaceModules.Contains(item.Module))
                    {
                        return;
                    }

                    // The caller's object is modified in place: its Request becomes the protected
                    // form, whether the item is then inserted or copied onto an existing row.
                    item.Request = ProtectInterfaceValue(item.Request);
                    // Upsert by module: an existing row takes the new Request and Created values,
                    // otherwise the item is inserted.
                    var find = InterfaceLst.FirstOrDefault(x => x.Module != null && x.Module.Equals(item.Module));
                    if (find != null)
                    {
                        find.Request = item.Request;
                        find.Created = item.Created;
                    }
                    else
                    {
                        InterfaceLst.Add(item);
                    }

                    this.ContextSave();
                }
                catch { }
            }

        }

        /// <summary>
        /// 单个
        /// </summary>
        /// <returns></returns>
        public string? InterfaceGetValue(params string[] modules)
        {
            lock (monitor)
            {
                try
                {
                    // With several modules, the matching rows are compared through
                    // EntityInterfaceItem.CompareTo and the one with the latest Created wins. For
                    // modules A and B with rows created at 10:00 and 11:00, B's row is returned.
                    // Max over no rows gives null, and an empty argument list also returns null.
                    if (modules.Length > 1)
                    {
                        var find = InterfaceLst.Where(x => modules.Any(y => y == x.Module)).ToList().Max();
                        if (find != null)
                        {
                            // If decryption fails, UnprotectInterfaceValue yields null, the same
                            // result as a missing row.
                            return UnprotectInterfaceValue(find.Request);
                        }
                    }
                    else if (modules.Length == 1)
                    {
                        var find = InterfaceLst.FirstOrDefault(x => x.Module == modules[0]);
                        if (find != null)
                        {
                            return UnprotectInterfaceValue(find.Request);
                        }
                    }
                }
                catch { }
                return null;
            }
        }

        public void RecordAdd(EntityRecordItem item)
        {
            lock (monitor)
            {
                try
                {
                    // Upsert keyed on Property: the new Value replaces the old one.
                    var find = RecordLst.FirstOrDefault(x => x.Property.Equals(item.Property));
                    if (find != null)
                    {
                        find.Value = item.Value;
                    }
                    else
                    {
                        RecordLst.Add(item);
                    }

                    this.ContextSave();
                }
                catch { }
            }

        }
        public string? RecordGet(string Property)
        {
            lock (monitor)
            {
                try
                {
                    // Returns null both when no record matches and when the query fails.
                    var find = RecordLst.FirstOrDefault(x => x.Property.Equals(Property));
                    if (find != null)
                    {
                        return find.Value;
                    }
                }
                catch { }

                return null;
            }
        }

        /// <summary>
        /// 删除模块缓存
        /// </summary>
        /// <returns></returns>
        public void InterfaceRemove(string module)
        {
            lock (monitor)
            {
                try
                {
                    // Every row for the module is removed, and a save runs even when none matched.
                    var queries = InterfaceLst.Where(x => x.Module == module).ToList();
                    foreach (var item in queries)
                    {
                        //从DbSet中移除
                        InterfaceLst.Remove(item);
                    }

                    this.ContextSave();
                }
                catch { }
            }

        }

        /// <summary>
        /// 删除登录相关接口缓存，避免下次启动继续使用旧登录态。
        /// </summary>
        public void RemoveAuthenticationInterfaceCache()
        {
            lock (monitor)
            {
                bool closeConnection = false;
                try
                {
                    // The connection must stay open across the delete and the checkpoint, because
                    // secure_delete is a per-connection SQLite setting. If EF reopened the
                    // connection, the deletes would run without it.
                    closeConnection = OpenSecureDeleteConnection();
                    var queries = InterfaceLst.Where(x => x.Module != null && AuthenticationInterfaceModules.Contains(x.Module)).ToList();
                    if (queries.Count > 0)
                    {
                        InterfaceLst.RemoveRange(queries);
                        this.ContextSave();
                    }
                    // TRUNCATE copies the write-ahead log into the main file and empties the log
                    // file, so deleted login data does not stay there.
                    Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(TRUNCATE);");
                }
                catch (Exception e)
                {
                    // Failures are logged and not rethrown, so callers continue even when cleanup
                    // fails.
                    AppLogger.Warning("Authentication cache cleanup failed: " + e.Message, nameof(MBPContext));
                }
                finally
                {
                    CloseConnectionIfNeeded(closeConnection);
                }
            }
        }

        /// <summary>
        /// Encrypt existing interface cache, remove unused/expired-by-version rows, then compact local cache files.
        /// </summary>
        public void MigrateAndPruneInterfaceCache()
        {
            lock (monitor)
            {
                bool closeConnection = false;
                try
                {
                    closeConnection = OpenSecureDeleteConnection();
                    var versionRecord = RecordLst.FirstOrDefault(x => x.Property == LocalCacheSecurityVersionProperty);
                    // True when the version record is missing or holds any other value. On a first
                    // run versionRecord is null, so its value reads as null; null differs from
                    // "1", so compaction runs and the record is created.
                    bool runOneTimeCompaction = versionRecord?.Value != CurrentLocalCacheSecurityVersion;
                    bool changed = false;

                    // Iterates a snapshot list so rows can be removed from the set during the
                    // loop.
                    foreach (var item in InterfaceLst.ToList())
                    {
                        if (item.Module == null || !PersistedInterfaceModules.Contains(item.Module))
                        {
                            InterfaceLst.Remove(item);
                            changed = true;
                            continue;
                        }

                        // Empty requests are kept as they are. Protected ones that no longer
                        // decrypt under the purpose are dropped, and plaintext ones are encrypted
                        // in place.
                        if (!string.IsNullOrEmpty(item.Request))
                        {
                            if (LocalDataProtector.IsProtected(item.Request))
                            {
                                if (!LocalDataProtector.TryUnprotectString(item.Request, InterfaceProtectionPurpose, out _))
                                {
                                    InterfaceLst.Remove(item);
                                    changed = true;
                                }
                            }
                            else
                            {
                                item.Request = ProtectInterfaceValue(item.Request);
                                changed = true;
                            }
                        }
                    }

                    if (changed)
                    {
                        this.ContextSave();
                    }

                    // VACUUM rebuilds the file, discarding free pages that may still hold old
                    // plaintext. The version record is written only after it succeeds, so a
                    // failure lets the next run try again.
                    if (runOneTimeCompaction)
                    {
                        Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(TRUNCATE);");
                        Database.ExecuteSqlRaw("VACUUM;");
                        if (versionRecord == null)
                        {
                            RecordLst.Add(new EntityRecordItem
                            {
                                Property = LocalCacheSecurityVersionProperty,
                                Value = CurrentLocalCacheSecurityVersion
                            });
                        }
                        else
                        {
                            versionRecord.Value = CurrentLocalCacheSecurityVersion;
                        }
                        this.ContextSave();
                    }

                    // Runs on every call to move this call's writes, including the version record,
                    // out of the write-ahead log.
                    Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(TRUNCATE);");
                }
                catch (Exception e)
                {
                    AppLogger.Warning("Interface cache migration failed: " + e.Message, nameof(MBPContext));
                }
                finally
                {
                    CloseConnectionIfNeeded(closeConnection);
                }
            }
        }

        private bool OpenSecureDeleteConnection()
        {
            bool closeConnection = Database.GetDbConnection().State != System.Data.ConnectionState.Open;
            if (closeConnection)
            {
                Database.OpenConnection();
            }
            try
            {
                Database.ExecuteSqlRaw("PRAGMA secure_delete = ON;");
                return closeConnection;
            }
            catch
            {
                CloseConnectionIfNeeded(closeConnection);
                throw;
            }
        }

        private void CloseConnectionIfNeeded(bool closeConnection)
        {
            if (closeConnection && Database.GetDbConnection().State == System.Data.ConnectionState.Open)
            {
                Database.CloseConnection();
            }
        }

        /// <summary>
        /// Already protected values pass through unchanged, so a value is never encrypted twice.
        /// Null and empty values stay as they are.
        /// </summary>
        private static string? ProtectInterfaceValue(string? value)
        {
            if (!string.IsNullOrEmpty(value) && !LocalDataProtector.IsProtected(value))
            {
                return LocalDataProtector.ProtectString(value, InterfaceProtectionPurpose);
            }
            return value;
        }

        /// <summary>
        /// Values that are not protected, such as rows stored before encryption, are returned as
        /// they are. A protected value that fails to decrypt yields null.
        /// </summary>
        private static string? UnprotectInterfaceValue(string? value)
        {
            if (string.IsNullOrEmpty(value) || !LocalDataProtector.IsProtected(value))
            {
                return value;
            }
            return LocalDataProtector.TryUnprotectString(value, InterfaceProtectionPurpose, out var plainText)
                ? plainText
                : null;
        }
    }
}
