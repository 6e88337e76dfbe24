/*
 * Keeps a launcher folder in step with a server copy and then starts the launcher. On window load,
 * an empty LauncherHash.json is created if absent and then rebuilt from the files under
 * LauncherPath. The server's hash list is fetched and compared with it, filling the static
 * counters and path lists. ConstructDownload then fetches the server paths one by one through
 * downloadFile and download, which stream each response into its target file and push overall
 * progress to the window through the Dispatcher. Progress across files depends on shared static
 * totals and on FileIsDownloaded, which download sets and ConstructDownload reads after each
 * await, before the launcher is started and the process exits.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Markup;

namespace Updater
{
    public partial class MainWindow : Window
    {
        #region Public vars
        /// <summary>
        /// The managed root is the parent of the process working directory, not of the executable's
        /// folder, so starting the updater from another directory changes which folder is hashed
        /// and written.
        /// </summary>
        public static string LauncherPath = Directory.GetParent(Environment.CurrentDirectory).ToString();
        public string LauncherExePath = LauncherPath + "\\Аэросим.exe";
        /// <summary>
        /// Same path that AllHashGenerator writes to, since it is called with LauncherPath; the
        /// file holds NumFiles plus a FileHashes list of FileHash entries.
        /// </summary>
        private string LauncherHashPath = LauncherPath + "\\LauncherHash.json";
        private string  LauncherURLHash = "https://updates.example/LauncherUrl/Current/Hash.json";
        private readonly string LauncherUrl = @"https://updates.example/LauncherUrl/Current";

        private static string bytesInString;

        /// <summary>
        /// Taken from the server's NumFiles and used as the denominator of the downloaded x/y
        /// label.
        /// </summary>
        private static int FilesOnServer = 0;
        private static int FilesLocal = 0;

        private static int FilesIsOk = 0;
        private static int FilesToUpdate = 0;
        private static int FilesMissed = 0;
        private static int FilesUpdated = 0;
        /// <summary>
        /// Sum of Size over the server list; download divides by it to get the overall percentage.
        /// </summary>
        private static double FilesTotalLengthDouble = 0;

        /// <summary>
        /// Bytes counted toward the overall bar: previousBytes plus the bytes of the file in
        /// progress.
        /// </summary>
        private static double bytesInTotal = 0;
        private static double percentageTotal = 0;

        /// <summary>
        /// Total size of the files finished so far; download adds to it only after a file
        /// completes.
        /// </summary>
        private static double previousBytes = 0;

        /// <summary>
        /// FilesToUpdateList gets present paths whose hash is not found locally,
        /// FilesToDownloadList gets those plus missing paths, and AllFiles gets every server path
        /// and is the list ConstructDownload walks.
        /// </summary>
        private static readonly List<string> FilesToUpdateList = new List<string>();
        private static readonly List<string> FilesToDownloadList = new List<string>();
        private static readonly List<string> AllFiles = new List<string>();

        private static string VersionLocal = "";
        private static string VersionServer = "";

        private static bool NeedToDownloadGame = false;
        private static bool NeedToUpdateGame = false;
        private static bool CanPlayGame = false;
        private static bool InPause = false;
        private static bool InDownload = false;
        private static bool InExtracting = false;
        private static bool MainDirectoryExist = false;
        /// <summary>
        /// Result flag of the last download call; ConstructDownload reads it after each await to
        /// decide whether to go on.
        /// </summary>
        private static bool FileIsDownloaded = false;
        static readonly string[] SizeSuffixes =
                   { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        // Размер буфера, придумал 2^10.
        private byte[] buffer = new byte[0x400];

        /// <summary>
        /// Byte count of the last Read in the worker loop; zero ends the loop.
        /// </summary>
        private int bufferReader = 0;

        public class VersionInfo
        {
            public string Version { get; set; }
        }
        /// <summary>
        /// Shape of one entry in both the local and the server hash JSON: relative path with
        /// forward slashes, hash string and size in bytes.
        /// </summary>
        public class FileHash
        {
            public string Path { get; set; }
            public string Hash { get; set; }
            public long Size { get; set; }
        }
        #endregion

        public MainWindow()
        {
            InitializeComponent();
        }

        #region Loaded/Check.Updates

        /// <summary>
        /// The three steps run in this order on the UI thread: ensure the hash file exists, rebuild
        /// it from disk, then compare with the server and start downloading.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) //Ивент отработает при запуске окна, поэтому тут проверка целостности файлов/лаунчера
        {
            CheckIfHashAndVersionExist();
            AllHashGenerator(LauncherPath);
            UpdateLocalFileListFromServer();
        }

        private void CheckIfHashAndVersionExist() // проверяем существует ли локальный хеш
        {
            // Only when the file is absent: writes indented JSON with NumFiles 0 and an empty
            // FileHashes array, so later parses find both keys.
            if (!File.Exists(LauncherHashPath))
            {
                File.Create(LauncherHashPath).Close();
                var hashHolder = new
                {
                    NumFiles = 0,
                    FileHashes = new List<FileHash>()
                };
                var jsonString = JsonConvert.SerializeObject(hashHolder, Formatting.Indented);
                File.WriteAllText(LauncherHashPath, jsonString);
                FilesLocal = hashHolder.NumFiles;//присваиваем новосозданную версию(пустую)
            }
        }
        /// <summary>
        /// Parses the local hash file, stores NumFiles into FilesLocal as a side effect, and
        /// returns the FileHashes list typed as object, so a caller has to cast it back to
        /// List&lt;FileHash&gt;.
        /// </summary>
        private object GetLocalHashList() // Получение хеша в json
        {
            string fileLocalHashContent = File.ReadAllText(LauncherHashPath); //Считываем локальный deserializeContent
            JObject jsonObjectLocalHashes = JObject.Parse(fileLocalHashContent); // Получаем json в JObject
            var fileLocalHashes = jsonObjectLocalHashes["FileHashes"].ToObject<List<FileHash>>(); // Получаем JObject в нужный нам список
            int fileCountLocalHashes = (int)jsonObjectLocalHashes["NumFiles"];
            FilesLocal = fileCountLocalHashes;//сохраняем количество локальных файлов
            return fileLocalHashes;
        }
        private static bool IsInsideFolder(string fullPath, string baseFolder) // путь остаётся внутри папки
        {
            // Both paths are resolved first, so '..' segments count, and the added separator stops
            // a sibling such as C:\L2 from matching the base C:\L; case is ignored. Example:
            // C:\L\..\x.dll resolves to C:\x.dll and fails the prefix C:\L\.
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(fullPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        private static string GetRelativePath(string filePath, string rootDirectory) // даёт путь до файла без прелюдии поиска сверки
        {
            Uri pathUri = new Uri(filePath);
            // Folders must end in a slash
            rootDirectory += Path.DirectorySeparatorChar;
            Uri folderUri = new Uri(rootDirectory);
            return folderUri.MakeRelativeUri(pathUri).ToString();
        }
        /// <summary>
        /// Wraps one file into a single-element List&lt;FileHash&gt; using the same length-based
        /// hash as GenerateHash, returned as dynamic.
        /// </summary>
        private static dynamic OneHashGenerator(string fullpath, string relativepath)
        {
            List<FileHash> fileHashes = new List<FileHash>(); // Создали объект для сериализации в хеш-файл сверки
            long size = new FileInfo(fullpath).Length;
            fileHashes.Add(new FileHash() { Path = relativepath, Hash = GenerateHash(fullpath), Size = size });
            return fileHashes;
        }
        public static string GenerateHash(string filePath)//генератор хеша
        {
            try
            {
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // The stream is opened so that a missing or locked file raises an exception
                    // here, but the bytes hashed are the UTF-8 text of the file length: a
                    // 2048-byte file hashes the string 2048, so files of equal size get equal
                    // hashes.
                    long fileLength = new FileInfo(filePath).Length;
                    string result = fileLength.ToString();
                    using (var sha512 = SHA512.Create())
                    {
                        var hashBytes = sha512.ComputeHash(Encoding.UTF8.GetBytes(result));
                        // Hex-encodes the 64 hash bytes as 128 lowercase characters with the
                        // dashes removed.
                        return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();

                    }
                }
            }
            catch (IOException e)
            {
                // Each failure is printed to the console and reported as a null hash, which
                // callers store in the JSON as is.
                Console.WriteLine("I/O exception occurred while reading file: " + e.Message);
                return null;
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine("Access denied while reading file: " + e.Message);
                return null;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error occurred while generating hash: " + e.Message);
                return null;
            }
        }
        private static void AllHashGenerator(string path) //Генерация мажорного хеш-файла
        {
            List<FileHash> fileHashes = new List<FileHash>();
            // Recursive listing of the files under path; the rebuilt list replaces the old file
            // contents, so entries for deleted files disappear.
            var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
            //перебираем файлы и кладём в хеш
            foreach (string file in files)
            {
                // EndsWith tests suffixes, so a name such as myversion.json is left out as well;
                // excluding LauncherHash.json keeps the file from hashing its own previous state.
                if (file.EndsWith("LauncherHash.json") || file.EndsWith("LauncherVersion.json") || file.EndsWith("version.json") || file.EndsWith("file_hashes.json"))
                    continue;

                // The Game/ test below relies on the forward slashes of the relative name; files
                // under a top-level or nested Game folder are not hashed.
                string relativeName = GetRelativePath(file, path); // путь скомлектован с проверочного окна
                // Пропускаем скачивание Game/
                if (relativeName.StartsWith("Game/") || relativeName.Contains("/Game/"))
                {
                    continue;
                }
                long fileLength = new FileInfo(file).Length;
                fileHashes.Add(new FileHash() { Path = relativeName, Hash = GenerateHash(file), Size = fileLength });
            }
            // NumFiles is written as the count actually hashed, after the skips above.
            var jsonString = JsonConvert.SerializeObject(new { NumFiles = fileHashes.Count, FileHashes = fileHashes }, Formatting.Indented); // передаём данные с хеша в json

            string jsonPath = Path.Combine(path, "LauncherHash.json");

            File.WriteAllText(jsonPath, jsonString); //пишем в хеш
        }

        /// <summary>
        /// Runs synchronously on the UI thread from Window_Loaded, so fetching the server list
        /// blocks the window until it returns; Dispatcher.Invoke from that same thread runs the
        /// lambda directly.
        /// </summary>
        private void UpdateLocalFileListFromServer()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                LabelCurrentProcess.Content = "Проверка обновлений";
            });
            FilesToUpdate = 0;
            FilesMissed = 0;
            FilesIsOk = 0;
            try
            {
                using (WebClient client = new WebClient()) // WebClient
                {
                    client.Encoding = Encoding.UTF8;
                    // Blocking download of the server's hash JSON decoded as UTF-8; a network or
                    // HTTP error throws into the catch below.
                    string data = client.DownloadString(LauncherURLHash);// получаем хеш-файл в строку
                    JObject jsonObjectCurrentHashVersion = JObject.Parse(data); // Перемещаем данные в JObject
                    var filesCurrentHashVersion = jsonObjectCurrentHashVersion["FileHashes"].ToObject<List<FileHash>>();
                    int fileCountCurrentServerHash = (int)jsonObjectCurrentHashVersion["NumFiles"]; // Берём количество файлов
                    FilesOnServer = fileCountCurrentServerHash;
                    labelProgressFiles.Content = "Загружено " + FilesUpdated.ToString() + "/" + FilesOnServer.ToString();
                    // A NumFiles of zero or a null list stops the check with the message shown by
                    // the catch below.
                    if (filesCurrentHashVersion == null || FilesOnServer == 0)
                    {
                        throw new ArgumentException("При проверке обновления произошла ошибка на сервере. \n\nПопробуйте позже.");
                    }

                    if (!File.Exists(LauncherHashPath))
                    {
                        File.Create(LauncherHashPath).Close();
                    }
                        var fileLocalHashContent = File.ReadAllText(LauncherHashPath);
                        JObject localJsonObject = JObject.Parse(fileLocalHashContent); // Перемещаем данные в JObject
                        var localFileHashes = localJsonObject["FileHashes"].ToObject<List<FileHash>>(); // Получаем JObject в нужный нам список
                        int fileCountHashLocal = (int)localJsonObject["NumFiles"] - 2; // Берём количество локальных файлов за вычетом updater/ файлов
                        FilesLocal = fileCountHashLocal; // Количество локвальных файлов
                        FilesMissed = FilesOnServer - FilesLocal;
                        // Обновить всё
                        FilesToDownloadList.Clear();
                        // Lists, counters and flags are reset here so that the pass below alone
                        // decides them.
                        FilesToUpdateList.Clear();
                        FilesIsOk = 0;
                        FilesMissed = 0;
                        FilesToUpdate = 0;
                        NeedToUpdateGame = false;
                        NeedToDownloadGame = false;
                        // Only local hashes are kept, not paths, so the test below asks whether a
                        // server hash appears anywhere in the local list.
                        List<string> localHashesList = new List<string>();
                        List<FileHash> serverHashesList = new List<FileHash>();
                        foreach (var item in localFileHashes)
                        {
                            localHashesList.Add(item.Hash);
                        }
                        foreach (var item in filesCurrentHashVersion)
                        {
                            serverHashesList.Add(item);
                        }
                        for (int i = 0; i < serverHashesList.Count; i++)
                        {
                            // Server paths and sizes are accumulated; the summed size is the
                            // divisor for the overall progress bar.
                            AllFiles.Add(serverHashesList[i].Path);
                            FilesTotalLengthDouble += serverHashesList[i].Size;
                        }
                        for (int i = 0; i < serverHashesList.Count; i++)
                        {

                            // Three outcomes per server entry: present with its hash found locally
                            // counts as OK; present with an unknown hash goes to both update and
                            // download lists; absent goes to the download list as missed. Example:
                            // server hashes h1, h2, h3, local h1, files for h1 and h2 present: one
                            // OK, one to update, one missed.
                            if (File.Exists((Path.Combine(LauncherPath, serverHashesList[i].Path))))
                            {
                                // Matching is by hash value alone, so with the length-based hash a
                                // present file passes when some local file has the same size.
                                if (localHashesList.Contains(serverHashesList[i].Hash))
                                {
                                    FilesIsOk++;
                                    continue;
                                }
                                FilesToUpdateList.Add(serverHashesList[i].Path); //Если этот и про то, что файл существует!
                                FilesToUpdate++;
                                NeedToUpdateGame = true;
                                // Keeps a path listed twice on the server from being queued twice
                                // for download.
                                if (!FilesToDownloadList.Contains(serverHashesList[i].Path))
                                {
                                    FilesToDownloadList.Add(serverHashesList[i].Path);
                                }

                                continue;
                            }
                            FilesToDownloadList.Add(serverHashesList[i].Path);
                            FilesMissed++;
                            NeedToUpdateGame = true;
                        }
                        //START TEMP
                        if (FilesIsOk < 2) //Нет возможности посчитать лаунчер файлы, костыль 
                        {FilesIsOk = 0;}
                        else { FilesIsOk -= 2; }
                    //END TEMP
                        ConstructDownload(); // Метод для скачивания файлов
                
                    
                }
            }
            catch (Exception ex)
            {
                // Two boxes appear one after another: the first with a prefix, the second with the
                // bare message.
                MessageBox.Show("Ошибка при получении обновления с сервера: " + ex.Message, "Error");
                MessageBox.Show(ex.Message);
            }
        }
        #endregion
        #region Download/Update
        /// <summary>
        /// async void: the caller does not wait, and exceptions surface only through the catch
        /// here. The awaits resume on the UI thread, so the loop, the sleep and the process start
        /// run there.
        /// </summary>
        private async void ConstructDownload()
        {
            try
            {
                // With InPause set nothing runs and the launcher is not started.
                if (!InPause)
                {
                    // Walks AllFiles, the full server path list, awaiting each transfer, so files
                    // download strictly one after another.
                    foreach (string relativepath in AllFiles)
                    {
                        //Пропуск обновления Updater'a
                        if (relativepath == "updater/Newtonsoft.Json.dll" || relativepath == "updater/Newtonsoft.Json.xml" || relativepath == "updater/Updater.exe" || relativepath == "updater/Updater.exe.config" || relativepath == "updater/Updater.pdb")
                        {
                            // Updater files are not fetched here; setting FileIsDownloaded keeps a
                            // skipped last entry from failing the check after the loop.
                            FileIsDownloaded = true;
                            continue;
                        }
                        string realFilePath = Path.Combine(LauncherPath, relativepath);
                        // Server paths that resolve outside LauncherPath, such as ../x.dll, are
                        // passed over without counting as a failure.
                        if (!IsInsideFolder(realFilePath, LauncherPath))
                        {
                            continue;
                        }
                        string downloadPath = relativepath;
                        string myDirectory = Path.GetDirectoryName(realFilePath);
                        // Creates missing parent folders so the FileStream in downloadFile can
                        // create the file.
                        Directory.CreateDirectory(myDirectory);
                        InDownload = true;
                        // downloadFile deletes and recreates the target in either branch, so each
                        // file is fetched whole from byte zero.
                        await downloadFile(new Uri(Path.Combine(LauncherUrl, downloadPath)).ToString(), realFilePath, false);
                        // A failed or cancelled transfer ends the loop, and the flag reaches the
                        // check below still false.
                        if (!FileIsDownloaded)
                        {
                            break;
                        }

                    }
                    // Also trips when AllFiles is empty, since FileIsDownloaded then keeps its
                    // initial false value.
                    if (!FileIsDownloaded)
                    {
                        throw new Exception("Не удалось загрузить все файлы лаунчера. \n\nПопробуйте позже.");
                    }
                    this.Dispatcher.Invoke(() => //UI ops
                    {
                        labelProgressFiles.Content = "Загружено " + FilesUpdated.ToString() + "/" + FilesOnServer.ToString();
                    });
                    Process process = new Process();
                    process.StartInfo.FileName = LauncherExePath;
                    process.StartInfo.WorkingDirectory = LauncherPath;                   
                    // The 500 ms pause blocks the UI thread before the launcher starts;
                    // Environment.Exit then ends the updater process right after.
                    System.Threading.Thread.Sleep(500);
                    process.Start();                   
                    Environment.Exit(0);                    
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        #endregion
        #region Eventhandlers
        public EventHandler<long> eSize = null;
        public EventHandler<long> eDownloadedSize = null;
        public EventHandler<String> eSpeed = null;
        public EventHandler<String> eDownloadState = null;

        public long FileSize => fLength;
        public long DownloadedLength => dLength;
        public String DownloadingSpeed => String.Format("{0:n1} Kb/s", dSpeed);
        public double DSpeedUI { get => dsTimer.Interval; set => dsTimer.Interval = value; }
        public double DLengthUI { get => dlTimer.Interval; set => dlTimer.Interval = value; }
        /// <summary>
        /// Resizing is refused during a transfer and for values of 32 or less, since the worker
        /// loop reads into the current buffer.
        /// </summary>
        public int BufferSize { get => buffer.Length; set { if (!isDownloading && value > 32 && value < Int32.MaxValue) { buffer = new byte[value]; } } }
        public String DownloadState
        {
            get
            {
                // A stopped transfer with dLength below fLength reads as Paused; equal or greater
                // reads as Completed.
                if (isDownloading) return "Downloading";
                else if (dLength < fLength) return "Paused";
                else return "Completed";
            }
        }
        #endregion

        private string current_uri = "";
        private string current_filePath = "";
        private Uri uri;

        private HttpWebRequest req = null;

        private HttpWebResponse res = null;
        private Stream stream = null;
        private FileStream fStream = null;
        private DateTime dt;
        private String filePath = null;

        private bool isDownloading = false;
        private bool cancelDownload = false;
        private bool overwrite = true;

        /// <summary>
        /// fLength is the expected final size, dLength the bytes written to the current file, and
        /// cLength a running total across files that is not reset.
        /// </summary>
        private long fLength = 0, dLength = 0, cLength = 0;
        private double dSpeed = 0;

        /// <summary>
        /// Both timers tick every 1000 ms while download runs; DSpeedUI and DLengthUI expose their
        /// intervals.
        /// </summary>
        private System.Timers.Timer dsTimer = new System.Timers.Timer(1000);
        private System.Timers.Timer dlTimer = new System.Timers.Timer(1000);

        private void DlTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
        }

        private void DsTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
        }


        /// <summary>
        /// Скачивание файла, асинхронно.
        /// Можно останавливать/возобновлять во время скачивания.
        /// </summary>
        /// <param name="url">Путь откуда качать.</param>
        /// <param name="filePath">Путь куда выгружать.</param>
        /// <param name="overwrite">Тег на перезапись.</param>
        /// <returns></returns>
        public Task<int> downloadFile(string url, string filePath, bool overwrite = false) // Скачивание файла
        {
            
            // Target and URL go into fields because download reads uri, overwrite and fStream from
            // the instance, so only one transfer's state is held at a time.
            current_filePath = filePath;
            current_uri = url;
            bool isSuccess = Uri.TryCreate(url, UriKind.Absolute, out uri);
            // A relative or malformed URL throws before any file is touched.
            if (!isSuccess) throw new ArgumentException("Invalid url");
            this.filePath = filePath; // Запись пути
            // Both branches delete the target and open a fresh empty file, so dLength starts at 0;
            // File.Delete does nothing when the file is absent. Only the second branch stores
            // overwrite and rewires the timer handlers.
            if (File.Exists(filePath) && !overwrite) // Проверка существования файла, разрешения на перезапись, удаление файла
            {
                File.Delete(filePath);
                fStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                dLength = fStream.Length;
                return download();
            }
            else
            {
                File.Delete(filePath);//если есть возможность записи
                fStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                dLength = fStream.Length;
                this.overwrite = overwrite;
                // Removing before adding keeps exactly one subscription per timer however many
                // files pass through here.
                dlTimer.Elapsed -= DlTimer_Elapsed;
                dsTimer.Elapsed -= DsTimer_Elapsed;
                dlTimer.Elapsed += DlTimer_Elapsed;
                dsTimer.Elapsed += DsTimer_Elapsed;
                return download();
            }
        }

        /// <summary>
        /// метод с полезной нагрузкой
        /// </summary>
        private async Task<int> download() // метод с полезной нагрузкой
        {
            
            // Cleared first so a thrown or cancelled transfer leaves the flag false for
            // ConstructDownload.
            FileIsDownloaded = false;
            double bytesInCurrent = 0;
            double totalBytesCurrent = 0;
            double percentageCurrent = 0;
            //вызов статических тайм-метод дёргателей
            dlTimer.Start();
            dsTimer.Start();
            cancelDownload = false;
            req = (HttpWebRequest)WebRequest.Create(uri);
            // A range request is sent only for a resume with bytes already on disk and overwrite
            // off; 4096 bytes present asks for the rest from offset 4096.
            if (dLength > 0 && !overwrite) req.AddRange(dLength);
            isDownloading = true;
            using (fStream)
            using (res = (HttpWebResponse)await req.GetResponseAsync())
            {
                // ContentLength counts only the bytes this response sends, so dLength is added:
                // 5904 more after 4096 gives 10000. With no length from the server ContentLength
                // is -1, the sizes cannot match and the file is not marked done.
                fLength = res.ContentLength + dLength;
                using (stream = res.GetResponseStream())
                {
                    // The read loop runs on a pool thread so blocking Read calls do not freeze the
                    // window; UI updates go back through Dispatcher.Invoke, which waits for the UI
                    // thread on each chunk.
                    await Task.Run(() => //асинхрон метод
                    {
                        while (!cancelDownload && (bufferReader = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Overall progress is recomputed per chunk as finished-file bytes plus
                            // this file's bytes. Example: files of 1000 and 3000 bytes, first done
                            // so previousBytes is 1000, 2048 bytes of the second written: 3048 /
                            // 4000 = 76.2 %, and the bar shows 76.
                            bytesInTotal = previousBytes;
                            fStream.Write(buffer, 0, bufferReader); // Пишем файл
                            dLength += bufferReader;
                            cLength += bufferReader;
                            
                            bytesInCurrent = dLength;
                            totalBytesCurrent = fLength;
                            percentageCurrent = (bytesInCurrent / totalBytesCurrent) * 100;
                            bytesInTotal += bytesInCurrent;
                            percentageTotal = (bytesInTotal / FilesTotalLengthDouble) * 100;
                            this.Dispatcher.Invoke(() => //UI ops
                            {
                                CurrentProcessBar.Value = Math.Truncate(percentageTotal); // Передаём в ProgressBar число
                                labelProgressBytes.Content = SizeSuffix(bytesInTotal, 1) + " / " + SizeSuffix(FilesTotalLengthDouble, 1); // Передаём в лабель количество скачанных байт
                            });
                            System.Threading.Thread.Sleep(0);
                        };
                    });
                };
            };
            //Останавливаем статические тайм-метод дёргатели
            dlTimer.Stop();
            dsTimer.Stop();
            isDownloading = false;
            //на выходе проверка полного скачивания
            if (dLength == fLength)
            {

                // Only a complete file adds its size to previousBytes, so a partial file's bytes
                // drop out of the overall count.
                previousBytes += bytesInCurrent;

                FileIsDownloaded = true;
                // After this reset a successful call returns 0, while an incomplete one returns
                // the bytes written so far.
                dLength = 0; //если успешно - файлдаунлоадед да и дэ длина
                FilesUpdated++; // Увеличиваем переменную 
                this.Dispatcher.Invoke(() =>
                {

                    labelProgressFiles.Content = "Загружено " + FilesUpdated.ToString() + "/" + FilesOnServer.ToString();
                });
            }
            fStream.Dispose(); 
            return (int)dLength;
        }
        static string SizeSuffix(double value, int decimalPlaces = 1) //Подсчёт целых байт
        {
            // Negative values recurse on the magnitude with a minus sign in front.
            if (value < 0) { return "-" + SizeSuffix(-value, decimalPlaces); }

            int i = 0;
            decimal dValue = (decimal)value;
            // Divides by 1024 while the rounded value is at least 1000, so units switch before
            // 1024: 1536000 becomes 1500, then 1.46, printed as 1.5 MB; 999.96 rounds to 1000.0
            // and shows as 1.0 KB.
            while (Math.Round(dValue, decimalPlaces) >= 1000)
            {
                dValue /= 1024;
                i++;
            }

            return String.Format("{0:n" + decimalPlaces + "} {1}", dValue, SizeSuffixes[i]);
        }
        /// <summary>
        /// Прерывание скачивания.
        /// Работает асинхронно.
        /// Не вызывает эвент на завершение.
        /// </summary>
        public void CancelDownload()
        {
            // Only sets the flag; the worker loop checks it before each Read, so it stops after
            // the chunk in progress and download ends with FileIsDownloaded false.
            cancelDownload = true;
        }

        /// <summary>
        /// Возобновление скачивания.
        /// Работает асинхронно.
        /// </summary>
        public void ResumeDownload() //продолжить закачку с поврежденным (или недоделанным) файлом 
        {
            // Resumes only a file kept with overwrite off. It opens the file for append and
            // restarts download only when the on-disk length equals dLength, so the range request
            // lines up with the bytes already written; download is started without being awaited.
            if (File.Exists(filePath) && !overwrite)
            {
                fStream = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                if (dLength == fStream.Length)
                {
                    download();
                }
            }
        }

        /// <summary>
        /// Прерывание скачивания и очистка ресурсов.
        /// Не вызывает эвент на завершение.
        /// </summary>
        public void Dispose()
        {
            // Stops both timers and releases the file stream, response and response stream left in
            // fields by the last transfer.
            dlTimer.Stop();
            dsTimer.Stop();
            if (fStream != null) fStream.Dispose();
            if (res != null) res.Dispose();
            if (stream != null) stream.Dispose();
            GC.SuppressFinalize(this);
        }

        private void Button_Click(object sender, RoutedEventArgs e) //Кнопка запуска лаунчера
        {
            // Starts the launcher with LauncherPath as working directory and ends the updater at
            // once, without waiting for a transfer in progress.
            Process process = new Process();
            process.StartInfo.FileName = LauncherExePath;
            process.StartInfo.WorkingDirectory = LauncherPath;
            process.Start();
            Environment.Exit(0);
        }
    }
}
