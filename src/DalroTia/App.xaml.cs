/*
 * Starts the WPF application under Prism: it sets up logging, keeps a second copy from running by
 * bringing the existing window forward, and picks the CEF shell or the regular shell from restart
 * arguments or the Mode.mbp marker file. Before calling the base startup it hooks handlers for
 * UI-thread, task and AppDomain exceptions. GlobalVariableLoad opens the SQLite context, restores
 * device, settings and server variables from stored records, and starts the player engines.
 * Background tasks then refresh settings and server variables over the network and write them
 * back. RegisterTypes maps navigation views and dialogs into the container.
 */
using Downloader;
using FlyleafLib;
using Microsoft.EntityFrameworkCore;
using DalroTia.Resources.Context;
using DalroTia.Resources.Helper;
using DalroTia.Resources.Interface;
using DalroTia.Resources.Models;
using DalroTia.Resources.UserControls.Dialog.ViewModels;
using DalroTia.Resources.UserControls.Dialog.Views;
using DalroTia.Resources.UserControls.FirstLevel.Detail.Views;
using DalroTia.Resources.UserControls.FirstLevel.Downloads.Views;
using DalroTia.Resources.UserControls.FirstLevel.Featured.Views;
using DalroTia.Resources.UserControls.FirstLevel.Movielists.Views;
using DalroTia.Resources.UserControls.FirstLevel.Views;
using DalroTia.Resources.UserControls.Movielists.Views;
using DalroTia.Resources.UserControls.MyLibrary.Views;
using DalroTia.Resources.UserControls.Views;
using DalroTia.Views;
using Newtonsoft.Json.Linq;
using Prism.DryIoc;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DalroTia;

public partial class App : PrismApplication
{
    #region 全局对象
        
    /// <summary>
    /// Shared database context, null until ContextCreate runs; the background tasks in
    /// GlobalVariableLoad use it as well as the calling thread.
    /// </summary>
    private static MBPContext _context;
    public static MBPContext Context
    {
        get => _context;
        set => _context = value;
    }
        
    /// <summary>
    /// Created when the type initializes, so OnStartup can read RoamingPath before
    /// GlobalVariableLoad has loaded anything.
    /// </summary>
    private static GlobalVariableModel _globalVariable = new();
    public static GlobalVariableModel GlobalVariable
    {
        get => _globalVariable;
        set => _globalVariable = value;
    }
        
    #endregion

    #region 程序入口

    /// <summary>
    /// True selects the CEF path: CreateShell resolves MainCefWindow and GlobalVariableLoad
    /// initializes CefSharp. It is set from a "Restart" argument list or from the Mode.mbp marker.
    /// </summary>
    private static bool IsOld { get; set; }
        
    /// <summary>
    /// A failure while setting up logging is swallowed so startup continues without it. If the
    /// duplicate check finds another instance, the method returns before RegisterEvents and
    /// base.OnStartup, so this process creates no shell.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            AppLogger.Initialize();
        }
        catch (Exception)
        {
        }

        Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
        // 单个程序标记
        if (e.Args.Any(x => x.Contains("Restart")))
        {
            // A restart skips the duplicate-process check. The mode comes from a case-sensitive
            // substring test on any argument; for example, args "Restart" and "True" give IsOld
            // true, and "Restart" alone gives false.
            IsOld = e.Args.Any(x => x.Contains("True"));
        }
        else if (ProcessSearch())
        {
            return;
        }
        else
        {
            // 旧模式设置
            try
            {
                // The marker counts only when the whole file content is exactly "True". A missing
                // file or any other content leaves IsOld false, and read errors are logged as
                // warnings.
                string? dir = GlobalVariable.RoamingPath;
                string path = Path.Combine(dir, "CEF", "Mode.mbp");
                if (path is not null && File.Exists(path))
                {
                    string content = File.ReadAllText(path);
                    if (content is not null && content.Equals("True"))
                    {
                        IsOld = true;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning("读取配置文件失败", "App", ex);
            }
        }

        // The handlers are attached before the base startup creates the shell, so exceptions
        // thrown while the main window is being built are already caught.
        RegisterEvents();

        // base.OnStartup(e需要放在最后不然窗口显示会出问题
        base.OnStartup(e);
    }
        
    // 程序查重
    private static bool ProcessSearch()
    {
        // Matches other processes by process name, excluding this one. It uses the first match
        // that has a window: either its MainWindowHandle or, when that is zero, a handle found by
        // User32Class.GetWindowHandle. In that case it shuts this application down, shows and
        // focuses that window, sends it window messages and returns true. Matches with no window
        // at all are skipped, so only when none has a window does it return false and startup go
        // on.
        Process currentProcess = Process.GetCurrentProcess();
        var runningProcess = Process.GetProcesses()
            .Where(process => process.Id != currentProcess.Id && 
                          process.ProcessName.Equals(currentProcess.ProcessName))
            .ToList();
        if (runningProcess.Count > 0)
        {
            foreach (var process in runningProcess)
            {
                if (process.MainWindowHandle == IntPtr.Zero)
                {
                    var ptr = User32Class.GetWindowHandle(process.Id);
                    if (ptr == IntPtr.Zero)
                    {
                        continue;
                    }
                    else
                    {
                        Application.Current.Shutdown();
                        User32Class.ShowWindow(ptr, 5);
                        User32Class.SendMessage(ptr, 0x0018, IntPtr.Zero, new IntPtr(3));
                        User32Class.SetForegroundWindow(ptr);
                        User32Class.SendMessage(ptr, 0x9112, IntPtr.Zero, new IntPtr(3));
                        return true;
                    }
                }
                else
                {
                    Application.Current.Shutdown();
                    User32Class.ShowWindow(process.MainWindowHandle, 9);
                    User32Class.SetForegroundWindow(process.MainWindowHandle);
                    User32Class.SendMessage(process.MainWindowHandle, 0x9112, IntPtr.Zero, new IntPtr(3));
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Decides whether an unhandled exception gets a message box. A null exception always does.
    /// Render-thread COM failures are suppressed by error code, and so is any message containing
    /// "RENDERTHREADFAILURE", "Render" or "UCEERR", ignoring case. For example, a message
    /// "Rendering stopped" returns false, and "Access denied" returns true.
    /// </summary>
    private static bool ShouldShowErrorDialog(Exception? exception)
    {
        if (exception is null)
        {
            return true;
        }

        if (exception is COMException com)
        {
            const int UCEERR_RENDERTHREADFAILURE = unchecked((int)0x88980406);
            const int UCEERR_CODE_407 = unchecked((int)0x88980407);
            const int UCEERR_CODE_408 = unchecked((int)0x88980408);

            // The unchecked casts turn the HRESULTs into the negative int values that
            // COMException.ErrorCode reports, so the comparisons can match.
            if (com.ErrorCode == UCEERR_RENDERTHREADFAILURE)
            {
                return false;
            }

            if (com.ErrorCode == UCEERR_CODE_407 || com.ErrorCode == UCEERR_CODE_408)
            {
                return false;
            }
        }

        string text = exception.Message ?? string.Empty;
        // The text checks catch render errors that do not arrive as a COMException with a matching
        // code.
        if (text.Contains("RENDERTHREADFAILURE", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Render", StringComparison.OrdinalIgnoreCase)
            || text.Contains("UCEERR", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    // 事件
    private void RegisterEvents()
    {
        // 程序激活
        Activated += (_, _) =>
        {
            // Each time the application window is activated, the token refresher checks whether a
            // refresh is due.
            TokenRefresher.RefreshIfNeeded();
        };
            
        // 主线程异常处理
        DispatcherUnhandledException += (sender, e) =>
        {
            // Logs the exception and thread info, then sets Handled so WPF does not terminate the
            // application. Logging failures are swallowed by the inner catch, so the outer catch
            // and its message box only run if handling itself throws.
            try
            {
                try
                {
                    AppLogger.Critical($"UI线程未处理异常", "App", e.Exception);
                    AppLogger.LogThreadInfo("App");
                }
                catch
                {
                }

                e.Handled = true;
            }
            catch (Exception handleEx)
            {
                try
                {
                    AppLogger.Critical("处理UI线程异常时发生严重错误", "App", handleEx);
                }
                catch
                {
                }

                // The filter is applied to the exception thrown while handling, not to the
                // original UI exception.
                if (ShouldShowErrorDialog(handleEx))
                {
                    try
                    {
                        MessageBox.Show("A fatal error occurred in the UI thread");
                    }
                    catch
                    {
                    }
                }
            }
        };
            
        // Task线程异常处理
        TaskScheduler.UnobservedTaskException += (sender, e) =>
        {
            // Logs the unobserved task exception, may show its message, then marks it observed.
            // Each step is wrapped so that a failing logger or dialog cannot throw from the
            // finalizer-driven event.
            try
            {
                AppLogger.Error($"Task线程未观察到的异常", "App", e.Exception);
                AppLogger.LogThreadInfo("App");
            }
            catch
            {
            }

            if (ShouldShowErrorDialog(e.Exception))
            {
                try
                {
                    MessageBox.Show("Task thread exception：" + e.Exception.Message);
                }
                catch
                {
                }
            }
            // SetObserved is called after the dialog, so it still runs when logging or MessageBox
            // fails, since both are caught.
            e.SetObserved();
        };
        
        // 非主线程异常
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            // ExceptionObject may be a non-Exception object. In that case exception is null, the
            // log line embeds the object's text, and ShouldShowErrorDialog returns true for null,
            // so a dialog is always attempted.
            Exception? exception = e.ExceptionObject as Exception;
            try
            {
                if (exception is not null)
                {
                    AppLogger.Critical($"非UI线程未处理异常 (IsTerminating={e.IsTerminating})", "App", exception);
                }
                else
                {
                    AppLogger.Critical($"非UI线程未处理异常 (IsTerminating={e.IsTerminating}): {e.ExceptionObject}", "App");
                }
                AppLogger.LogThreadInfo("App");
            }
            catch
            {
            }

            if (ShouldShowErrorDialog(exception))
            {
                try
                {
                    StringBuilder builder = new StringBuilder();
                    // The text starts with the fatal prefix only when the runtime is terminating.
                    // Otherwise it begins with the leading space of the " Non UI thread
                    // exception:" part.
                    if (e.IsTerminating)
                    {
                        builder.Append("A fatal error occurred on a non UI thread");
                    }
                    builder.Append(" Non UI thread exception:");
                    if (exception is null)
                    {
                        builder.Append(e.ExceptionObject);
                    }
                    else
                    {
                        builder.Append(exception.Message);
                    }
                    MessageBox.Show(builder.ToString());
                }
                catch
                {
                }
            }
        };
        
        // App退出
        Current.Exit += (sender, e) =>
        {
            // Shuts down the logger on normal exit so its buffered output can be flushed.
            AppLogger.Shutdown();
        };
    }
        
    /// <summary>
    /// Creates the shared context and loads the record, download and interface sets into its change
    /// tracker. If that fails for any reason other than the listed SQLite codes, the database is
    /// deleted and rebuilt empty, so stored records, downloads and cached responses are lost.
    /// Failures inside the rebuild are not caught and propagate to the caller.
    /// </summary>
    private static void ContextCreate() 
    {
        Context = new MBPContext();

        try
        {
            // EnsureCreated only creates a missing database. It does not migrate an existing one,
            // so a schema mismatch surfaces as an exception in the Load calls that follow.
            Context.Database.EnsureCreated();
            Context.RecordLst.Load();
            Context.DownloadLst.Load();
            Context.InterfaceLst.Load();
        }
        // SQLite's busy (5), locked (6), I/O (10) and can't-open (14) errors leave the file as it
        // is and stop start-up; only other failures, such as an older schema, recreate it.
        catch (Exception ex) when (ex is not Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 5 or 6 or 10 or 14 })
        {
            Context.Database.EnsureDeleted();
            Context.Database.EnsureCreated();
            Context.RecordLst.Load();
            Context.DownloadLst.Load();
            Context.InterfaceLst.Load();
        }

        // Runs after a successful load or a rebuild. Every unfinished download is marked Stopped,
        // so nothing appears to be running after a restart, and each item, including completed
        // ones, is passed to DownloadReplace.
        var lst = Context.DownloadLstGet();
        foreach (var item in lst)
        {
            if (item.Status != DownloadStatus.Completed)
            {
                item.Status = DownloadStatus.Stopped;
            }

            Context.DownloadReplace(item);
        }

    }

    // 清除旧版 CEF 缓存（localStorage / Cache / Cookies 等），
    // 保留 Mode.mbp 标记文件以便下次启动仍能判断模式。
    private static void ClearLegacyCefBrowserData()
    {
        // Runs only on the CEF path, before Cef.Initialize, so CEF starts on a cache folder with
        // its subfolders and files removed. Each delete is tried separately and its failure
        // ignored, so one locked file does not stop the rest.
        string cefPath = Path.Combine(GlobalVariable.RoamingPath, "CEF");
        if (!Directory.Exists(cefPath)) return;
        try
        {
            foreach (var dir in Directory.GetDirectories(cefPath))
            {
                try { Directory.Delete(dir, true); } catch { }
            }
            foreach (var file in Directory.GetFiles(cefPath))
            {
                // The marker is kept so the next start can still read the mode, which OnStartup
                // does.
                if (Path.GetFileName(file).Equals("Mode.mbp", StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(file); } catch { }
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            AppLogger.Warning($"CEF legacy cache cleanup failed: {ex.GetType().Name}", "App");
        }
    }

    // 加载全局参数
    public static void GlobalVariableLoad()
    {
        // The user agent is built from the executing assembly's version and passed through
        // StringOperation.DeleteChineseWord. It must be set before the CEF settings below, which
        // copy it.
        GlobalVariable.UserAgent = StringOperation.DeleteChineseWord($"MBP/Windows/{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}");
        // The context must exist before any of the RecordGet, InterfaceGetValue and background
        // RecordAdd calls below.
        ContextCreate();

        // 恢复上次的 session
        SessionStore.Load();

        // Raises the per-host connection limit used by ServicePoint-based HTTP requests from its
        // small default to 500.
        System.Net.ServicePointManager.DefaultConnectionLimit = 500;
        // The log callback is assigned before Initialize, so anything the helper logs during
        // initialization reaches AppLogger.
        NetworkConnectivityHelper.Log = msg => AppLogger.Warning(msg, "Network");
        NetworkConnectivityHelper.Initialize();

        User32Class.SystemParametersInfoSet(28, 0, 0, 0);

        // 界面语言静态绑定，为了后续判断方便
        _  = Application.Current.Dispatcher.InvokeAsync(() => HandyControl.Tools.ConfigHelper.Instance.SetLang("en"));

        // LibVLC's native core is loaded once here, ahead of any VLC player.
        LibVLCSharp.Shared.Core.Initialize();
        // The CEF setup is queued on the dispatcher and not awaited, so it runs whenever the UI
        // thread processes it. The locale is read from the settings as they are at that moment.
        if (IsOld)
        {
            _ = Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ClearLegacyCefBrowserData();

                var cefSettings = new CefSharp.Wpf.CefSettings();
                cefSettings.IgnoreCertificateErrors = false;
                cefSettings.WindowlessRenderingEnabled = true;
                cefSettings.Locale = GlobalVariable.SettingConstant.Country[GlobalVariable.SettingConstant.CountryIndex].Value;
                cefSettings.UserAgent = GlobalVariable.UserAgent;
                cefSettings.PersistSessionCookies = false;
                cefSettings.SetOffScreenRenderingBestPerformanceArgs();
                cefSettings.CefCommandLineArgs.Add("no-proxy-server", "1");
                CefSharp.Cef.Initialize(cefSettings);
            });
        }

        // Engine initialization
        try
        {
            // Starts the Flyleaf engine on the UI thread with the FFmpeg folder next to the
            // executable, falling back to the base directory. Any exception from the start becomes
            // a false result instead of escaping the dispatcher call.
            var task = Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    string ffmpegPath = Path.Combine(
                        Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) ?? AppDomain.CurrentDomain.BaseDirectory,
                        "FFmpeg");
                    FlyleafLib.Engine.Start(new EngineConfig
                    {
                        FFmpegPath = ffmpegPath,
                        LogLevel = FlyleafLib.LogLevel.Quiet,
                        UIRefresh = false,
                        UIRefreshInterval = 250,
                    });
                    return FlyleafLib.Engine.IsLoaded;
                }
                catch (Exception)
                {
                    return false;
                }
            }, DispatcherPriority.Normal);
            // Waits at most 30 seconds for the engine start. A timeout or exception is ignored and
            // loading continues either way.
            task.Task.Wait(TimeSpan.FromSeconds(30));
        }
        catch (Exception)
        {
        }

        // Uses the stored device JSON when it deserializes. When the record is missing or
        // unparsable, a description is built from the OS description, host name and machine-code
        // helpers.
        string? deviceValue = Context.RecordGet("Device");
        if (deviceValue is not null)
        {
            DeviceInfoModel? deviceModel = JsonOperation.DeserializeObject<DeviceInfoModel>(deviceValue);
            if (deviceModel is not null)
            {
                GlobalVariable.Device = deviceModel;
            }
            else
            {
                GlobalVariable.Device = new DeviceInfoModel
                {
                    platform = "Windows",
                    platform_version = RuntimeInformation.OSDescription ?? "",
                    device_name = Dns.GetHostName(),
                    device_model = MachineCode.GetDeviceModelString(),
                    open_udid = MachineCode.GetMachineCodeString(),
                };
            }
        }
        else
        {
            GlobalVariable.Device = new DeviceInfoModel
            {
                platform = "Windows",
                platform_version = RuntimeInformation.OSDescription ?? "",
                device_name = Dns.GetHostName(),
                device_model = MachineCode.GetDeviceModelString(),
                open_udid = MachineCode.GetMachineCodeString(),
            };
        }

        // In the background, a freshly built device description is written under the "Device"
        // property on every start. The description loaded above is not what gets written.
        Task.Run(() =>
        {
            Context.RecordAdd(new EntityRecordItem
            {
                Property = "Device",
                Value = Newtonsoft.Json.JsonConvert.SerializeObject(new DeviceInfoModel
                {
                    platform = "Windows",
                    platform_version = RuntimeInformation.OSDescription ?? "",
                    device_name = Dns.GetHostName(),
                    device_model = MachineCode.GetDeviceModelString(),
                    open_udid = MachineCode.GetMachineCodeString(),
                }),
            });
        });
            
        // 设置常量
        string? settingValue = Context.RecordGet("SettingConstant");
        // Existing settings are applied first, then patched by the three legacy checks below. Each
        // check is a raw substring test on the stored JSON, not a parse. When nothing is stored,
        // or it fails to parse, the defaults stay and only the subtitle language is taken from the
        // system UI.
        if (settingValue is not null)
        {
            SettingModel? settingModel = JsonOperation.DeserializeObject<SettingModel>(settingValue);
            if (settingModel is not null)
            {
                GlobalVariable.SettingConstant = settingModel;

                // 兼容旧版本的设置文件
                if (settingValue.Contains("AudioDownloadLanguagePriority"))
                {
                    try
                    {
                        var jObject = JObject.Parse(settingValue);
                        var priorityToken = jObject["AudioDownloadLanguagePriority"];
                        if (priorityToken is not null && priorityToken.Type == JTokenType.Array)
                        {
                            // Rebuilds the list from the JSON objects that have both Key and Value
                            // and writes it straight into the private field by reflection. This
                            // happens only when at least one pair was found and the field exists;
                            // otherwise the deserialized value stays.
                            var priorityCollection = new System.Collections.ObjectModel.ObservableCollection<System.Collections.Generic.KeyValuePair<string, string>>();
                            foreach (JToken item in priorityToken)
                            {
                                if (item["Key"] is not null && item["Value"] is not null)
                                {
                                    string? key = item["Key"].ToString();
                                    string? value = item["Value"].ToString();
                                    priorityCollection.Add(new System.Collections.Generic.KeyValuePair<string, string>(key, value));
                                }
                            }
                            if (priorityCollection.Count > 0)
                            {
                                var type = typeof(SettingModel);
                                var field = type.GetField("_audioDownloadLanguagePriority", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                if (field is not null)
                                {
                                    field.SetValue(GlobalVariable.SettingConstant, priorityCollection);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warning($"[App] Failed to extract AudioDownloadLanguagePriority from JSON: {ex.Message}", "App");
                    }
                }

                // Migrate old settings: IsFlyleaf -> Engine enum (only if Engine key not present)
                if (!settingValue.Contains("\"Engine\""))
                {
                    try
                    {
                        // For example, a stored {"IsFlyleaf": true} with no "Engine" key becomes
                        // PlayerEngine.FFmpeg, while false or a missing IsFlyleaf becomes Vlc.
                        var jObj = JObject.Parse(settingValue);
                        bool isFlyleaf = jObj["IsFlyleaf"]?.Value<bool>() ?? false;
                        GlobalVariable.SettingConstant.Engine =
                            isFlyleaf ? PlayerEngine.FFmpeg : PlayerEngine.Vlc;
                        AppLogger.Info($"[App] Migrated legacy player setting: IsFlyleaf={isFlyleaf} -> Engine={GlobalVariable.SettingConstant.Engine}", "App");
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warning($"[App] Failed to migrate legacy player setting: {ex.Message}", "App");
                    }
                }
                // Language settings were stored as indexes (CountryIndex); migrate them once by the legacy position
                if (!settingValue.Contains("\"CountryCode\""))
                {
                    try
                    {
                        var jObj = JObject.Parse(settingValue);
                        // A missing index becomes -1. Whenever LegacyCountryCodeAt returns null,
                        // for that value or an index it does not map, the current code is kept.
                        // Language and subtitle are migrated independently of each other.
                        int countryIndex = jObj["CountryIndex"]?.Value<int>() ?? -1;
                        var countryCode = SettingModel.LegacyCountryCodeAt(countryIndex);
                        if (countryCode is not null) GlobalVariable.SettingConstant.CountryCode = countryCode;
                        int subtitleIndex = jObj["CountryIndexSubtitle"]?.Value<int>() ?? -1;
                        var subtitleCode = SettingModel.LegacyCountryCodeAt(subtitleIndex);
                        if (subtitleCode is not null) GlobalVariable.SettingConstant.SubtitleCountryCode = subtitleCode;
                        AppLogger.Info($"[App] Migrated legacy language index -> code: {GlobalVariable.SettingConstant.CountryCode} / {GlobalVariable.SettingConstant.SubtitleCountryCode}", "App");
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warning($"[App] Failed to migrate legacy language setting: {ex.Message}", "App");
                    }
                }
            }
            else
            {
                string detectedSubtitleCode = GlobalVariable.SettingConstant.DetectSystemSubtitleCountryCode();
                GlobalVariable.SettingConstant.SubtitleCountryCode = detectedSubtitleCode;
                AppLogger.Info($"[App] No SettingConstant in database, subtitle language from system UI: {detectedSubtitleCode}", "App");
            }
        }
        else
        {
            string detectedSubtitleCode = GlobalVariable.SettingConstant.DetectSystemSubtitleCountryCode();
            GlobalVariable.SettingConstant.SubtitleCountryCode = detectedSubtitleCode;
            AppLogger.Info($"[App] No SettingConstant in database, subtitle language from system UI: {detectedSubtitleCode}", "App");
        }

            
        // 快捷键没有的时候就创建
        if (GlobalVariable.SettingConstant.ShortcutKeys is null)
        {
            // Defaults are created only when no list was loaded: seven bindings, one of which
            // needs two keys (LeftAlt plus Enter). An existing list, even an empty one, is left as
            // it is.
            GlobalVariable.SettingConstant.ShortcutKeys = new List<ShortcutKeyModel>
            {
                new ShortcutKeyModel
                {
                    Title = "Play/Pause",
                    Keys = new List<System.Windows.Input.Key> 
                    { 
                        System.Windows.Input.Key.Space
                    }
                },
                new ShortcutKeyModel
                {
                    Title = "Volume Up",
                    Keys = new List<System.Windows.Input.Key> 
                    { 
                        System.Windows.Input.Key.Up
                    }
                },
                new ShortcutKeyModel
                {
                    Title = "Volume Down",
                    Keys = new List<System.Windows.Input.Key> 
                    { 
                        System.Windows.Input.Key.Down
                    }
                },
                new ShortcutKeyModel
                {
                    Title = "Fast Forward",
                    Keys = new List<System.Windows.Input.Key> 
                    { 
                        System.Windows.Input.Key.Right
                    }
                },
                new ShortcutKeyModel
                {
                    Title = "Rewind",
                    Keys = new List<System.Windows.Input.Key> 
                    { 
                        System.Windows.Input.Key.Left
                    }
                },
                new ShortcutKeyModel
                {
                    Title = "Full Screen",
                    Keys = new List<System.Windows.Input.Key> 
                    { 
                        System.Windows.Input.Key.LeftAlt, 
                        System.Windows.Input.Key.Enter 
                    }
                },
                new ShortcutKeyModel
                {
                    Title = "Exit Full Screen",
                    Keys = new List<System.Windows.Input.Key> 
                    { 
                        System.Windows.Input.Key.Escape 
                    }
                }
            };
        }
        
        // 服务器延迟检测
        Task.Run(async () =>
        {
                // Runs in the background after the settings above are final, so the save at the
                // end captures the migrations and the default shortcuts.
                var result = await MbpInterface.Test_network_url_v2Async();
                var model = IFHandle.Analyze<TestNetworkModel>(result, out _);
                if (model is not null)
                {
                    // 是否存在保存的服务器设置，没有设置为Auto
                    if (!model.our.Any(x=>x.id == GlobalVariable.SettingConstant.Server.id))
                    {
                        // If the server list was received and does not contain the saved server
                        // id, the choice falls back to id 1 with country "AUTO". If no model was
                        // parsed, the saved server is kept.
                        GlobalVariable.SettingConstant.Server = new TestNetworkItem
                        {
                            id = 1,
                            country = "AUTO",
                        };
                    }
                }

                // The settings are saved whether or not the network test succeeded, so the
                // migrated values persist even when offline.
                Context.RecordAdd(new EntityRecordItem
                {
                    Property = "SettingConstant",
                    Value = Newtonsoft.Json.JsonConvert.SerializeObject(GlobalVariable.SettingConstant),
                });
        });

        // 先使用数据库中保存的ServerVariable
        string? cachedResult = Context.InterfaceGetValue(new[] { "Mini_install" });
        // Cached path: the stored Mini_install response is unwrapped to its data string, decrypted
        // with JsonEncryption.BoxDecrypt and deserialized. This makes server variables available
        // at once, before the network refresh below finishes.
        if (cachedResult is not null)
        {
            string? cachedModel = JsonOperation.DeserializeObject<CodeMsgModel>(cachedResult)?.data as string;
            if (cachedModel is not null)
            {
                MiniInstallModel? cachedInstall = JsonOperation.DeserializeObject<MiniInstallModel>(JsonEncryption.BoxDecrypt(cachedModel, ""));
                if (cachedInstall?.ServerVariable is not null)
                {
                    GlobalVariable.ServerVariable = cachedInstall.ServerVariable;
                    if (GlobalVariable.ServerVariable is not null) {
                        // The subtitle search address is always forced to this fixed value,
                        // whatever the payload contained.
                        GlobalVariable.ServerVariable.url_subscene_search = "https://subscene.best/search?query=";
                    }
                }
            }
        }

        // ServerVariable初始化
        Task.Run(async () =>
        {
            // Fetches the same kind of encrypted payload from the remote endpoint and decodes it
            // the same way as the cached copy. When it arrives, it replaces the cached
            // ServerVariable while the application is already running.
            string result = await IFHandle.ApiGetRequestAsync("https://www.params-host.example/api/index/get_param_encryption_id.html?id=88");
            var json = JsonOperation.DeserializeObject<CodeMsgModel>(result);
            string? model = (json is not null) ?
                json.data as string : null;
            if (model is not null)
            {
                MiniInstallModel? install = JsonOperation.DeserializeObject<MiniInstallModel>(JsonEncryption.BoxDecrypt(model, ""));
                if (install?.ServerVariable is not null)
                {
                    // Only a payload that decodes to non-null server variables is applied, and its
                    // raw response is then stored as the new "Mini_install" entry for the next
                    // start. Failures leave the cached values and the stored entry unchanged.
                    GlobalVariable.ServerVariable = install.ServerVariable;
                    if (GlobalVariable.ServerVariable is not null) {
                        GlobalVariable.ServerVariable.url_subscene_search = "https://subscene.best/search?query=";
                    }

                    // 更新数据库
                    Context.InterfaceAdd(new EntityInterfaceItem
                    {
                        Module = "Mini_install",
                        Request = result,
                        Created = DateTime.Now,
                    });
                }
            }
        });
    }
    #endregion
        
    // 注册窗口跳转
    protected override Window CreateShell()
    {
        // IsOld is final by now, having been set in OnStartup. The CEF window is chosen only on
        // that path, matching the CEF initialization in GlobalVariableLoad.
        if (IsOld)
        {
            return Container.Resolve<MainCefWindow>();
        }
        else
        {
            return Container.Resolve<MainWindow>();
        }
    }

    // 注册窗口
    protected override void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // 导航
        containerRegistry.RegisterForNavigation<SearchView>();
        containerRegistry.RegisterForNavigation<HistoryView>();
        containerRegistry.RegisterForNavigation<SettingsView>();
        containerRegistry.RegisterForNavigation<CefBrowserView>();
        containerRegistry.RegisterForNavigation<NewsCenterView>();
            
        // Each RegisterForNavigation call registers the view under its type name by default, and
        // region navigation requests use that name.
        containerRegistry.RegisterForNavigation<MoviesView>();
        containerRegistry.RegisterForNavigation<TVShowsView>();
        containerRegistry.RegisterForNavigation<DownloadsView>();
        containerRegistry.RegisterForNavigation<DownloadLstView>();
        containerRegistry.RegisterForNavigation<DownloadLstTaskView>();
        containerRegistry.RegisterForNavigation<DownloadLstSeasonView>();
        containerRegistry.RegisterForNavigation<FeaturedView>();
        containerRegistry.RegisterForNavigation<FeaturedLstView>();
        containerRegistry.RegisterForNavigation<FeaturedCatMoreView>();

        containerRegistry.RegisterForNavigation<MovielistsView>();
        containerRegistry.RegisterForNavigation<MovielistsMoreView>();
        containerRegistry.RegisterForNavigation<MovielistsPopularView>();
        containerRegistry.RegisterForNavigation<MovielistsMineView>();
        containerRegistry.RegisterForNavigation<MovielistsCollectionsView>();
        containerRegistry.RegisterForNavigation<MovielistsEditView>();
        containerRegistry.RegisterForNavigation<MovielistsSortEditView>();
        containerRegistry.RegisterForNavigation<MovielistsOtherView>();

        containerRegistry.RegisterForNavigation<MyLibraryView>();
        containerRegistry.RegisterForNavigation<MyLibraryWatchingView>();
        containerRegistry.RegisterForNavigation<MyLibraryFavoritesView>();
        containerRegistry.RegisterForNavigation<MyLibraryRecommendedView>();
        containerRegistry.RegisterForNavigation<MyLibraryWaitingView>();
        containerRegistry.RegisterForNavigation<MyLibraryWatchedView>();

        containerRegistry.RegisterForNavigation<MovieDetailView>();
        containerRegistry.RegisterForNavigation<TVDetailView>();
        containerRegistry.RegisterForNavigation<PlaylistDetailView>();

        containerRegistry.RegisterForNavigation<ActorDetailView>();
        containerRegistry.RegisterForNavigation<PlaylistRankView>();
        containerRegistry.RegisterForNavigation<PlaylistListView>();
        containerRegistry.RegisterForNavigation<CommentLstView>();

        // Dialog
        containerRegistry.RegisterDialog<DetailDownloadView, DetailDownloadViewModel>();
        // Each dialog view is paired with its view model and registered under the view's type
        // name, which is the name dialog requests use.
        containerRegistry.RegisterDialog<DetailFeedbackView, DetailFeedbackViewModel>();
        containerRegistry.RegisterDialog<DetailNewPlaylistView, DetailNewPlaylistViewModel>();
        containerRegistry.RegisterDialog<DeviceManagementView, DeviceManagementViewModel>();
        containerRegistry.RegisterDialog<LibraryExportView, LibraryExportViewModel>();
        containerRegistry.RegisterDialog<LoginView, LoginViewModel>();
        containerRegistry.RegisterDialog<TooltipView, TooltipViewModel>();
        containerRegistry.RegisterDialog<AboutView, AboutViewModel>();
        containerRegistry.RegisterDialog<AskAboutView, AskAboutViewModel>();
        containerRegistry.RegisterDialog<NotesView, NotesViewModel>();
        containerRegistry.RegisterDialog<UpdateView, UpdateViewModel>();
        containerRegistry.RegisterDialog<LoadingView, LoadingViewModel>();
        containerRegistry.RegisterDialog<DownloadSubtitleView, DownloadSubtitleViewModel>();
        containerRegistry.RegisterDialog<EpisodeSkipView, EpisodeSkipViewModel>();
            
        containerRegistry.RegisterDialog<ColorPickerView, ColorPickerViewModel>();
        containerRegistry.RegisterDialog<PlayerBrightnessView, PlayerBrightnessViewModel>();
        containerRegistry.RegisterDialog<PlayerAudioDelayView, PlayerAudioDelayViewModel>();
        containerRegistry.RegisterDialog<PlayerNetworkCachingView, PlayerNetworkCachingViewModel>();
        containerRegistry.RegisterDialog<SpeedTestView, SpeedTestViewModel>();
        containerRegistry.RegisterDialog<TCView, TCViewModel>();
        containerRegistry.RegisterDialog<ScreenMaximumView, ScreenMaximumViewModel>();
        containerRegistry.RegisterDialog<ScreenFamilyView, ScreenFamilyViewModel>();
        containerRegistry.RegisterDialog<CommentView, CommentViewModel>();
        containerRegistry.RegisterDialog<CommentReportView, CommentReportViewModel>();
        containerRegistry.RegisterDialog<CommentWriteView, CommentWriteViewModel>();
        containerRegistry.RegisterDialog<ActorView, ActorViewModel>();
        containerRegistry.RegisterDialog<ImageBrowserView, ImageBrowserViewModel>();
        containerRegistry.RegisterDialog<MovielistsSearchView, MovielistsSearchViewModel>();
        containerRegistry.RegisterDialog<MovielistsSelectCoverView, MovielistsSelectCoverViewModel>();
        containerRegistry.RegisterDialog<AudioLanguagePriorityView, AudioLanguagePriorityViewModel>();
    }
}
