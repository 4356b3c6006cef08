/*
 * Checks whether the RacingAnalyzer.exe beside the running entry assembly is older than the
 * version published at a configured URL, and on request replaces the software in that folder's
 * parent directory. The constructor takes a named mutex, picks silent or visible mode and starts a
 * one-shot timer. That timer runs InitializeProgressProcess, which compares the local and server
 * versions through HasNewestVersion. The update button then runs BackupProcess, DownloadProcess,
 * CreateUpdateBatch and KillPackageProcess in that order, stopping at the first failure, and
 * finally launches the generated batch and closes. Every step reports through the two Trace
 * overloads, which append time-stamped lines to LogTextBlock.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Fenvolio.RacingAnalyzer.Base.Component.HttpRequest;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace UpdateNotification
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Constant
        /// <summary>
        /// Used twice: as the file whose ProductVersion is the current version, and, cut at its
        /// first dot ("RacingAnalyzer"), as the process name the silent-mode timer watches for.
        /// </summary>
        private const string VersionImageFileName = "RacingAnalyzer.exe";
        /// <summary>
        /// Machine-wide mutex name; a second instance finding it already created exits at once in
        /// the constructor.
        /// </summary>
        private const string OwnMutexName = "UpdateNotification";
        #endregion

        #region fields
        /// <summary>
        /// Kept in a field for the window's lifetime, so the named mutex stays owned while this
        /// instance runs.
        /// </summary>
        private readonly Mutex CurrentMutex;
        /// <summary>
        /// Assigned in the constructor from appSettings "PackageInfoUrl", which is expected to
        /// return JSON with "version" and "path" members.
        /// </summary>
        private readonly string PackageInfoUrl = string.Empty;
        /// <summary>
        /// Polls for the watched process every 100 ms, but is started only in silent mode after the
        /// first check. Window_Closing reads IsEnabled on it to decide whether to exit.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer MainProcessCheckTimer;
        /// <summary>
        /// Set only by the "/silent" command-line argument, and never reset afterwards.
        /// </summary>
        private bool IsSilentMode;
        /// <summary>
        /// Format templates for Trace(Messages, ...). A "{0}" here is filled by string.Format from
        /// Trace's args. Every Messages value has an entry; a missing one would make Trace log
        /// NotDefinedMessage instead.
        /// </summary>
        private Dictionary<Messages, string> TraceMessages = new Dictionary<Messages, string>()
        {
            { Messages.NotDefinedMessage, "未定義メッセージが指定されました" },
            { Messages.ClipboardCopied, "詳細情報をクリップボードにコピーしました."},
            { Messages.CheckingUpdate, "新しいバージョンが存在するか確認しています..."},
            { Messages.CurrentVersion, "現在のバージョン: {0}"},
            { Messages.NewestVersion,  "最新のバージョン: {0}"},
            { Messages.NotFoundVersionAssembly, "バージョンチェック対象ファイルが見つかりませんでした."},
            { Messages.CannotCheckNewVersion, "サーバから更新情報を取得できませんでした."},
            { Messages.InvalidServerResponse, "サーバから解析できない情報を受信しました."},
            { Messages.CurrentVersionIsNewest, "現在のバージョンは最新です."},
            { Messages.CurrentVersionIsOldest, "最新バージョンが公開されています. アップデートを検討してください."},
            { Messages.ReallyUpdateProcessQueryMessageBox, "アップデートを開始してもよろしいですか？\n\n※ ファイルをダウンロードが発生します.\n※ 従量制接続の場合は、ご注意ください.."},
            { Messages.StartedUpdate, "アップデートを開始しました. しばらくお待ちください..."},
            { Messages.FailedToUpdateProcess, "アップデートに失敗しました"},
            { Messages.SavingCurrentSoftwarePackageStarted, "現在のソフトウェア構成を保存しています..."},
            { Messages.SavingCurrentSoftwarePackageCompleted, "現在のソフトウェア構成を保存が完了しました!"},
            { Messages.SavingCurrentSoftwarePackageImcompleted, "現在のソフトウェア構成を保存に失敗しました!"},
            { Messages.DownloadSoftwarePackageStarted, "新しいソフトウェアをダウンロードしています..."},
            { Messages.DownloadSoftwarePackageCompleted, "新しいソフトウェアのダウンロードが完了しました!"},
            { Messages.DownloadSoftwarePackageImcompleted, "新しいソフトウェアのダウンロードに失敗しました!"},
            { Messages.CreatingUpdateBatchFileStarted, "アップデート用ファイルを生成しています..."},
            { Messages.CreatingUpdateBatchFileCompleted, "アップデート用ファイル生成が完了しました!"},
            { Messages.CreatingUpdateBatchFileImcompleted, "アップデート用ファイル生成に失敗しました!"},
            { Messages.KillingPackageProcessStarted, "アップデート対象のソフトウェアを終了しています..."},
            { Messages.KillingPackageProcessCompleted, "アップデート対象のソフトウェアを終了が完了しました!"},
            { Messages.KillingPackageProcessImcompleted, "アップデート対象のソフトウェアを終了に失敗しました!"},
        };
        #endregion

        #region constructor
        public MainWindow()
        {
            this.InitializeComponent();

            bool createdNew;
            // initiallyOwned is true, so createdNew tells whether this process made the mutex. If
            // another instance already holds it, this one exits before any timer or UI work.
            this.CurrentMutex = new Mutex(true, OwnMutexName, out createdNew);
            if (!createdNew)
            {
                Environment.Exit(0);
                return;
            }

            // Arguments are compared after trimming and with case, so "/silent" matches but
            // "/Silent" does not.
            if (Environment.GetCommandLineArgs().Any(_ => _.Trim() == "/silent"))
            {
                this.IsSilentMode = true;
                this.Visibility = Visibility.Hidden;
            }
            else
            {
                this.Visibility = Visibility.Visible;
            }

            this.MainProcessCheckTimer = new System.Windows.Threading.DispatcherTimer();
            this.MainProcessCheckTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            // Exits the whole process as soon as no process named "RacingAnalyzer" is listed. In
            // silent mode, this ties the hidden updater's lifetime to the main program's.
            this.MainProcessCheckTimer.Tick += (_, __) =>
            {
                try
                {
                    if (!Process.GetProcesses().Any(element => element.ProcessName == VersionImageFileName.Split('.')[0]))
                    {
                        Environment.Exit(0);
                        return;
                    }
                }
                catch
                {
                    // note: 管理者権限で実行されているばあい
                    ;
                }
            };

            // A missing key yields null here.
            this.PackageInfoUrl = ConfigurationManager.AppSettings["PackageInfoUrl"];

            this.LogTextBlock.Content = string.Empty;

            // Delays the version check by 3 seconds after the window is built.
            System.Windows.Threading.DispatcherTimer firstProcTimer = new System.Windows.Threading.DispatcherTimer();
            firstProcTimer.Interval = new TimeSpan(0, 0, 0, 3);
            firstProcTimer.Tick += async (_, __) =>
            {
                // Stopped before the first await so the async handler runs once and cannot
                // re-enter on a later tick.
                firstProcTimer.Stop();

                try
                {
                    // The window is disabled and the progress bar spins during the check; finally
                    // restores both even when InitializeProgressProcess throws.
                    this.IsEnabled = false;
                    this.ProgressBar.IsIndeterminate = true;
                    await this.InitializeProgressProcess();

                    // The watcher starts only after the check finishes. Until then, Window_Closing
                    // in silent mode sees the timer disabled and exits the process.
                    if (this.IsSilentMode)
                    {
                        this.MainProcessCheckTimer.Start();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                finally
                {
                    this.IsEnabled = true;
                    this.ProgressBar.IsIndeterminate = false;
                }
            };
            firstProcTimer.Start();
        }

        #endregion

        #region validations
        /// <summary>
        /// In silent mode, closing only hides the window so the watcher timer keeps the process
        /// alive. If the timer is not running (before the first check ends, or after Button_Click
        /// stopped it for an update), closing ends the process with Environment.Exit instead.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this.IsSilentMode)
            {
                e.Cancel = true;
                this.Visibility = Visibility.Hidden;
                if (!this.MainProcessCheckTimer.IsEnabled)
                {
                    Environment.Exit(0);
                }
            }
        }
        #endregion

        #region event controller
        /// <summary>
        /// A single handler for all three buttons, dispatched by comparing sender with each button
        /// field.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender == this.CloseButton)
            {
                this.Close();
                return;
            }
            else if (sender == this.CopyClipboardButton)
            {
                try
                {
                    // The clipboard can be briefly held by another process, making SetText throw.
                    // This retries up to 100 times with 10 ms sleeps, about one second on the UI
                    // thread, returning at the first success.
                    for (int i = 0; i < 100; i++)
                    {
                        try
                        {
                            Clipboard.SetText(this.LogTextBlock.Content.ToString());
                            this.Trace(Messages.ClipboardCopied);
                            return;
                        }
                        catch
                        {
                            // note: 何もしない
                            ;
                        }
                        Thread.Sleep(10);
                    }
                    // The last attempt sits outside the swallowing try, so a persistent failure
                    // reaches the outer catch and is logged instead of being silently ignored.
                    Clipboard.SetText(this.LogTextBlock.Content.ToString());
                    this.Trace(Messages.ClipboardCopied);
                }
                catch (Exception ex)
                {
                    this.Trace("Failed to control clipboard!");
                    this.Trace(ex.ToString() ?? "");
                    return;
                }
            }
            else if (sender == this.UpdateButton)
            {
                string message = string.Empty;
                // The question text comes from the same table as log messages. Any answer other
                // than No continues with the update.
                this.TraceMessages.TryGetValue(Messages.ReallyUpdateProcessQueryMessageBox, out message);

                if (MessageBox.Show(message, this.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return;
                }

                try
                {
                    this.IsEnabled = false;
                    this.ProgressBar.IsIndeterminate = true;
                    // Stopping the watcher first means killing RacingAnalyzer in
                    // KillPackageProcess will not trigger the tick's Environment.Exit mid-update.
                    // It also makes Window_Closing exit in silent mode when Close is called below.
                    this.MainProcessCheckTimer.Stop();

                    this.Trace(Messages.StartedUpdate);
                    this.Trace(Messages.SavingCurrentSoftwarePackageStarted);
                    // Each stage must succeed before the next begins: backup, then download, then
                    // batch creation, then killing processes. A failure logs the matching
                    // "Imcompleted" message, shows it in a box and returns, and finally re-enables
                    // the window.
                    if (!await this.BackupProcess())
                    {
                        this.Trace(Messages.SavingCurrentSoftwarePackageImcompleted);
                        this.TraceMessages.TryGetValue(Messages.SavingCurrentSoftwarePackageImcompleted, out message);
                        MessageBox.Show(message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    this.Trace(Messages.SavingCurrentSoftwarePackageCompleted);
                    this.Trace(Messages.DownloadSoftwarePackageStarted);
                    string downloadFilePath = await this.DownloadProcess();
                    if (downloadFilePath == null)
                    {
                        this.Trace(Messages.DownloadSoftwarePackageImcompleted);
                        this.TraceMessages.TryGetValue(Messages.DownloadSoftwarePackageImcompleted, out message);
                        MessageBox.Show(message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    this.Trace(Messages.DownloadSoftwarePackageCompleted);
                    this.Trace(Messages.CreatingUpdateBatchFileStarted);
                    string batFilePath = string.Empty;
                    try
                    {
                        // Only the file name is passed, because the batch is written to the same
                        // parent directory as the download and changes to its own folder before
                        // expanding.
                        batFilePath = this.CreateUpdateBatch(Path.GetFileName(downloadFilePath));
                    }
                    catch (Exception ex)
                    {
                        this.Trace(ex.ToString());
                        this.Trace(Messages.CreatingUpdateBatchFileImcompleted);
                        this.TraceMessages.TryGetValue(Messages.CreatingUpdateBatchFileImcompleted, out message);
                        MessageBox.Show(message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    this.Trace(Messages.CreatingUpdateBatchFileCompleted);
                    this.Trace(Messages.KillingPackageProcessStarted);
                    try
                    {
                        this.KillPackageProcess();
                    }
                    catch (Exception ex)
                    {
                        this.Trace(ex.ToString());
                        this.Trace(Messages.KillingPackageProcessImcompleted);
                        this.TraceMessages.TryGetValue(Messages.KillingPackageProcessImcompleted, out message);
                        MessageBox.Show(message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    this.Trace(Messages.KillingPackageProcessCompleted);
                    // The batch waits until no UpdateNotification.exe is in the task list before
                    // extracting. Closing right after starting it lets the batch proceed.
                    Process.Start(batFilePath);
                    this.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                finally
                {
                    this.IsEnabled = true;
                    this.ProgressBar.IsIndeterminate = false;
                }
            }
        }
        #endregion

        #region flow control
        /// <summary>
        /// Returns quietly when the local version cannot be read; GetCurrentVersionInfo has already
        /// logged why.
        /// </summary>
        private async Task InitializeProgressProcess()
        {
            var currentVersionInfo = this.GetCurrentVersionInfo();
            if (currentVersionInfo == null)
            {
                return;
            }
            Trace(Messages.CheckingUpdate);
            await Task.Delay(1000); // note: とりあえずの処理時間確保
            // HasNewestVersion and the branch below each fetch the server JSON, so the server is
            // queried twice when an update is found.
            CheckVersionResult result = await this.HasNewestVersion();
            // "/force-update" takes this branch even when versions are equal or the server is
            // older. The window is made visible so that a silent run still shows the available
            // update.
            if (result == CheckVersionResult.NewestArriving || Environment.GetCommandLineArgs().Any(_ => _.Trim() == "/force-update"))
            {
                var serverInfo = await this.GetNewestVersionFromWeb();
                this.Trace(Messages.CurrentVersionIsOldest);
                this.Trace(Messages.CurrentVersion, currentVersionInfo.ToString());
                this.Trace(Messages.NewestVersion, serverInfo.ToString());
                this.Visibility = Visibility.Visible;
            }
            else if (result == CheckVersionResult.Same)
            {
                Trace(Messages.CurrentVersionIsNewest);
                Trace(Messages.CurrentVersion, currentVersionInfo.ToString());
                this.UpdateButton.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Unknown when either version cannot be obtained. Otherwise NewestArriving only when the
        /// server version is strictly higher; Same also covers a server version lower than the
        /// local one.
        /// </summary>
        private async Task<CheckVersionResult> HasNewestVersion()
        {
            var currentVersionInfo = this.GetCurrentVersionInfo();
            if (currentVersionInfo == null)
            {
                return CheckVersionResult.Unknown;
            }

            var serverInfo = await this.GetNewestVersionFromWeb();
            if (serverInfo == null)
            {
                return CheckVersionResult.Unknown;
            }

            if (this.IsNewest(currentVersionInfo, serverInfo))
            {
                return CheckVersionResult.NewestArriving;
            }
            else
            {
                return CheckVersionResult.Same;
            }
        }
        /// <summary>
        /// Reads the four-part ProductVersion of RacingAnalyzer.exe in the entry assembly's own
        /// directory, not its parent. Any failure becomes null with a logged message: a missing
        /// file, a null version, a part count other than four, or a non-numeric part.
        /// </summary>
        private VersionInfo GetCurrentVersionInfo()
        {
            try
            {
                return new VersionInfo(FileVersionInfo.GetVersionInfo(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\" + VersionImageFileName).ProductVersion);
            }
            catch (Exception)
            {
                Trace(Messages.NotFoundVersionAssembly);
                return null;
            }
        }
        private async Task<VersionInfo> GetNewestVersionFromWeb()
        {
            string response = string.Empty;
            try
            {
                response = await HttpRequest.HttpGetRequest(this.PackageInfoUrl);
                if (response == null)
                {
                    Trace(Messages.CannotCheckNewVersion);
                    return null;
                }
            }
            catch
            {
                Trace(Messages.CannotCheckNewVersion);
                return null;
            }

            try
            {
                dynamic obj = JsonConvert.DeserializeObject(response);
                return new VersionInfo(obj.version.ToString());
            }
            catch
            {
                Trace(Messages.InvalidServerResponse);
                return null;
            }
        }
        /// <summary>
        /// Same request and error handling as GetNewestVersionFromWeb, but returns the JSON "path"
        /// member, which DownloadProcess uses as the download URL. Every failure path here returns
        /// null, which DownloadProcess treats as "not found".
        /// </summary>
        private async Task<string> GetNewestPackageUrl()
        {
            string response = string.Empty;
            try
            {
                response = await HttpRequest.HttpGetRequest(this.PackageInfoUrl);
                if (response == null)
                {
                    Trace(Messages.CannotCheckNewVersion);
                    return null;
                }
            }
            catch
            {
                Trace(Messages.CannotCheckNewVersion);
                return null;
            }

            try
            {
                dynamic obj = JsonConvert.DeserializeObject(response);
                return obj.path;
            }
            catch
            {
                Trace(Messages.InvalidServerResponse);
                return null;
            }
        }
        private bool IsNewest(VersionInfo currentInfo, VersionInfo serverInfo)
        {
            if (currentInfo.IsSameVersion(serverInfo))
            {
                return false;
            }
            else if (currentInfo.IsNewestThanMine(serverInfo))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Zips every file under the entry assembly's parent directory into
        /// Backups\&lt;timestamp&gt;.zip there. For an entry in root\tool, files are read from root
        /// and written to root\Backups. Returns false on a zip error, while an error creating the
        /// Backups folder propagates to the caller.
        /// </summary>
        private async Task<bool> BackupProcess()
        {
            string assemblyDirectoryPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) ?? "", ".."));
            string backupDirectoryRootPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) ?? "", @"..\Backups"));
            // The "hh" pattern is the 12-hour clock, so the name carries no AM/PM marker.
            string backupZipFilePath = Path.GetFullPath(Path.Combine(backupDirectoryRootPath ?? "", DateTime.Now.ToString("yyyyMMdd_hhmmssfff") + ".zip"));
            if (!Directory.Exists(backupDirectoryRootPath))
            {
                Directory.CreateDirectory(backupDirectoryRootPath);
            }
            try
            {
                this.Trace("- [ Path Info ] --------------------------");
                this.Trace("Current Dir: " + assemblyDirectoryPath + ")");
                this.Trace("Backup Dir: " + backupDirectoryRootPath + ")");
                this.Trace("Backup File: " + backupZipFilePath + ")");
                this.Trace("------------------------------------------");
                await Task.Run(() =>
                {
                    using (ZipArchive zip = System.IO.Compression.ZipFile.Open(backupZipFilePath, ZipArchiveMode.Update))
                    {
                        foreach (string directory in Directory.GetFiles(assemblyDirectoryPath, "*.*", SearchOption.AllDirectories))
                        {
                            // Skips everything already under Backups so the archive being written,
                            // and earlier backups, are not packed into it. The trailing backslash
                            // keeps a sibling such as "BackupsOld" from matching.
                            if (directory.StartsWith(backupDirectoryRootPath + @"\", StringComparison.Ordinal))
                            {
                                continue;
                            }
                            // Entry names are made relative by stripping the root prefix:
                            // root\tool\a.dll is stored as tool\a.dll. ZipArchiveMode.Update
                            // creates the zip when it does not exist.
                            zip.CreateEntryFromFile(directory, directory.Replace(assemblyDirectoryPath + @"\", ""), CompressionLevel.Optimal);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                this.Trace(e.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Downloads the package named by the server's "path" into the parent directory under the
        /// URL's last segment, and returns that full path. It returns null on any failure, which
        /// Button_Click treats as a failed download.
        /// </summary>
        private async Task<string> DownloadProcess()
        {
            // note: 前提ルール ----------------------------------------------------------
            //  * config.jsonの対象URL配下にある解凍対象zipファイルは、
            //    起動exe + 設定が必要なフォルダ群 の想定
            // --------------------------------------------------------------------------
            string assemblyDirectoryPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) ?? "", ".."));
            var packageUrl = await this.GetNewestPackageUrl();
            if (packageUrl == null)
            {
                this.Trace("Update url is not found.");
                return null;
            }
            string downloadFileName = Path.GetFileName(packageUrl);
            string downloadPath = assemblyDirectoryPath + @"\" + downloadFileName;
            // DownloadFile would overwrite anyway, but a leftover file that cannot be deleted is
            // reported here as a clear failure before any network work starts.
            if (System.IO.File.Exists(downloadPath))
            {
                // note: 残っていたら消しておく
                try
                {
                    System.IO.File.Delete(downloadPath);
                }
                catch (Exception e)
                {
                    this.Trace("Failed to delete exists update file.");
                    this.Trace("Path: " + downloadPath);
                    this.Trace("Exception: " + e.ToString());
                    return null;
                }
            }

            using (WebClient wc = new WebClient())
            {
                try
                {
                    // Runs the blocking WebClient download on a worker thread so the UI thread
                    // stays responsive and the spinning progress bar keeps animating.
                    await Task.Run(() =>
                    {
                        wc.DownloadFile(packageUrl, downloadPath);
                    });
                }
                catch (Exception ex)
                {
                    this.Trace("Failed to download!");
                    this.Trace(ex.ToString() ?? "");
                    return null;
                }
            }

            // note: とりあえず以下の２つのzone.identifierが存在すると
            //       コンソール実行時にエラーが出る(解除ができないどころか, zone.identifier自体が削除する措置が取られる)ので,
            //       zone.identifierを確認 -> 空のzone.identifierで上書き -> 上書き後のzone.identifierを確認
            //       上記を実施して動作しているように見えることが評価した.
            //       隔離対象が消されるなどの不都合があれば、再検討すること..
            try
            {
                // Prints the file's Zone.Identifier alternate data stream through cmd so its
                // content before the change is logged. Only a failure to start the process throws;
                // cmd's own errors just appear as output.
                Process zoneIdentifierInfo_1 = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = Environment.GetEnvironmentVariable("ComSpec"),
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardInput = false,
                        CreateNoWindow = true,
                        Arguments = $"/c more < \"{downloadPath}:Zone.Identifier\"",
                    }
                };
                zoneIdentifierInfo_1.Start();
                string result = zoneIdentifierInfo_1.StandardOutput.ReadToEnd();
                zoneIdentifierInfo_1.WaitForExit();
                zoneIdentifierInfo_1.Close();
                this.Trace("Zone identified: " + result);
            }
            catch (Exception ex)
            {
                this.Trace("Failed to check zone identified!");
                this.Trace(ex.ToString() ?? "");
                return null;
            }
            try
            {
                // "echo.>" replaces the Zone.Identifier stream with a single empty line, as the
                // preceding note describes.
                Process zoneIdentifierInfo_2 = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = Environment.GetEnvironmentVariable("ComSpec"),
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardInput = false,
                        CreateNoWindow = true,
                        Arguments = $"/c echo.>\"{downloadPath}:Zone.Identifier\"",
                    }
                };
                zoneIdentifierInfo_2.Start();
                string result = zoneIdentifierInfo_2.StandardOutput.ReadToEnd();
                zoneIdentifierInfo_2.WaitForExit();
                zoneIdentifierInfo_2.Close();
                this.Trace("Controlled zone identified: " + result);
            }
            catch (Exception ex)
            {
                this.Trace("Failed to check zone identified!");
                this.Trace(ex.ToString() ?? "");
                return null;
            }
            try
            {
                // Reads the stream again so the log shows its content after the overwrite.
                Process zoneIdentifierInfo_3 = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = Environment.GetEnvironmentVariable("ComSpec"),
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardInput = false,
                        CreateNoWindow = true,
                        Arguments = $"/c more < \"{downloadPath}:Zone.Identifier\"",
                    }
                };
                zoneIdentifierInfo_3.Start();
                string result = zoneIdentifierInfo_3.StandardOutput.ReadToEnd();
                zoneIdentifierInfo_3.WaitForExit();
                zoneIdentifierInfo_3.Close();
                this.Trace("Zone identified (2): " + result);
            }
            catch (Exception ex)
            {
                this.Trace("Failed to check zone identified!");
                this.Trace(ex.ToString() ?? "");
                return null;
            }
            return downloadPath;
        }
        /// <summary>
        /// Writes update.bat to the parent directory and returns its path. The script waits for the
        /// updater to exit, expands the zip into .\extract, enters a folder inside it and copies
        /// that folder's contents two levels up, back over the parent directory.
        /// </summary>
        private string CreateUpdateBatch(string zipFileName)
        {
            string assemblyDirectoryPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) ?? "", ".."));
            string batFilePath = assemblyDirectoryPath + @"\update.bat";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(@"@echo off");
            sb.AppendLine(@"setlocal enabledelayedexpansion");
            sb.AppendLine(@"cd %~dp0");
            sb.AppendLine(@"");
            sb.AppendLine(@"echo -----------------------------------------");
            sb.AppendLine(@"echo アップデートを開始します.");
            sb.AppendLine(@"echo -----------------------------------------");
            sb.AppendLine(@"echo 準備中です... しばらくおまちください...");
            sb.AppendLine(@":CHECK_LOOP");
            // Loops while tasklist still shows UpdateNotification.exe; find sets errorlevel 0 on a
            // match, so the script continues only once this updater has exited.
            sb.AppendLine(@"tasklist | find ""UpdateNotification.exe"" > NUL");
            sb.AppendLine(@"if not errorlevel 1  (");
            sb.AppendLine(@"	goto CHECK_LOOP");
            sb.AppendLine(@")");
            sb.AppendLine(@"");
            sb.AppendLine(@"REM ------------------------------------");
            sb.AppendLine(@"REM ダウンロードしたモジュールを解凍");
            sb.AppendLine(@"REM ------------------------------------");
            // The name sits inside a PowerShell single-quoted string, where a quote is escaped by
            // doubling it: pkg'1.zip becomes pkg''1.zip. Double quotes are dropped because they
            // would end the cmd -command argument.
            sb.AppendLine(@"powershell -command ""Expand-Archive -Path '.\" + zipFileName.Replace("'", "''").Replace("\"", "") + @"' -DestinationPath.\extract -force""");
            sb.AppendLine(@"");
            sb.AppendLine(@"REM ------------------------------------");
            sb.AppendLine(@"REM モジュールフォルダに潜る");
            sb.AppendLine(@"REM ------------------------------------");
            sb.AppendLine(@"cd .\extract");
            // Changes into each subdirectory of extract in turn. With the zip's usual single
            // top-level folder, this enters extract\<folder>, so ..\..\ below is the directory
            // holding the batch.
            sb.AppendLine(@"for /d %%i in (*) do cd %%i  ");
            sb.AppendLine(@"");
            sb.AppendLine(@"REM ------------------------------------");
            sb.AppendLine(@"REM 配下のファイル群を2階層上に上書きコピー");
            sb.AppendLine(@"REM ------------------------------------");
            sb.AppendLine(@"cd");
            // /S /E copy subdirectories including empty ones, /R and /Y overwrite read-only files
            // without prompting, /I treats the target as a directory, and /K keeps attributes.
            sb.AppendLine(@"xcopy .\ .\..\..\ /S /R /Y /I /K /E");
            sb.AppendLine(@"");
            sb.AppendLine(@"echo -----------------------------------------");
            sb.AppendLine(@"echo アップデートが完了しました!");
            sb.AppendLine(@"echo -----------------------------------------");
            sb.AppendLine(@"echo.");
            sb.AppendLine(@"");
            sb.AppendLine(@"pause");

            // Written in Shift-JIS rather than File.WriteAllText's UTF-8 default, matching the
            // encoding cmd reads the Japanese echo lines in.
            File.WriteAllText(batFilePath, sb.ToString(), Encoding.GetEncoding("shift-jis"));
            return batFilePath;
        }
        /// <summary>
        /// Uses WMI because Win32_Process exposes each process's full ExecutablePath, which is
        /// needed to select processes by folder. Every process running from anywhere under the
        /// parent directory is collected, logged and killed, except this one.
        /// </summary>
        private void KillPackageProcess()
        {
            List<ProcessInfo> procsInfo = new List<ProcessInfo>();

            // note: 同一フォルダで実行されているプロセスを対象にする
            string assemblyDirectoryPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) ?? "", ".."));
            using (ManagementClass mc = new ManagementClass("Win32_Process"))
            using (ManagementObjectCollection moc = mc.GetInstances())
            {
                // https://stackoverflow.com/questions/19586142/getting-exe-file-path-using-process-in-c-sharp
                foreach (ManagementObject mo in moc)
                {
                    // ExecutablePath is null for processes whose image path WMI does not report;
                    // those are skipped.
                    if (mo["ExecutablePath"] == null)
                    {
                        mo.Dispose();
                        continue;
                    }

                    // Both sides end with a backslash, so root\x.exe and root\bin\x.exe match
                    // while a sibling root2\x.exe does not. The comparison is ordinal and
                    // therefore case-sensitive.
                    if (!(Path.GetDirectoryName(mo["ExecutablePath"].ToString()) + @"\").StartsWith(assemblyDirectoryPath.TrimEnd('\\') + @"\", StringComparison.Ordinal))
                    {
                        mo.Dispose();
                        continue;
                    }
                    procsInfo.Add(new ProcessInfo(int.Parse(mo["ProcessId"].ToString()), mo["ExecutablePath"].ToString()));
                    mo.Dispose();
                }
            }

            this.Trace("- [ Executing Process Info ] --------------------------");
            foreach (var procInfo in procsInfo)
            {
                this.Trace($"  PID: {procInfo.PID}, Name: {procInfo.FileName}");
            }
            this.Trace("-------------------------------------------------------");
            // note: 自身プロセスはkillの対象に含めない
            foreach (var procInfo in procsInfo)
            {
                // This updater lives in a subfolder of the same root, so it is always in the list
                // and must be skipped here.
                if (procInfo.FilePath == System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName)
                {
                    continue;
                }

                // GetProcessById or Kill throws if a process has already exited or cannot be
                // killed. The exception reaches Button_Click, which aborts the update before the
                // batch is started.
                var target = System.Diagnostics.Process.GetProcessById(procInfo.PID);
                target.Kill();
                this.Trace($"Killed! PID: {procInfo.PID}, Name: {Path.GetFileName(procInfo.FileName)}");
            }
        }
        #endregion

        #region inner class
        private class VersionInfo
        {
            #region constructor
            public VersionInfo(string versionInfo)
            {
                // Exactly four dot-separated parts are required: "1.0.0" or "1.0.0.0.1" throw
                // InvalidOperationException, and a non-numeric part makes int.Parse throw
                // FormatException.
                if (versionInfo.Split('.').Length != 4)
                {
                    throw new InvalidOperationException();
                }

                this.Major = int.Parse(versionInfo.Split('.')[0]);
                this.Minor = int.Parse(versionInfo.Split('.')[1]);
                this.Build = int.Parse(versionInfo.Split('.')[2]);
                this.Revision = int.Parse(versionInfo.Split('.')[3]);
            }
            #endregion

            #region public method
            public int Major { get; private set; }
            public int Minor { get; private set; }
            public int Build { get; private set; }
            public int Revision { get; private set; }

            public override string ToString()
            {
                return $"{this.Major}.{this.Minor}.{this.Build}.{this.Revision}";
            }
            public bool IsNewestThanMine(VersionInfo compareInfo)
            {
                if (this.Major != compareInfo.Major)
                {
                    return this.Major < compareInfo.Major;
                }

                if (this.Minor != compareInfo.Minor)
                {
                    return this.Minor < compareInfo.Minor;
                }

                if (this.Build != compareInfo.Build)
                {
                    return this.Build < compareInfo.Build;
                }

                if (this.Revision < compareInfo.Revision)
                {
                    return true;
                }

                return false;
            }

            public bool IsSameVersion(VersionInfo compareInfo)
            {
                if (this.Major != compareInfo.Major)
                {
                    return false;
                }

                if (this.Minor != compareInfo.Minor)
                {
                    return false;
                }

                if (this.Build != compareInfo.Build)
                {
                    return false;
                }

                if (this.Revision != compareInfo.Revision)
                {
                    return false;
                }

                return true;
            }
            #endregion
        }
        /// <summary>
        /// A PID and executable path captured from WMI, so processes can be logged and later found
        /// again by PID.
        /// </summary>
        private class ProcessInfo
        {
            #region constructor
            public ProcessInfo(int pid, string filePath)
            {
                this.PID = pid;
                this.FilePath = filePath;
            }
            #endregion

            #region public method
            public int PID { get; private set; }
            public string FilePath { get; private set; }
            public string FileName
            {
                get
                {
                    return Path.GetFileName(this.FilePath);
                }
            }
            #endregion
        }
        #endregion

        #region private methods
        /// <summary>
        /// Looks up the template for message and formats it with args. An undefined value logs
        /// NotDefinedMessage plus the enum name instead of throwing.
        /// </summary>
        private void Trace(Messages message, params object[] args)
        {
            string strMessage = string.Empty;
            if (!this.TraceMessages.TryGetValue(message, out strMessage))
            {
                this.Trace(Messages.NotDefinedMessage);
                this.Trace(message.ToString() + " is not defined!");
                return;
            }

            Trace(strMessage, args);
        }
        /// <summary>
        /// Every message, including plain text and exception dumps, passes through string.Format.
        /// Text containing stray braces therefore throws a FormatException, which is caught and
        /// logged as "Trace error!" in place of the message.
        /// </summary>
        private void Trace(string message, params object[] args)
        {
            try
            {
                this.LogTextBlock.Content += "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + string.Format(message, args) + Environment.NewLine;
                this.LogTextBlockScrollViewer.ScrollToEnd();
            }
            catch
            {
                this.Trace("Trace error!");
            }
        }
        #endregion

        #region enums
        /// <summary>
        /// Unknown is the default and means either version could not be determined;
        /// InitializeProgressProcess acts only on the other two values.
        /// </summary>
        enum CheckVersionResult : int
        {
            Unknown = 0,
            NewestArriving,
            Same
        }
        /// <summary>
        /// Keys into TraceMessages; adding a value requires a matching dictionary entry, or Trace
        /// reports it as undefined.
        /// </summary>
        private enum Messages : int
        {
            NotDefinedMessage = 0,
            ClipboardCopied,
            CheckingUpdate,
            CurrentVersion,
            NewestVersion,
            NotFoundVersionAssembly,
            CannotCheckNewVersion,
            InvalidServerResponse,
            CurrentVersionIsNewest,
            CurrentVersionIsOldest,
            ReallyUpdateProcessQueryMessageBox,
            StartedUpdate,
            FailedToUpdateProcess,
            SavingCurrentSoftwarePackageStarted,
            SavingCurrentSoftwarePackageCompleted,
            SavingCurrentSoftwarePackageImcompleted,
            DownloadSoftwarePackageStarted,
            DownloadSoftwarePackageCompleted,
            DownloadSoftwarePackageImcompleted,
            CreatingUpdateBatchFileStarted,
            CreatingUpdateBatchFileCompleted,
            CreatingUpdateBatchFileImcompleted,
            KillingPackageProcessStarted,
            KillingPackageProcessCompleted,
            KillingPackageProcessImcompleted,
        }
        #endregion
    }
}
