/*
 * Update dialog that shows the server's release version and notes, and treats the update as
 * mandatory when the running assembly is older than the server's minimum version. The download
 * command resolves the installer address, downloads the MSI into the roaming App folder and
 * reports progress. When the download completes, it starts msiexec on the file and ends the
 * current process. In mandatory mode the dialog cannot be closed, and the close button exits the
 * app.
 */
using Downloader;
using DalroTia.Resources.Helper;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DalroTia.Resources.UserControls.Dialog.ViewModels
{
    internal class UpdateViewModel : BindableBase, IDialogAware
    {

        /// <summary>
        /// True when the running version is below the server minimum; CanCloseDialog then refuses
        /// to close, and CloseCommand kills the process.
        /// </summary>
        private bool _miniVersion;
        private System.Version _version;
        private List<string> _updateMessage;
        private double _progressPercentage = 0;
        private IDownload _downloader;

        private bool _isDownloading;
        private bool _showArmInstallHint;
        private string? _downloadErrorMessage;
        public string Title { get; set; } = string.Empty;
        public UpdateViewModel()
        {
            this.CloseCommand = new DelegateCommand(() =>
            {
                if (MiniVersion)
                {
                    Process.GetCurrentProcess().Kill();
                    Environment.Exit(0);
                }
                else
                {
                    // Stop runs on the thread pool, so the dialog closes without waiting for the
                    // downloader, unlike CancelCommand, which stops on the calling thread.
                    Task.Run(() =>
                    {
                        this.Downloader?.Stop();
                    });
                    this.RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                }
            });

            this.CancelCommand = new DelegateCommand(() =>
            {
                this.Downloader?.Stop();
                this.RequestClose?.Invoke(new DialogResult(ButtonResult.No));
            });

            // The old error is cleared first, so a retry hides the previous message. Failures
            // while resolving or requesting the address are caught and shown instead of escaping
            // the async command.
            this.DownloadCommand = new DelegateCommand(async () =>
            {
                //开始下载
                this.IsDownloading = true;
                DownloadErrorMessage = null;
                try
                {
                    var url = ArchitectureHelper.ResolveUpdateRequestUrl();
                    using var http = new HttpClient();
                    // Returns once headers arrive, so the body is not read here; only the final
                    // address is needed, and the response is disposed at the end of the block.
                    using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    // RequestUri on the response's request gives the address that was last
                    // requested. A Location header is read only on a success response, because
                    // EnsureSuccessStatusCode has already thrown otherwise, and a relative one is
                    // combined with that address.
                    var finalUri = response.RequestMessage?.RequestUri;
                    if (response.Headers.Location is not null)
                        finalUri = response.Headers.Location.IsAbsoluteUri
                            ? response.Headers.Location
                            : new Uri(response.RequestMessage!.RequestUri!, response.Headers.Location);

                    // The file goes to RoamingPath/App/DalroTia.msi, which must match the path
                    // Downloader_DownloadFileCompleted rebuilds to run the installer.
                    this.Downloader = DownloadBuilder.New()
                        .WithUrl(finalUri!)
                        .WithDirectory(Path.Combine(App.GlobalVariable.RoamingPath, "App"))
                        .WithFileName(Path.Combine(App.GlobalVariable.RoamingPath, "App", "DalroTia.msi"))
                        .Build();
                    this.Downloader.DownloadProgressChanged += Downloader_DownloadProgressChanged;
                    this.Downloader.DownloadFileCompleted += Downloader_DownloadFileCompleted;
                    // The download is not awaited, so the catch below covers only setup; download
                    // errors arrive through DownloadFileCompleted as e.Error.
                    this.Downloader?.StartAsync();
                }
                catch (Exception ex)
                {
                    IsDownloading = false;
                    // On Windows ARM64 the error is prefixed with the ARM install hint.
                    DownloadErrorMessage = ArchitectureHelper.IsWindowsArm64()
                        ? ArchitectureHelper.ArmInstallHint + "\n\nDownload failed: " + ex.Message
                        : "Download failed: " + ex.Message;
                }
            });
        }

        public bool MiniVersion
        {
            get => this._miniVersion;
            set => SetProperty(ref _miniVersion, value);
        }
        public System.Version Version
        {
            get => this._version;
            set => SetProperty(ref _version, value);
        }
        public List<string> UpdateMessage
        {
            get => this._updateMessage;
            set => SetProperty(ref _updateMessage, value);
        }
        public double ProgressPercentage
        {
            get => this._progressPercentage;
            set => SetProperty(ref _progressPercentage, value);
        }
        [JsonIgnore]
        public IDownload Downloader
        {
            get => this._downloader;
            set => SetProperty(ref _downloader, value);
        }

        public bool IsDownloading
        {
            get => this._isDownloading;
            set => SetProperty(ref _isDownloading, value);
        }
        /// <summary>Shown on Windows ARM64.</summary>
        public bool ShowArmInstallHint
        {
            get => this._showArmInstallHint;
            set => SetProperty(ref _showArmInstallHint, value);
        }

        public string? ArmInstallHint => ArchitectureHelper.ArmInstallHint;

        public string? DownloadErrorMessage
        {
            get => this._downloadErrorMessage;
            set => SetProperty(ref _downloadErrorMessage, value);
        }
        public event Action<IDialogResult> RequestClose;
        public DelegateCommand CloseCommand { get; set; }
        public DelegateCommand CancelCommand { get; set; }
        public DelegateCommand DownloadCommand { get; set; }
        /// <summary>
        /// A mandatory update blocks every close request that goes through Prism.
        /// </summary>
        public bool CanCloseDialog() => !this.MiniVersion;
        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (new Version(App.GlobalVariable.ServerVariable.update_min_version) > System.Reflection.Assembly.GetExecutingAssembly().GetName().Version)
            {
                MiniVersion = true;
            }

            this.Version = new Version(App.GlobalVariable.ServerVariable.update_release_version);
            // update_message is parsed as a JSON array of strings, one entry per line of release
            // notes.
            this.UpdateMessage = JsonOperation.DeserializeObject<List<string>>(App.GlobalVariable.ServerVariable.update_message);
            ShowArmInstallHint = ArchitectureHelper.IsWindowsArm64();
        }

        private void Downloader_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            this.ProgressPercentage = e.ProgressPercentage;
        }
        /// <summary>
        /// Cancelled and failed downloads only reset the state, and a failure also sets the error
        /// message. The installer starts only when the sender is a DownloadService reporting
        /// Completed. msiexec gets /i with the quoted file path, and the app ends right after
        /// launching it.
        /// </summary>
        private void Downloader_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                IsDownloading = false;
                return;
            }

            if (e.Error is not null)
            {
                IsDownloading = false;
                DownloadErrorMessage = ArchitectureHelper.IsWindowsArm64()
                    ? ArchitectureHelper.ArmInstallHint + "\n\nDownload failed: " + e.Error.Message
                    : "Download failed: " + e.Error.Message;
                return;
            }

            if (sender is DownloadService d && d.Status == DownloadStatus.Completed)
            {
                string filepath = Path.Combine(App.GlobalVariable.RoamingPath, "App", $"DalroTia.msi");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = $"/i \"{filepath}\" /f",
                    UseShellExecute = true
                });
                System.Diagnostics.Process.GetCurrentProcess().Kill();
                Environment.Exit(0);
            }
        }
    }
}
