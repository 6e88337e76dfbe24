/*
 * Runs the launcher's dashboard page. It checks that the game server can be reached, compares the
 * game files on disk with the server's JSON manifest of per-file and per-block hashes, and
 * downloads missing or changed files with pause and a speed limit. On load, OnGridLoadedAsync does
 * a first connection check and starts MonitorConnectionAsync. Once the server answers, that loop
 * runs firstEnter a single time. firstEnter chains CheckMainDirectories, AllHashGenerator,
 * CheckForUpdates and UpdateLocalFileListFromServer, which fills the static download lists and the
 * GlobalVar counters. MainButton_Click reads that shared state to start
 * DownloadClass.DownloadAllAsync, or to pause and resume a download that is already running.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System.Windows.Threading;
using Wpf.Ui.Common.Interfaces;
using Wpf.Ui.Demo.CustomServices;
using Wpf.Ui.Demo.ViewModels;
using Wpf.Ui.Demo.Properties;
using System.Linq;
using static Wpf.Ui.Demo.Views.Pages.Dashboard.DownloadClass;

namespace Wpf.Ui.Demo.Views.Pages;

public partial class Dashboard : Wpf.Ui.Controls.UiPage, INavigableView<DashboardViewModel>
{
    private readonly VersionInfo currentVersionInfo;
    private readonly string CurrentVersion;
    private readonly string LatestVersion;
    /// <summary>
    /// Created in OnGridLoadedAsync; its token is the only thing that ends the
    /// MonitorConnectionAsync loop, through the TaskCanceledException thrown by that loop's
    /// Task.Delay.
    /// </summary>
    private CancellationTokenSource _cts;

    // Флаги состояния
    public bool OnlinePreviousState = false;
    public bool WeAreConnectedToServer = false;

    /// <summary>
    /// Recomputed by ServerIsOnline on every monitor tick, so values written here by GameUpdating,
    /// GameMissedFiles or firstEnter hold only until the next tick.
    /// </summary>
    public bool WeCanEnableMainButton = false;
    public bool WeCanEnablePlayButton = false;

    /// <summary>
    /// One instance for the page's whole lifetime, so pause state and speed limit carry across
    /// clicks; it holds references to the page's own controls and updates them during a download.
    /// </summary>
    public DownloadClass downloader;
    /// <summary>
    /// Non-null and not completed means a download is in progress; MainButton_Click uses this to
    /// turn the main button into a pause/resume toggle instead of starting a new download.
    /// </summary>
    private Task? _downloadTask;

    /// <summary>
    /// Copy of the server manifest entries, cleared and refilled on every
    /// UpdateLocalFileListFromServer run; its Count is the number of files that must all verify
    /// before the "latest version installed" state is shown.
    /// </summary>
    private List<FileHash> HashServer = new List<FileHash>();

    public DashboardViewModel ViewModel { get; }

    public Dashboard(DashboardViewModel viewModel)
    {
        ViewModel = viewModel;
        // Must run before the DownloadClass initializer below, because the named XAML control
        // fields stay null until the markup has been loaded.
        InitializeComponent();

        downloader = new DownloadClass
        {
            // Инициализируем все поля из XAML:
            MainButton = MainButton,                // Wpf.Ui.Controls.Button
            CurrentProcessBar = CurrentProcessBar,  // ProgressBar
            labelInfoForUser = labelInfoForUser,    // Label
            labelBytes = labelBytes,                // Label
            ComboBoxSpeed = ComboBoxSpeed,          // ComboBox
            ButtonPlay = ButtonPlay,                // Wpf.Ui.Controls.Button
            labelBytes_left = labelBytes_left,      // Label
            labelBytes_right = labelBytes_right     // Label
        };

        // Подписываем CanPlayCallback:
        downloader.CanPlayCallback = CanPlay;
    }


    /// <summary>
    /// Recursively lists every file under path and skips the manifest and version files. For each
    /// remaining file it records the relative path, the name-and-length hash, the size and 8 MiB
    /// block hashes, then writes the list to Hash.json in the root of the same folder.
    /// </summary>
    private void AllHashGenerator(string path)
    {
        string normalRootPath = path;
        List<FileHash> fileHashes = new List<FileHash>();
        string[] files = Directory.GetFiles(normalRootPath, "*", SearchOption.AllDirectories);
        foreach (var file in files)
        {
            // Matching is by suffix, so any file whose name merely ends in one of these strings,
            // for example a name ending in Hash.json, is also left out of the list.
            if (file.EndsWith("LauncherHash.json")
                || file.EndsWith("LauncherVersion.json")
                || file.EndsWith("Hash.json")
                || file.EndsWith("version.json")
                || file.EndsWith("file_hashes.json")
                 || file.EndsWith("version.txt"))
            {
                continue;
            }

            // The path becomes relative to the root with forward slashes; for root C:\Game and
            // file C:\Game\Data\a.bin the stored path is "Data/a.bin".
            string relativePath = GetRelativePath(file, normalRootPath);
            long fileSize = new FileInfo(file).Length;
            // BlockSize is 8 MiB (8,388,608 bytes); a 20 MiB file gets three block hashes covering
            // 8 MiB, 8 MiB and 4 MiB.
            fileHashes.Add(new FileHash
            {
                Path = relativePath,
                Hash = GenerateHash(file),
                Size = fileSize,
                BlockSize = 8 * 1024 * 1024,
                BlockHashes = DownloadClass.ComputeBlockHashes(file, 8 * 1024 * 1024).ToList()
            });
            // This sits inside the loop, so Hash.json is rewritten after each file with the
            // entries gathered so far; if every file is skipped or the folder is empty, nothing is
            // written and the label keeps its old text.
            string json = JsonConvert.SerializeObject(new { NumFiles = fileHashes.Count, FileHashes = fileHashes }, Formatting.Indented);
            string jsonPath = Path.Combine(normalRootPath, @"Hash.json");
            File.WriteAllText(jsonPath, json);
            labelInfoForUser.Content = $"Проверено {fileHashes.Count} файлов";
        }
    }

    /// <summary>
    /// The trailing separator makes Uri treat the root as a folder; without it "C:\Game" acts as a
    /// file inside C:\ and the result for C:\Game\Data\a.bin would be "Game/Data/a.bin".
    /// </summary>
    private static string GetRelativePath(string filePath, string rootDirectory)
    {
        Uri fileUri = new Uri(filePath);
        Uri rootUri = new Uri(rootDirectory + Path.DirectorySeparatorChar);
        return rootUri.MakeRelativeUri(fileUri).ToString();
    }

    /// <summary>
    /// The hashed text is the file name without its folder, followed by the length in decimal, for
    /// example "a.bin1024". The contents are never read, so two files with the same name and size
    /// get equal hashes. It is static so DownloadClass can call it for its final check; on any
    /// error it shows a message and returns null, which never equals a manifest hash.
    /// </summary>
    public static string GenerateHash(string filePath)
    {
        try
        {
            // Получаем информацию о файле
            FileInfo fileInfo = new FileInfo(filePath);

            // Генерируем строку для хэширования
            string stringToHash = fileInfo.Name + fileInfo.Length.ToString();

            // Используем SHA512 для создания хэша от строки
            using (var sha512 = System.Security.Cryptography.SHA512.Create())
            {
                byte[] hashBytes = sha512.ComputeHash(Encoding.UTF8.GetBytes(stringToHash));
                // SHA-512 yields 64 bytes; BitConverter prints them as dash-separated pairs, so
                // removing the dashes and lower-casing gives a 128-character hex string.
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка при генерации хеша: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Shared by CheckMainDirectories, CheckForUpdates and firstEnter: SimVersionLocal comes from
    /// version.json (or from the server when that file is created), and the server values come from
    /// the version endpoints.
    /// </summary>
    private static string SimVersionLocal = "";
    private static string SimVersionServer = "";
    private static string LauncherVersionServer = "";

    /// <summary>
    /// Shape of version.json both locally and on the server; only the Version property is bound.
    /// </summary>
    public class VersionInfo
    {
        public string Version { get; set; }
    }

    /// <summary>
    /// Manifest entry as stored in the local Hash.json and as parsed from the server in
    /// UpdateLocalFileListFromServer. Size is nullable and the comparison code reads Size.Value, so
    /// an entry without a size throws InvalidOperationException, which lands in that method's
    /// catch.
    /// </summary>
    public class FileHash
    {
        public string Path { get; set; }
        public string Hash { get; set; }
        public long? Size { get; set; }
        public int BlockSize { get; set; }
        public List<string> BlockHashes { get; set; }
    }

    /// <summary>
    /// Builds both file paths by appending a backslash and the file name to GameDirectory, then
    /// creates Hash.json with zero entries when it is missing and sets FilesLocal to 0. A missing
    /// version.json is left alone here; CheckForUpdates later writes it from the server's version.
    /// </summary>
    private void CheckIfHashAndVersionExist()
    {
        GlobalVar.SimVersionFilePath = Properties.Settings.Default.GameDirectory + @"\version.json";
        GlobalVar.SimHashesFilePath = Properties.Settings.Default.GameDirectory + @"\Hash.json";

        if (File.Exists(GlobalVar.SimVersionFilePath) == false
            || File.Exists(GlobalVar.SimHashesFilePath) == false)
        {

            //если файлов нет  создаем их
            //если какого-то отсутствует создаем его
            if (File.Exists(GlobalVar.SimHashesFilePath) == false)
            {
                // The handle from File.Create is closed before WriteAllText reopens the file;
                // leaving it open would make the write fail with a sharing violation.
                var fs = File.Create(GlobalVar.SimHashesFilePath);
                fs.Close();
                var data = new { NumFiles = 0, FileHashes = new List<FileHash>() };
                string json = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(GlobalVar.SimHashesFilePath, json);
                GlobalVar.FilesLocal = data.NumFiles;
            }
            else { }
        }
    }

    private static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
    /// <summary>
    /// Divides by 1024 while the value, rounded to decimalPlaces, is at least 1000. For example,
    /// 1,048,576 becomes 1024.0 and then 1.0, giving "1.0 MB", and 1000 becomes 0.98, which rounds
    /// to "1.0 KB". Negative input is formatted by recursing on the absolute value. The "n" format
    /// uses the current culture's group and decimal separators.
    /// </summary>
    private static string SizeSuffix(double value, int decimalPlaces = 1)
    {
        if (value < 0) { return "-" + SizeSuffix(-value, decimalPlaces); }

        int i = 0;
        decimal dValue = (decimal)value;
        while (Math.Round(dValue, decimalPlaces) >= 1000)
        {
            dValue /= 1024;
            i++;
        }

        return string.Format("{0:n" + decimalPlaces + "} {1}", dValue, SizeSuffixes[i]);
    }
    /// <summary>
    /// Used both directly and as DownloadClass.CanPlayCallback. It records the flag in the field
    /// and in Settings without saving. When true, it hides every download control on the dispatcher
    /// and shows the ready message. When false, it only disables the play button, touching
    /// ButtonPlay directly, so that path relies on being called from the UI thread.
    /// </summary>
    public void CanPlay(bool canplay)
    {
        WeCanEnablePlayButton = canplay;
        Settings.Default.CanPlayGame = canplay;
        if (canplay == true)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainButton.Visibility = Visibility.Hidden;
                MainButton.IsEnabled = !canplay;
                ButtonPlay.IsEnabled = canplay;
                CurrentProcessBar.Visibility = Visibility.Hidden;
                labelBytes.Visibility = Visibility.Hidden;
                labelBytes_left.Visibility = Visibility.Hidden;
                labelBytes_right.Visibility = Visibility.Hidden;
                ProgressRingIndeterminate.Visibility = Visibility.Hidden;
                labelInfoForUser.Content = "Симулятор загружен и готов к игре";
            });
        }
        else
        {
            ButtonPlay.IsEnabled = canplay;
        }
    }
    /// <summary>
    /// True shows the download button with the number and total size of files to update, and stores
    /// that size in CurrentTotalLengthDouble, which DownloadAllAsync later uses as the progress bar
    /// maximum. False hides the byte counters and clears InDownload. Both paths set
    /// WeCanEnableMainButton.
    /// </summary>
    public void GameUpdating(bool isupdating)
    {
        WeCanEnableMainButton = true;
        if (isupdating == true)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainButton.Visibility = Visibility.Visible;
                MainButton.Content = "Загрузить";
                MainButton.IsEnabled = true;
                ButtonPlay.IsEnabled = true;
                labelInfoForUser.Content = $"Доступно обновление для {GlobalVar.FilesToUpdate} файлов ({SizeSuffix(GlobalVar.UpdateFilesTotalLengthDouble)})";
            });
            GlobalVar.CurrentTotalLengthDouble = GlobalVar.UpdateFilesTotalLengthDouble;
        }
        else
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                labelBytes.Visibility = Visibility.Hidden;
                labelBytes_left.Visibility = Visibility.Hidden;
                labelBytes_right.Visibility = Visibility.Hidden;
            });
            GlobalVar.InDownload = false;
        }
    }
    /// <summary>
    /// Mirrors GameUpdating for files that are absent on disk, except that the play button is
    /// disabled and the progress maximum becomes the missing-files total.
    /// </summary>
    public void GameMissedFiles(bool ismissedfiles)
    {
        WeCanEnableMainButton = true;
        if (ismissedfiles == true)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainButton.Visibility = Visibility.Visible;
                MainButton.Content = "Загрузить";
                MainButton.IsEnabled = true;
                ButtonPlay.IsEnabled = false;
                labelInfoForUser.Content = $"Необходимо загрузить {GlobalVar.FilesMissed} файлов ({SizeSuffix(GlobalVar.MissedFilesTotalLengthDouble)})";
            });
            GlobalVar.CurrentTotalLengthDouble = GlobalVar.MissedFilesTotalLengthDouble;
        }
        else
        {
            Application.Current.Dispatcher.Invoke(() =>
            {

                labelBytes.Visibility = Visibility.Hidden;
                labelBytes_left.Visibility = Visibility.Hidden;
                labelBytes_right.Visibility = Visibility.Hidden;
            });
            GlobalVar.InDownload = false;
        }
    }

    private static void SaveSettings()
    {
        Settings.Default.Save();
    }
    /// <summary>
    /// If the game folder does not exist, it is created, Hash.json is ensured, NeedToDownloadGame
    /// is set and the download prompt is shown. If it exists, MainDirectoryExist is set and
    /// version.json is read into SimVersionLocal and the version label. File.Exists returns false
    /// for a null path, so before the first CheckIfHashAndVersionExist call fills the paths in, the
    /// create-files branch is taken.
    /// </summary>
    private void CheckMainDirectories()
    {

        //не существует папки - значит ничего не сделано
        //существует - нужно проверить и повторить проверки директорий     
        if (Directory.Exists(Properties.Settings.Default.GameDirectory) == false)
        {
            Directory.CreateDirectory(Properties.Settings.Default.GameDirectory);
            if ((File.Exists(GlobalVar.SimVersionFilePath) == false)
                || (File.Exists(GlobalVar.SimHashesFilePath) == false))
            {
                CheckIfHashAndVersionExist();
            }
            else
            {
                //читаем версию, заодно, что бы проверить, он есть или нет
                using (StreamReader r = new StreamReader(GlobalVar.SimVersionFilePath))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    VersionInfo versionInfo = (VersionInfo)serializer.Deserialize(r, typeof(VersionInfo));
                    SimVersionLocal = versionInfo.Version;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        this.Label_string_VersionSim.Content = SimVersionLocal;
                    });
                }
            }
            GlobalVar.NeedToDownloadGame = true;
            Application.Current.Dispatcher.Invoke(() =>
            {
                labelInfoForUser.Content = "Загрузите симулятор или выберите папку если он уже скачан";
                MainButton.Visibility = Visibility.Visible;
                MainButton.Content = "Загрузить";
            });
        }
        else
        {
            GlobalVar.MainDirectoryExist = true;
            if ((File.Exists(GlobalVar.SimVersionFilePath) == false)
                || (File.Exists(GlobalVar.SimHashesFilePath) == false))
            {
                CheckIfHashAndVersionExist();
            }
            else
            {
                //читаем версию
                using (StreamReader r = new StreamReader(GlobalVar.SimVersionFilePath))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    VersionInfo versionInfo = (VersionInfo)serializer.Deserialize(r, typeof(VersionInfo));
                    SimVersionLocal = versionInfo.Version;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        this.Label_string_VersionSim.Content = " " + SimVersionLocal;
                    });
                }
            }
        }
    }
    /// <summary>
    /// Blocking WebClient calls run on the calling thread, and several labels are set without the
    /// dispatcher, so this expects to run on the UI thread. It loads the server's simulator
    /// version, creates version.json from it when missing, shows launcher versions and sets
    /// NeedToDownloadGame when local and server versions differ. Any exception turns the status red
    /// via ServerIsOnline(false) and shows the message.
    /// </summary>
    private void CheckForUpdates()
    {
        try
        {
            using (WebClient webClient = new WebClient())
            {
                string versionJson = webClient.DownloadString(GlobalVar.UrlVersion);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    serverStatus.Content = "подключено";
                    serverStatus.Foreground = Brushes.Green;
                });

                VersionInfo latestVersionInfo = JsonConvert.DeserializeObject<VersionInfo>(versionJson);
                JObject json = JObject.Parse(versionJson);

                // The JObject lookup is case-sensitive and its value replaces whatever JsonConvert
                // bound, so the comparison below uses exactly the JSON property named Version.
                string Version = (string)json["Version"];
                latestVersionInfo.Version = Version;
                SimVersionServer = Version;
                this.Label_string_VersionSim_server.Content = SimVersionServer;
                //если файла версии нет - создадим его и запишем в нее версию сервера
                if (File.Exists(GlobalVar.SimVersionFilePath) == false)
                {
                    // Writing the server's version as the local one makes SimVersionLocal equal
                    // the server value, so on a first run the comparison below takes the
                    // up-to-date branch.
                    var fs = File.Create(GlobalVar.SimVersionFilePath);
                    fs.Close();
                    var versionData = new { Version = SimVersionServer };
                    string json2 = JsonConvert.SerializeObject(versionData, Formatting.Indented);
                    File.WriteAllText(GlobalVar.SimVersionFilePath, json2);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        this.Label_string_VersionSim.Content = versionData.Version;
                    });
                    SimVersionLocal = SimVersionServer;
                }
                //сверим версию на сервере и локальную
                LauncherVersionServer = this.GetServerLauncherVersion();
                this.Label_string_VersionLauncher_server.Content = LauncherVersionServer;
                Version launcherVersion = Assembly.GetEntryAssembly().GetName().Version;
                string launcherVersionString = launcherVersion.ToString(3);

                this.Label_string_VersionLauncher.Content = launcherVersionString;

                // Ordinal string comparison: any difference, including extra whitespace, counts as
                // a version change.
                if (SimVersionLocal != latestVersionInfo.Version)
                {
                    GlobalVar.NeedToDownloadGame = true;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MainButton.Visibility = Visibility.Visible;
                        labelInfoForUser.Content = "Загрузите симулятор";
                        MainButton.Content = "Загрузить";
                    });
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        this.Label_string_VersionSim.Content = " " + SimVersionLocal;
                    });
                }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    serverStatus.Content = "подключено";
                    serverStatus.Foreground = Brushes.Green;
                });
            }
        }
        catch (Exception ex)
        {
                ServerIsOnline(false);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    serverStatus.Content = "не удалось подключиться";
                    serverStatus.Foreground = Brushes.Red;
                });                
            MessageBox.Show("Ошибка: " + ex.Message, "Error");
        }
    }
    /// <summary>
    /// Resets the counters, downloads the server manifest and, if there is no local Hash.json,
    /// seeds one from it. It then checks every server entry against the actual file on disk block
    /// by block. Each entry is classed as intact, changed or missing, FilesToUpdateList and
    /// FilesToDownloadList are filled, and the UI is put into the update, missing-files or ready
    /// state.
    /// </summary>
    private void UpdateLocalFileListFromServer()
    {
        GlobalVar.FilesToUpdate = 0;
        GlobalVar.FilesMissed = 0;
        GlobalVar.FilesIsOk = 0;
        GlobalVar.FilesTotalLengthDouble = 0;
        GlobalVar.UpdateFilesTotalLengthDouble = 0;
        GlobalVar.MissedFilesTotalLengthDouble = 0;
        try
        {
            // Скачиваем JSON-манифест с сервера
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                string fileHashesJson = client.DownloadString(GlobalVar.UrlFileHashes);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    serverStatus.Content = "подключено";
                    serverStatus.Foreground = Brushes.Green;
                });
                // Получаем FileHashes и NumFiles из ответа
                JObject json = JObject.Parse(fileHashesJson);

                List<FileHash> serverFileHashes = json["FileHashes"].ToObject<List<FileHash>>();

                int numFiles = (int)json["NumFiles"];

                GlobalVar.FilesOnServer = numFiles;

                // Вычисляем общий размер всех файлов
                foreach (var serverFileHash in serverFileHashes)
                {
                    // Total bytes across all server entries, in bytes; it is summed before the
                    // emptiness check below.
                    GlobalVar.FilesTotalLengthDouble += serverFileHash.Size.Value;
                }

                // An empty manifest (NumFiles 0) throws the prepared message, which the catch at
                // the end shows in a message box and marks the status red.
                if (serverFileHashes == null || numFiles == 0)
                {
                    throw new ArgumentException("При проверке обновления произошла ошибка на сервере. \n\nПопробуйте позже.");
                }

                if (!File.Exists(GlobalVar.SimHashesFilePath))
                {
                    var json2 = new
                    {
                        NumFiles = serverFileHashes.Count,
                        FileHashes = serverFileHashes
                    };

                    string json3 = JsonConvert.SerializeObject(json2, Formatting.Indented);
                    File.WriteAllText(GlobalVar.SimHashesFilePath, json3);
                }

                // Читаем локальный JSON-файл с хэшами
                string localJson = File.ReadAllText(GlobalVar.SimHashesFilePath);
                // Получаем FileHashes и NumFiles из ответа
                JObject jsonLocal = JObject.Parse(localJson);

                var localFileHashesList = jsonLocal["FileHashes"].ToObject<List<FileHash>>();
                // The local file only supplies FilesLocal and the list of stored hashes;
                // classification below reads the files themselves, not this JSON.
                int localNumFiles = (int)jsonLocal["NumFiles"];

                GlobalVar.FilesLocal = localNumFiles;
                GlobalVar.FilesMissed = GlobalVar.FilesOnServer - GlobalVar.FilesLocal;

                FilesToDownloadList.Clear();
                FilesToUpdateList.Clear();
                GlobalVar.FilesIsOk = 0;
                // The difference computed just above is discarded here; FilesMissed ends up
                // holding only what the loop counts.
                GlobalVar.FilesMissed = 0;
                GlobalVar.FilesToUpdate = 0;
                GlobalVar.NeedToUpdateGame = false;
                GlobalVar.NeedToDownloadGame = false;
                var localHashesList = new List<string>();

                // Lists are cleared first because they are static and survive across calls and
                // page instances; without this, paths from an earlier check would be downloaded
                // again.
                HashServer.Clear();
                foreach (var file in localFileHashesList)
                {
                    localHashesList.Add(file.Hash);
                }
                foreach (var file in serverFileHashes)
                {
                    HashServer.Add(file); 
                }

                // A block counts as changed when the server has a hash at an index the local file
                // does not reach, or the hashes differ. Extra local blocks past the server's count
                // are ignored, which DownloadFileAsync handles by truncating. Example with 8 MiB
                // blocks: server has 3 blocks, a local 10 MiB file has 2, so block 2 is changed,
                // plus block 0 if its hash differs.
                for (int i = 0; i < HashServer.Count; i++)
                {
                    var entry = HashServer[i];
                    string localPath = Path.Combine(Properties.Settings.Default.GameDirectory, entry.Path);

                    if (File.Exists(localPath))
                    {
                        // 1) Считаем локальные хэши блоков
                        List<string> localHashes = DownloadClass
                            .ComputeBlockHashes(localPath, entry.BlockSize)
                            .ToList();

                        // 2) Сравним каждый блок
                        var changedBlocks = entry.BlockHashes
                            .Select((blockHash, blockIndex) => new { blockHash, blockIndex })
                            .Where(x =>
                                (x.blockIndex >= localHashes.Count)
                                || (localHashes[x.blockIndex] != x.blockHash)
                            )
                            .ToList();

                        if (changedBlocks.Count == 0)
                        {
                            // Нет изменённых блоков – файл считаем целым (FilesIsOk++)
                            GlobalVar.FilesIsOk++;
                        }
                        else
                        {
                            // Есть изменённые блоки – подсчитаем, сколько байт нужно будет скачать:
                            long bytesToCount = changedBlocks.Sum(x =>
                            {
                                // Bytes to refetch for a block: for Size 20 MiB with 8 MiB blocks,
                                // block 0 needs 8,388,608 bytes and block 2 (offset 16 MiB) needs
                                // only the remaining 4,194,304.
                                long offset = (long)x.blockIndex * entry.BlockSize;
                                long remaining = entry.Size.Value - offset;
                                return Math.Min(entry.BlockSize, remaining);
                            });

                            GlobalVar.UpdateFilesTotalLengthDouble += bytesToCount;
                            GlobalVar.FilesToUpdate++;
                            FilesToUpdateList.Add(entry.Path);
                            if (!FilesToDownloadList.Contains(entry.Path))
                                FilesToDownloadList.Add(entry.Path);

                            GlobalVar.NeedToUpdateGame = true;
                        }
                    }
                    else
                    {
                        // Файл отсутствует полностью – весь файл нужно скачать
                        GlobalVar.UpdateFilesTotalLengthDouble += entry.Size.Value;
                        // A missing file is counted in full and added to the download list; unlike
                        // changed files it is not added to FilesToUpdateList.
                        GlobalVar.FilesMissed++;
                        GlobalVar.MissedFilesTotalLengthDouble += entry.Size.Value;
                        FilesToDownloadList.Add(entry.Path);
                        GlobalVar.NeedToUpdateGame = true;
                    }
                }




                //если первый запуск, то true
                if (GlobalVar.NeedToDownloadGame == true
                    && GlobalVar.NeedToUpdateGame == true)
                {
                    WeCanEnableMainButton = true;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (!CurrentProcessBar.IsVisible)
                        {
                            CurrentProcessBar.Visibility = Visibility.Visible;
                        }
                        MainButton.Visibility = Visibility.Visible;//это кнопка загрузить
                        MainButton.Content = "Загрузить";
                        MainButton.IsEnabled = true;
                        labelBytes.Visibility = Visibility.Visible;
                        labelBytes_left.Visibility = Visibility.Visible;
                        labelBytes_right.Visibility = Visibility.Visible;
                        ButtonPlay.IsEnabled = true;
                        labelInfoForUser.Content = $"Необходимо скачать {GlobalVar.FilesMissed} файлов и доступно обновление для {GlobalVar.FilesToUpdate} файлов ({SizeSuffix(GlobalVar.UpdateFilesTotalLengthDouble + GlobalVar.MissedFilesTotalLengthDouble, 1)})";
                    });
                    GlobalVar.CurrentTotalLengthDouble = GlobalVar.UpdateFilesTotalLengthDouble + GlobalVar.MissedFilesTotalLengthDouble;
                }
                else
                {
                    // Changed files take precedence over missing ones: when any file has changed
                    // blocks the update state is shown, even if files are also missing.
                    if (GlobalVar.FilesToUpdate > 0)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            //если кнопка на провеке то отключим на загрузку
                            MainButton.Visibility = Visibility.Visible;
                            MainButton.Content = "Обновить";
                            labelInfoForUser.Content = "Обновите симулятор";
                            GlobalVar.NeedToUpdateGame = true;
                            if (MainButton.IsEnabled == false)
                            {
                                MainButton.IsEnabled = true;
                            }
                        });
                        GameUpdating(true);
                    }
                    else
                    {
                        if (GlobalVar.FilesMissed > 0)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                MainButton.Visibility = Visibility.Visible;
                                MainButton.Content = "Загрузить";
                                labelInfoForUser.Content = "Загрузите недостающие файлы";
                                GlobalVar.NeedToUpdateGame = true;
                            });

                            // GameMissedFiles(true) also stores the missing-files total as the
                            // progress maximum and disables Play until the download finishes.
                            GameMissedFiles(true);
                        }
                        else
                        {

                            // Ready only when every server entry verified; if none of the three
                            // conditions holds, the UI is left as it was.
                            if (GlobalVar.FilesIsOk == HashServer.Count)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    labelInfoForUser.Content = "Установлена последняя версия";
                                    MainButton.Visibility = Visibility.Hidden;
                                    ButtonPlay.IsEnabled = true;
                                });
                                CanPlay(true);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Covers network, parse, file and empty-manifest errors. The status goes red here, but
            // ServerIsOnline is not called, so the next monitor tick can turn it green again.
            MessageBox.Show($"Ошибка при получении обновления с сервера: " + ex.Message, "Error");
            Application.Current.Dispatcher.Invoke(() =>
            {
                serverStatus.Content = "не удалось подключиться";
                serverStatus.Foreground = Brushes.Red;
            });
            MessageBox.Show(ex.Message);
        }
    }
    /// <summary>
    /// Returns the raw response body unchanged; firstEnter compares it with a "major.minor.build"
    /// string, so the server text must match that format exactly.
    /// </summary>
    private string GetServerLauncherVersion()
    {
        string version;
        using (var client = new WebClient())
        {
            version = client.DownloadString(GlobalVar.launcherVersionURI);
        }
        return version;
    }

    /// <summary>
    /// Starts the game executable in the Windows subfolder of GameDirectory. On failure it shows
    /// the error and returns, leaving the launcher open. On success it increments and saves the
    /// launch counter and then ends the launcher process.
    /// </summary>
    private void LaunchGame()
    {
        try
        {
            var process = new Process();
            process.StartInfo.FileName = Properties.Settings.Default.GameDirectory + @"\Windows\BrileTec.exe";
            process.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to launch game: " + ex.Message, "Error");
            return;
        }
        Properties.Settings.Default.Counter_GameLaunch = Properties.Settings.Default.Counter_GameLaunch + 1;
        SaveSettings();
        Environment.Exit(0);
    }

    /// <summary>
    /// Runs the full verification pass again, synchronously on the UI thread, so a file damaged or
    /// deleted since the last check blocks the launch.
    /// </summary>
    private void ButtonPlay_Click(object sender, RoutedEventArgs e)
    {
        UpdateLocalFileListFromServer();
        if (GlobalVar.FilesMissed > 0 || GlobalVar.FilesToUpdate > 0)
        {
            MessageBox.Show("Файлы повреждены, либо отсутствуют");
        }
        else
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainButton.IsEnabled = false;
            });
            LaunchGame();
        }
    }

    /// <summary>
    /// Restores the speed selection, which fires ComboBoxSpeed_SelectionChanged when the index
    /// actually changes. It resets the flags, shows the "connecting" state and does one connection
    /// check. It then starts the monitor loop without awaiting it, so the load handler returns
    /// while monitoring continues.
    /// </summary>
    private async Task OnGridLoadedAsync()
    {
        // Восстановить UI-состояние из Settings
        ComboBoxSpeed.SelectedIndex = Properties.Settings.Default.ComboBoxSelectionIndex;

        // Очистка конкретных флагов
        WeCanEnablePlayButton = false;
        WeCanEnableMainButton = false;
        _initializationStarted = false;
        _initializationSucceeded = false;

        // Показать начальное состояние “ждите”
        MainButton.IsEnabled = false;
        ButtonPlay.IsEnabled = false;
        CurrentProcessBar.Visibility = Visibility.Hidden;
        ProgressRingIndeterminate.Visibility = Visibility.Hidden;
        labelInfoForUser.Content = "Попытка подключения к серверу...";

        // Дадим UI обновиться немедленно
        await this.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

        // Создать CancellationTokenSource и отдать фоновый мониторинг
        _cts = new CancellationTokenSource();

        // Первая проверка: есть ли связь с сервером? (без захвата локальных настроек)
        bool isConnected = await CheckServerConnectionAsync();
        ServerIsOnline(isConnected);

        // Запускаем фоновую задачу для дальнейших проверок:
        // Она будет ждать «сигнала подключения», а потом сама вызовет firstEnter()
        _ = MonitorConnectionAsync(_cts.Token);
    }

    private async void Grid_Loaded(object sender, RoutedEventArgs e)
    {
        await OnGridLoadedAsync();
    }

    // ───────────── ФОНОВЫЙ CHECK СЕРВЕРА ─────────────
    /// <summary>
    /// Пять раз выполняет HTTP GET запрос к серверу, возвращает true, 
    /// если последний статус-код успешный.
    /// </summary>
    private async Task<bool> CheckServerConnectionAsync()
    {
        bool connection = false;
        try
        {
            for (int i = 0; i < 5; i++)
            {
                using var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) };
                var response = await client.GetAsync(GlobalVar.launcherVersionURI);
                connection = response.IsSuccessStatusCode;
                await Task.Delay(500);
            }
            return connection;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Guards firstEnter so it runs only once per successful start; it is reset only when
    /// firstEnter throws.
    /// </summary>
    private bool _initializationStarted = false;
    /// <summary>
    /// Gates enabling of MainButton in ServerIsOnline until firstEnter has completed without
    /// throwing.
    /// </summary>
    private bool _initializationSucceeded = false;

    /// <summary>
    /// Фоновая задача, которая каждые 5 секунд проверяет сервер. Как только сервер доступен,
    /// она вызывает firstEnter() (→ CheckForUpdates() → и далее всё), а затем возвращается
    /// к «тихому» мониторингу: он будет дёргать ServerIsOnline(…) каждые 5 секунд.
    /// </summary>
    private async Task MonitorConnectionAsync(CancellationToken token)
    {
        // The loop was started from the UI thread and its awaits capture that context, so
        // ServerIsOnline and firstEnter run on the UI thread, which their direct control access
        // relies on. Each tick lasts 5 seconds plus the duration of the connection check.
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), token);

                bool connected = await CheckServerConnectionAsync();

                // Всегда обновляем UI: зелёная/красная индикация
                ServerIsOnline(connected);

                // Если сервер доступен и первый запуск ещё не выполнялся – запустим firstEnter()
                if (connected && !_initializationStarted)
                {
                    _initializationStarted = true;
                    try
                    {
                        // When firstEnter rethrows, the catch below clears the start flag, so the
                        // next tick with a reachable server tries the full initialization again.
                        await firstEnter();
                        _initializationSucceeded = true;
                        // НО: оставляем фоновой задаче флаг, чтобы всё равно шла периодическая проверка
                        // только ServerIsOnline(...) будет обновлять UI. 
                        // firstEnter() больше не будет вызываться повторно, 
                        // т.к. _initializationStarted = true.
                    }
                    catch
                    {
                        // в случае ошибки firstEnter – позволим попробовать снова в следующий раз
                        _initializationStarted = false;
                    }
                }
            }
        }
        catch (TaskCanceledException) { /* при закрытии окна */ }
    }

    /// <summary>
    /// Обновляет элементы Label/Button и life-цвет статуса сервера, 
    /// а также включает/отключает WeCanEnableMainButton и WeCanEnablePlayButton. 
    /// Вызывается и из monitor-loop, и из firstEnter().
    /// </summary>
    private void ServerIsOnline(bool isOnline)
    {
        // 1) Проверяем локально: может ли игра быть в статусе «можно играть»
        bool playFlag = isOnline
                        && Properties.Settings.Default.CanPlayGame;

        // 2) Вычисляем MainButton (Обновить / Загрузить) только после успешного firstEnter()
        WeCanEnableMainButton = (!playFlag) && isOnline && _initializationSucceeded;
        WeCanEnablePlayButton = playFlag;

        if (isOnline)
        {
            // ─── Сервер онлайн ───
            Application.Current.Dispatcher.Invoke(() =>
            {
                serverStatus.Content = "подключено";
                serverStatus.Foreground = Brushes.Green;
                ProgressRingIndeterminate.Visibility = Visibility.Hidden;
            });

            // 2.1) Управляем видимостью/доступностью ButtonPlay
            if (playFlag && WeCanEnablePlayButton && Properties.Settings.Default.CanPlayGame)
            {
                if (!ButtonPlay.IsEnabled)
                {
                    Application.Current.Dispatcher.Invoke(() => ButtonPlay.IsEnabled = true);
                }
                if (ButtonPlay.Visibility != Visibility.Visible)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                          ButtonPlay.Visibility = Visibility.Visible);
                }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    labelInfoForUser.Content = "Симулятор загружен и готов к игре";
                });
            }
            else
            {
                if (ButtonPlay.IsEnabled)
                {
                    Application.Current.Dispatcher.Invoke(() => ButtonPlay.IsEnabled = false);
                }
            }

            // 2.2) Управляем видимостью/доступностью MainButton:
            // только если _initializationSucceeded == true (firstEnter завершился удачно)
            if (isOnline
                && WeCanEnableMainButton
                && (Properties.Settings.Default.NeedToDownloadGame
                    || Properties.Settings.Default.NeedToUpdateGame))
            {
                // The main button is only shown or enabled here; its caption is set by firstEnter,
                // the verification pass and the click handler. The Settings download and update
                // flags read above are separate from the GlobalVar flags set during verification.
                if (_initializationSucceeded)
                {
                    if (MainButton.Visibility != Visibility.Visible)
                        MainButton.Visibility = Visibility.Visible;
                    if (!MainButton.IsEnabled)
                        MainButton.IsEnabled = true;
                }
                else
                {
                    if (MainButton.IsEnabled)
                        MainButton.IsEnabled = false;
                }
            }
            else
            {
                if (MainButton.IsEnabled)
                    MainButton.IsEnabled = false;
            }
        }
        else
        {
            // ─── Сервер недоступен ───
            serverStatus.Content = "Не удалось подключиться";
            serverStatus.Foreground = Brushes.Red;
            MainButton.Visibility = Visibility.Hidden;
            labelBytes.Visibility = Visibility.Hidden;
            labelBytes_left.Visibility = Visibility.Hidden;
            labelBytes_right.Visibility = Visibility.Hidden;
            CurrentProcessBar.Visibility = Visibility.Hidden;
            // While offline, the busy ring stays visible and every download control is hidden
            // until a later tick reports the server online.
            ProgressRingIndeterminate.Visibility = Visibility.Visible;
        }
    }

    // ───────────── ПЕРВЫЙ ЗАПУСК (длинная проверка) ─────────────
    /// <summary>
    /// Этот метод вызывается только когда впервые подключились к серверу.
    /// Он проверяет директории, генерит локальный хеш, 
    /// потом вызывает CheckForUpdates() и UpdateLocalFileListFromServer().
    /// </summary>
    private async Task firstEnter()
    {
        _initializationStarted = true;
        try
        {
            // 1) Убедимся, что сервер действительно доступен для длительных запросов
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                // The downloaded manifest is thrown away; this call only proves that a long
                // request succeeds, and any exception goes to the outer catch and on to the
                // monitor.
                string fileHashesJson = client.DownloadString(new Uri(GlobalVar.UrlFileHashes));
            }
            // (Если просто без исключений скачался JSON – сервер доступен)

            // 2) Проверки папки игры:
            if (Properties.Settings.Default.GameDirectory != ""
                &&
                Properties.Settings.Default.GameDirectory != string.Empty)
            {
                labelInfoForUser.Content = "Проверка директорий...";
                CheckMainDirectories();
                await Task.Delay(System.TimeSpan.FromSeconds(1.5));

                labelInfoForUser.Content = "Проверка файлов...";
                AllHashGenerator(Properties.Settings.Default.GameDirectory);
                await Task.Delay(System.TimeSpan.FromSeconds(1.5));

                labelInfoForUser.Content = "Проверка обновлений...";
                CheckForUpdates();
                await Task.Delay(System.TimeSpan.FromSeconds(1.5));
                //
                //проверили что есть что обновить или загрузить только после этого включим кнопки
                //после компарации версий
                //

                UpdateLocalFileListFromServer();
                // True only when intact files equal the server count and both are non-zero: 120 of
                // 120 enables Play, while 0 of 0 or 119 of 120 does not.
                CanPlay(GlobalVar.FilesIsOk == GlobalVar.FilesOnServer
                        && GlobalVar.FilesOnServer != 0
                        && GlobalVar.FilesIsOk != 0);
            }
            else
            {
                // Пользователь впервые: нет директории игры, только проверяем лаунчер
                labelInfoForUser.Content = "Проверка версий...";
                await Task.Delay(System.TimeSpan.FromSeconds(1.5));

                try
                {
                    // 3) Проверка версии лаунчера (GetServerLauncherVersion)
                    LauncherVersionServer = this.GetServerLauncherVersion();
                    this.Label_string_VersionLauncher_server.Content = LauncherVersionServer;
                    var launcherVersion = Assembly.GetEntryAssembly().GetName().Version;
                    string launcherVersionString = launcherVersion.ToString(3);
                    this.Label_string_VersionLauncher.Content = launcherVersionString;

                    // 4) Проверка версии симулятора (но без обновления лаунчера)
                    using (var client = new WebClient())
                    {
                        string serverSimVersionJson = client.DownloadString(GlobalVar.UrlVersion);
                        VersionInfo latestVersionInfo = JsonConvert.DeserializeObject<VersionInfo>(serverSimVersionJson);
                        JObject json = JObject.Parse(serverSimVersionJson);
                        string Version = (string)json["Version"];
                        latestVersionInfo.Version = Version;
                        SimVersionServer = Version;
                        this.Label_string_VersionSim_server.Content = SimVersionServer;
                    }

                    // Exact string comparison of "major.minor.build" with the server body, so
                    // "1.2.3" and "1.2.3 " count as different.
                    if (launcherVersionString == LauncherVersionServer)
                    {
                        // 5) Лаунчер в актуальном состоянии
                        //    Значит это первый запуск — показываем «Загрузите симулятор»
                        ProgressRingIndeterminate.Visibility = Visibility.Collapsed;
                        MainButton.IsEnabled = true;
                        MainButton.Visibility = Visibility.Visible;
                        await Task.Delay(TimeSpan.FromSeconds(1.0));
                        MainButton.Content = "Загрузить";
                        ButtonPlay.IsEnabled = false;
                        labelInfoForUser.Content = "Загрузите симулятор или выберите папку, если он уже скачан";
                        //        сбрасываем все флаги и ждём нажатия
                        Properties.Settings.Default.StartFromScratch = true;
                        Properties.Settings.Default.NeedToDownloadGame = true;
                        SaveSettings();
                        WeCanEnableMainButton = true;
                    }
                    else
                    {
                        // 6) Нужно обновить лаунчер
                        //    сначала показываем сообщение:
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            labelInfoForUser.Content = "Доступна новая версия лаунчера. Лаунчер автоматически обновится через несколько секунд.";
                            MainButton.IsEnabled = false;
                            ButtonPlay.IsEnabled = false;
                        });

                        // 7) Ждём 4 секунды перед запуском апдейтера
                        await Task.Delay(TimeSpan.FromSeconds(4.0));

                        // The updater starts in its own working folder, and the launcher process
                        // ends right after the start.
                        var process = new Process();
                        process.StartInfo.FileName = GlobalVar.UpdaterExePath;
                        process.StartInfo.WorkingDirectory = GlobalVar.UpdaterPath ;
                        process.Start();

                        Environment.Exit(0);
                        Thread.Sleep(20000);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    labelInfoForUser.Content = "Ошибка при проверке обновления лаунчера.";
                }
            }
        }
        catch
        {
            // Если что-то пошло не так (WebClient бросил исключение): передаём ошибку Монитору,
            // он сбросит флаг _initializationStarted и попытается снова.
            Application.Current.Dispatcher.Invoke(() =>
            {
                labelInfoForUser.Content = "Отсутствует соединение с сервером, попробуйте позже";
            });
            // Rethrowing lets MonitorConnectionAsync clear _initializationStarted and retry on its
            // next tick.
            throw;
        }
    }

    /// <summary>
    /// Скачивает JSON-манифест по указанному URL и разбирает его в HashManifest.
    /// </summary>
    private async Task<HashManifest> LoadMyManifestAsync(string manifestUrl)
    {
        using var client = new HttpClient();
        string json = await client.GetStringAsync(manifestUrl);
        return JsonConvert.DeserializeObject<HashManifest>(json);
    }

    /// <summary>
    /// Same manifest JSON as FileHash, typed for DownloadClass; FileHashes starts as an empty list,
    /// so a manifest without that property yields no entries instead of null.
    /// </summary>
    public class HashManifest
    {
        public int NumFiles { get; set; }
        public List<FileHashEntry> FileHashes { get; set; } = new();
    }
    /// <summary>
    /// The event counts as set while the current TaskCompletionSource is completed, and WaitAsync
    /// hands out that task. Reset swaps in a new source only when the current one has completed, so
    /// calling Reset twice does not strand earlier waiters. RunContinuationsAsynchronously keeps
    /// Set from running the waiters' code inline on the caller's thread, and volatile makes the
    /// swapped source visible to other threads.
    /// </summary>
    public class AsyncManualResetEvent
    {
        private volatile TaskCompletionSource<bool> _tcs = NewTcs();

        private static TaskCompletionSource<bool> NewTcs() =>
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public AsyncManualResetEvent(bool initialState = false)
        {
            if (initialState) _tcs.TrySetResult(true);
        }

        public Task WaitAsync() => _tcs.Task;

        public void Reset()
        {
            if (_tcs.Task.IsCompleted)
                _tcs = NewTcs();
        }

        public void Set() => _tcs.TrySetResult(true);
        public bool IsSet => _tcs.Task.IsCompleted;
    }

    // ─────────── 
    // Загрузчик файлов с паузой и ограничением скорости
    // ─────────── 
    public class DownloadClass
    {
        #region Fields & Properties
        /// <summary>
        /// One client is reused for every whole-file request and every range request.
        /// </summary>
        private readonly HttpClient _http = new ();
        /// <summary>
        /// Starts set, so downloads are not paused until Pause is called.
        /// </summary>
        private readonly AsyncManualResetEvent _pauseEvent = new (initialState: true);
        /// <summary>
        /// long.MaxValue means no limit; CopyWithLimitAsync skips all throttling for this exact
        /// value.
        /// </summary>
        private long _speedLimit = long.MaxValue;
        /// <summary>
        /// Running byte count for one DownloadAllAsync run across all files; it drives the progress
        /// bar value and the left byte label.
        /// </summary>
        private long _bytesDownloaded;
        private long _totalBytes;

        /// <summary>
        /// These control references are assigned by the Dashboard constructor and are null until
        /// then; the download code updates them during a transfer.
        /// </summary>
        public Button MainButton { get; set; }
        public ProgressBar CurrentProcessBar { get; set; }
        public Label labelInfoForUser { get; set; }
        public Label labelBytes { get; set; }
        public ComboBox ComboBoxSpeed { get; set; }
        public Button ButtonPlay { get; set; }
        public Label labelBytes_left { get; set; }
        public Label labelBytes_right { get; set; }

        public bool IsDownloading { get; private set; }
        public bool IsPaused => !_pauseEvent.IsSet;
        /// <summary>
        /// Called with false when a file fails and with true when the whole list completes;
        /// Dashboard wires it to CanPlay.
        /// </summary>
        public Action<bool> CanPlayCallback { get; set; }
        #endregion

        // Установка ограничения скорости по индексу
        public void SetSpeedByIndex(int index)
        {
            // Any out-of-range index, including -1 for an empty selection, removes the limit;
            // values are read as bytes per second by CopyWithLimitAsync.
            if (index >= 0 && index < GlobalVar.SpeedValues.Length)
                _speedLimit = GlobalVar.SpeedValues[index];
            else
                _speedLimit = long.MaxValue;
        }

        /// <summary>
        /// Pausing takes effect at the next WaitAsync check, which happens before each file, each
        /// block range and each 8 KiB read, so a read already in progress finishes first.
        /// </summary>
        public void Pause() => _pauseEvent.Reset();
        public void Resume() => _pauseEvent.Set();

        // ──────────
        // Главный метод качания по-файлово
        // ──────────
        public async Task DownloadAllAsync(IEnumerable<FileHashEntry> files, string baseUrl)
        {
            // Resuming first keeps a new download from blocking on a pause left over from an
            // earlier run, and the limit is taken from the current combo box selection.
            Resume();
            SetSpeedByIndex(ComboBoxSpeed.SelectedIndex);

            _totalBytes = files.Sum(f => f.Size);
            _bytesDownloaded = 0;
            IsDownloading = true;

            //Подготовка полоски и текстов на UI
            Application.Current.Dispatcher.Invoke(() =>
            {
                CurrentProcessBar.Minimum = 0;
                // The maximum is the total from the last verification pass, while the value counts
                // bytes actually transferred, so both are in bytes.
                CurrentProcessBar.Maximum = GlobalVar.CurrentTotalLengthDouble; // Общий объём «для обновления/докачки»
                CurrentProcessBar.Value = 0;
                CurrentProcessBar.Visibility = Visibility.Visible;
                labelBytes_left.Visibility = Visibility.Visible;
                labelBytes.Visibility = Visibility.Visible;
                labelBytes_right.Visibility = Visibility.Visible;
                labelBytes_left.Content  = FormatSize(_bytesDownloaded) ?? "";
                labelBytes_right.Content = FormatSize((long)GlobalVar.CurrentTotalLengthDouble) ?? "";
                labelInfoForUser.Content = "Загрузка…";
                MainButton.Content       = "Пауза";
            });




            // Files are fetched in FilesToDownloadList order and only where a manifest entry has
            // the same path; listed paths missing from the manifest are skipped, and an empty list
            // completes at once and marks the game playable.
            foreach (string filetodownload in Dashboard.FilesToDownloadList)
            {
                foreach (var file in files)
                {
                    if (file.Path == filetodownload)
                    {
                        await _pauseEvent.WaitAsync();
                        bool ok = await DownloadFileAsync(file, baseUrl);
                        // The first failure stops the whole run: the remaining files are skipped,
                        // the button returns to the download caption and CanPlayCallback receives
                        // false.
                        if (!ok)
                        {
                            MessageBox.Show($"Не удалось скачать: {file.Path}");
                            IsDownloading = false;
                            MainButton.Content = "Загрузить";
                            CanPlayCallback?.Invoke(false);
                            return;
                        }
                    }
                }


            }



            IsDownloading = false;
            // Set in memory only; the later Settings.Save call in another handler is what persists
            // it.
            Properties.Settings.Default.CanPlayGame = true;
            CanPlayCallback?.Invoke(true);
        }

        // ──────────
        // DownloadFileAsync:
        // - если Size < 2 МБ: просто скачиваем весь файл
        // - если Size ≥ 2 МБ: проверяем локальный файл по “BlockHashes”, докачиваем только изменённые блоки
        // ──────────
        private async Task<bool> DownloadFileAsync(FileHashEntry entry, string baseUrl)
        {
            try
            {
                // The URL is the base address joined with the manifest's relative path, and the
                // destination is resolved and checked to lie inside the game folder.
                string url = Path.Combine(baseUrl, entry.Path);
                string dest = GetPathInsideDirectory(Properties.Settings.Default.GameDirectory, entry.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));

                //1) Если локальный файл длиннее, чем entry.Size, укоротим его до entry.Size
                if (File.Exists(dest))
                {
                    long localSize = new FileInfo(dest).Length;
                    if (localSize > entry.Size)
                    {
                        using (var fsTrunc = new FileStream(dest, FileMode.Open, FileAccess.Write))
                        {
                            fsTrunc.SetLength(entry.Size);
                        }
                    }
                }

                // Block mode needs block hashes and at least 2 MiB (2,097,152 bytes); smaller
                // files are fetched whole, and FileMode.Create truncates any old copy.
                bool useBlocks = (entry.BlockHashes?.Any() == true)
                                 && (entry.Size >= 2L * 1024 * 1024);

                if (!useBlocks)
                {
                    using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    resp.EnsureSuccessStatusCode();
                    using var src = await resp.Content.ReadAsStreamAsync();
                    using var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 8 * 1024, useAsync: true);

                    await CopyWithLimitAsync(src, dst);
                }
                else
                {
                    //2) Обеспечим, что локальный файл существует (создаём-если нужно)
                    if (!File.Exists(dest))
                    {
                        // An empty file lets ComputeBlockHashes and FileMode.Open succeed; it has
                        // no local hashes, so every block is treated as changed.
                        using (File.Create(dest)) { }
                    }


                    List<string> localHashes = DownloadClass
                        .ComputeBlockHashes(dest, entry.BlockSize)
                        .ToList();

                    // Turns changed block indexes into byte ranges. For Size 20 MiB with 8 MiB
                    // blocks and only block 2 differing, the result is a single range with offset
                    // 16,777,216 and length 4,194,304.
                    var changed = entry.BlockHashes
                        .Select((h, i) => (Hash: h, Index: i))
                        .Where(t =>
                            (t.Index >= localHashes.Count)
                            || (localHashes[t.Index] != t.Hash)
                        )
                        .Select(t => (
                            Offset: (long)t.Index * entry.BlockSize,
                            Length: Math.Min(entry.BlockSize, entry.Size - (long)t.Index * entry.BlockSize)
                        ))
                        .ToList();

                    using var fs = new FileStream(dest, FileMode.Open, FileAccess.Write, FileShare.None, 8 * 1024, useAsync: true);

                    foreach (var (offset, length) in changed)
                    {
                        await _pauseEvent.WaitAsync();

                        // HTTP ranges are inclusive, hence the minus one: offset 0 with length
                        // 8,388,608 requests bytes 0-8388607.
                        var req = new HttpRequestMessage(HttpMethod.Get, url)
                        {
                            Headers = { Range = new System.Net.Http.Headers.RangeHeaderValue(offset, offset + length - 1) }
                        };
                        using var chunkResp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                        chunkResp.EnsureSuccessStatusCode();
                        using var chunk = await chunkResp.Content.ReadAsStreamAsync();

                        // Each range is written starting at its own offset; the copy then writes
                        // sequentially from that position.
                        fs.Seek(offset, SeekOrigin.Begin);
                        await CopyWithLimitAsync(chunk, fs);
                    }
                }

                // The final check compares the name-and-length hash with the manifest's Hash,
                // ignoring case, so it confirms the name and final size; block contents were
                // checked against the block hashes above.
                string localHash = Dashboard.GenerateHash(dest);
                return string.Equals(localHash, entry.Hash, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // HTTP, file and path errors all end here as false, which makes DownloadAllAsync
                // stop the run.
                MessageBox.Show($"(File) Ошибка загрузки {entry.Path}: {ex.Message}");
                return false;
            }
        }

        // ──────────
        // Полный путь файла внутри папки игры
        // ──────────
        private static string GetPathInsideDirectory(string baseDirectory, string relativePath)
        {
            // An empty base resolves to the current folder. The prefix test uses the root with a
            // trailing separator, so for root C:\Game a path resolving to C:\Game2\a.bin is
            // rejected, as is "..\x"; the comparison ignores case.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            string full = Path.GetFullPath(Path.Combine(root, relativePath));
            string rootWithSeparator = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Путь файла выходит за пределы папки игры: {relativePath}");
            return full;
        }

        // ──────────
        // CopyWithLimitAsync — копирование данных
        // с учётом «на паузу» и «скорости = _speedLimit»
        // ──────────
        private async Task CopyWithLimitAsync(Stream src, Stream dst)
        {
            // Copies in 8 KiB chunks; each chunk is a point where pause and the speed limit can
            // apply.
            byte[] buf = new byte[8 * 1024];
            var sw = Stopwatch.StartNew();
            long bytesInWindow = 0;

            while (true)
            {
                await _pauseEvent.WaitAsync();

                int read = await src.ReadAsync(buf, 0, buf.Length);
                if (read <= 0) break;

                await dst.WriteAsync(buf, 0, read);

                _bytesDownloaded += read;
                bytesInWindow += read;

                // Обновляем UI
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.CurrentProcessBar.Value = _bytesDownloaded;
                    labelBytes_left.Content  = FormatSize(_bytesDownloaded) ?? "";
                    labelBytes_right.Content = FormatSize((long)GlobalVar.CurrentTotalLengthDouble) ?? "";
                }), DispatcherPriority.Background);

                // Throttles within a window of about one second. If bytes in the window divided by
                // elapsed time exceed the limit, it waits until bytes divided by the limit has
                // elapsed. Example: limit 1,048,576 B/s and 262,144 bytes after 100 ms gives a
                // target of 250 ms, so it waits 150 ms. The window resets once it reaches 1000 ms.
                if (_speedLimit != long.MaxValue)
                {
                    long elapsedMs = sw.ElapsedMilliseconds;
                    if (elapsedMs > 0)
                    {
                        double currentRate = bytesInWindow * 1000.0 / elapsedMs;
                        if (currentRate > _speedLimit)
                        {
                            double desiredElapsed = (bytesInWindow * 1000.0) / _speedLimit;
                            double waitMs = desiredElapsed - elapsedMs;
                            if (waitMs > 0)
                                await Task.Delay((int)waitMs);
                        }
                    }
                    if (sw.ElapsedMilliseconds >= 1000)
                    {
                        sw.Restart();
                        bytesInWindow = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Вычисляем массив SHA256-хэшей для каждого блока размера blockSize
        /// </summary>
        public static IEnumerable<string> ComputeBlockHashes(string path, int blockSize)
        {
            // FileShare.ReadWrite lets the file be hashed while other handles have it open for
            // writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The iterator is lazy, so the file stays open until enumeration ends; every caller
            // uses ToList. Each Read result is hashed as one block, so the last block may be
            // shorter and an empty file yields no hashes. SHA-256 gives 64 hex characters per
            // block.
            byte[] buf = new byte[blockSize];

            while (true)
            {
                int len = fs.Read(buf, 0, buf.Length);
                if (len == 0) break;
                using var sha = System.Security.Cryptography.SHA256.Create();
                yield return BitConverter.ToString(sha.ComputeHash(buf, 0, len)).Replace("-", "").ToLowerInvariant();
            }
        }

        // ──────────
        // Вспомогательный метод для форматирования размера в человекочитаемый вид
        // ──────────
        private static string FormatSize(long bytes)
        {
            // Steps by 1024 up to TB with at most two decimals: 1,572,864 gives "1.5 MB" and 500
            // gives "500 B". Unlike SizeSuffix, it switches units only at 1024.
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double number = bytes;
            int index = 0;
            while (number >= 1024 && index < units.Length - 1)
            {
                number /= 1024;
                index++;
            }
            return $"{number:0.##} {units[index]}";
        }
    }

    /// <summary>
    /// Manifest entry used by the download code; Size is a plain long, so a missing size reads as
    /// 0.
    /// </summary>
    public class FileHashEntry
    {
        public string Path { get; set; }         // относительно GameDirectory, например "Version/Main/xyz.bin"
        public string Hash { get; set; } = "";       // хэш файла
        public long Size { get; set; }         // общий размер
        public int BlockSize { get; set; }       // размер блока в байтах (8 MB, 16 MB и т. д.)
        public List<string> BlockHashes { get; set; } // хэши каждого блока
    }
    /// <summary>
    /// Stores the index and the unlimited flag, updates the live downloader and saves. A change
    /// applies in the middle of a transfer, because CopyWithLimitAsync reads the limit on every
    /// chunk.
    /// </summary>
    private void ComboBoxSpeed_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        int selectedIndex = ComboBoxSpeed.SelectedIndex;
        // Сохраняем выбранный индекс
        Properties.Settings.Default.ComboBoxSelectionIndex = selectedIndex;
        // При самом первом запуске (индекс = 0 = «Макс.») — NoSpeedLimit = true
        // Для любого индекса > 0 — NoSpeedLimit = false и DownloadSpeed = SpeedValues[index]
        Properties.Settings.Default.UnlimitedDownloadSpeed = (selectedIndex == 0);
        // Index 0 means unlimited, so DownloadSpeed is written only for a real limit; -1 (no
        // selection) is skipped as well.
        if (selectedIndex > 0)
        {
            Properties.Settings.Default.DownloadSpeed = GlobalVar.SpeedValues[selectedIndex];
        }
        downloader?.SetSpeedByIndex(selectedIndex);
        Properties.Settings.Default.Save();
    }


    /// <summary>
    /// Puts the saved settings and the GlobalVar state back into first-run form, including an empty
    /// GameDirectory, saves, waits one second and ends the process. The next start therefore runs
    /// firstEnter's no-folder branch.
    /// </summary>
    private async void B_ForceCleanDownload_Click(object sender, RoutedEventArgs e)
    {
        Settings.Default.ComboBoxSelectionIndex = 5;
        Settings.Default.StartFromScratch = true;

        Settings.Default.GameDirectory = string.Empty;
        Settings.Default.VersionServer = string.Empty;
        Settings.Default.VersionLocal = string.Empty;
        Settings.Default.LauncherVersion = string.Empty;
        Settings.Default.SimulatorVersion = string.Empty;
        Settings.Default.CanPlayGame = false;
        Settings.Default.NeedToUpdateGame = false;
        Settings.Default.NeedToDownloadGame = true;
        Settings.Default.FilesMissed = 0;
        Settings.Default.FilesToUpdate = 0;
        Settings.Default.FilesLocal = 0;
        Settings.Default.FilesOnServer = 0;

        GlobalVar.FilesOnServer = 0;
        GlobalVar.FilesLocal = 0;
        GlobalVar.FilesIsOk = 0;
        GlobalVar.FilesToUpdate = 0;
        GlobalVar.FilesMissed = 0;
        GlobalVar.FilesUpdated = 0;
        GlobalVar.FilesTotalLengthDouble = 0;
        GlobalVar.MissedFilesTotalLengthDouble = 0;
        GlobalVar.UpdateFilesTotalLengthDouble = 0;
        GlobalVar.CurrentTotalLengthDouble = 0;
        GlobalVar.bytesInString = string.Empty;
        GlobalVar.bytesInTotal = 0;
        GlobalVar.percentageTotal = 0;
        GlobalVar.previousBytes = 0;
        GlobalVar.NeedToDownloadGame = true;
        GlobalVar.NeedToUpdateGame = false;
        GlobalVar.CanPlayGame = false;

        GlobalVar.InPause = false;
        GlobalVar.InDownload = false;
        GlobalVar.MainDirectoryExist = false;

        SaveSettings();
        settingsreset = true;
        await Task.Delay(TimeSpan.FromSeconds(1));
        Environment.Exit(0);
    }
    private bool settingsreset = false;

    // Хранилище загружаемых/обновляемых файлов
    private static readonly List<string> FilesToUpdateList = new List<string>();
    private static readonly List<string> FilesToDownloadList = new List<string>();
    private static bool FileIsDownloaded = false;
    public bool needtostopdownload = false;


    // ────────────────────────────
    //          ЛОГИКА ПАУЗЫ
    // ────────────────────────────

    private async void MainButton_Click(object sender, RoutedEventArgs e)
    {
        // While a download is running, the button only toggles between pause and resume; a paused
        // copy stays parked on the pause event until Resume is called.
        if (_downloadTask != null && !_downloadTask.IsCompleted)
        {
            if (downloader.IsPaused)
            {
                downloader.Resume();
                MainButton.Content = "Пауза";
                labelInfoForUser.Content = "Загрузка…";
                CurrentProcessBar.Visibility = Visibility.Visible;
                labelBytes_left.Visibility = Visibility.Visible;
                labelBytes.Visibility = Visibility.Visible;
                labelBytes_right.Visibility = Visibility.Visible;
            }
            else
            {
                downloader.Pause();
                MainButton.Content = "Возобновить";
                labelInfoForUser.Content = "Загрузка остановлена. Прогресс сохранится…";
            }
            return;
        }

        // The manifest is loaded again on every download click, before choosing a branch; if it
        // cannot be fetched, nothing starts.
        HashManifest manifest;
        try
        {
            manifest = await LoadMyManifestAsync(GlobalVar.UrlFileHashes);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ошибка при получении обновления с сервера: " + ex.Message, "Error");
            return;
        }

        // Downloads directly when a game folder is set and the last verification found missing or
        // changed files; otherwise the user is asked to pick a folder first.
        if ((Properties.Settings.Default.GameDirectory != ""
                ||
                Properties.Settings.Default.GameDirectory != string.Empty)
                && (GlobalVar.FilesMissed > 0 || GlobalVar.FilesToUpdate > 0))
        {
            MainButton.Content = "Пауза";
            labelInfoForUser.Content = "Загрузка…";

            // Скачиваем всё
            _downloadTask = downloader.DownloadAllAsync(manifest.FileHashes, GlobalVar.GameUrl);
            await _downloadTask;

            // После окончания загрузки оба файла могут быть готовы для запуска
            CanPlay(Properties.Settings.Default.CanPlayGame);
            return;
        }
        else
        {
            // After a folder is chosen, this runs the same check sequence as firstEnter and then
            // downloads whatever that check listed; if nothing is listed, the game is marked
            // playable straight away.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Выберите папку",
                UseDescriptionForTitle = true,
                SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + Path.DirectorySeparatorChar,
                ShowNewFolderButton = true,
            })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MainButton.IsEnabled = false;
                    });
                    Properties.Settings.Default.GameDirectory = dialog.SelectedPath;
                    Properties.Settings.Default.StartFromScratch = false;
                    SaveSettings();

                    labelInfoForUser.Content = "Проверка директорий...";
                    CheckMainDirectories();
                    await Task.Delay(System.TimeSpan.FromSeconds(1.5));

                    labelInfoForUser.Content = "Проверка файлов...";
                    AllHashGenerator(Properties.Settings.Default.GameDirectory);
                    await Task.Delay(System.TimeSpan.FromSeconds(1.5));

                    labelInfoForUser.Content = "Проверка обновлений...";
                    CheckForUpdates();
                    await Task.Delay(System.TimeSpan.FromSeconds(1.5));

                    UpdateLocalFileListFromServer();

                    MainButton.Content = "Пауза";
                    labelInfoForUser.Content = "Загрузка…";

                    // Скачиваем всё
                    _downloadTask = downloader.DownloadAllAsync(manifest.FileHashes, GlobalVar.GameUrl);
                    await _downloadTask;

                    // После окончания загрузки оба файла могут быть готовы для запуска
                    CanPlay(Properties.Settings.Default.CanPlayGame);

                }
                else
                {
                    // Cancelling the dialog only re-enables the main button; no setting is
                    // changed.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MainButton.IsEnabled = true;
                    });
                }
            }
        }
    }
}
