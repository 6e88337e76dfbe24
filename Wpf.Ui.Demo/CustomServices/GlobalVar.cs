/*
 * Keeps launcher-wide state in static fields: server addresses for the version and hash manifests,
 * paths to the updater and to the local manifests, and mutable counters, byte totals and flags
 * that other code shares. Field initializers run once, in textual order, when the class is first
 * used, so derived URLs and paths capture their inputs at that moment. SpeedValues is indexed by
 * the speed ComboBox selection; index 3, for example, yields 5 × 1024 × 1024 = 5,242,880 bytes per
 * second.
 */
using System;
using System.IO;
using Wpf.Ui.Demo.Properties;

namespace Wpf.Ui.Demo.CustomServices;

public static class GlobalVar
{
    // Сервер обновлений
    public static string GameUrl = "https://updates.example/SimulatorUrl/Current";
    /// <summary>
    /// Built from GameUrl during type initialization; reassigning GameUrl later does not update
    /// them.
    /// </summary>
    public static string UrlVersion = GameUrl + "/version.json";
    public static string UrlFileHashes = GameUrl + "/Hash.json";
    public static string launcherVersionURI = "https://updates.example/LauncherUrl/LauncherVersion.txt";

    // Апдейтер лежит в папке updater рядом с лаунчером
    public static string UpdaterPath = Path.Combine(AppContext.BaseDirectory, "updater");
    public static string UpdaterExePath = Path.Combine(UpdaterPath, "Updater.exe");

    /// <summary>
    /// GameDirectory is read once at type initialization, so choosing another directory afterwards
    /// leaves both paths on the old one.
    /// </summary>
    public static string SimVersionFilePath = Settings.Default.GameDirectory + @"\version.json";
    public static string SimHashesFilePath = Settings.Default.GameDirectory + @"\Hash.json";

    public static int FilesOnServer = 0;
    public static int FilesLocal = 0;
    public static int FilesIsOk = 0;
    public static int FilesToUpdate = 0;
    public static int FilesMissed = 0;
    public static int FilesUpdated = 0;

    public static double FilesTotalLengthDouble = 0;
    public static double MissedFilesTotalLengthDouble = 0;
    public static double UpdateFilesTotalLengthDouble = 0;
    public static double CurrentTotalLengthDouble = 0;
    public static double bytesInTotal = 0;
    public static double percentageTotal = 0;
    public static double previousBytes = 0;
    public static string bytesInString = string.Empty;

    public static bool NeedToDownloadGame = false;
    public static bool NeedToUpdateGame = false;
    public static bool CanPlayGame = false;
    public static bool InPause = false;
    public static bool InDownload = false;
    public static bool MainDirectoryExist = false;

    // Ограничение скорости (байт/с) для каждого пункта ComboBoxSpeed; пункт 0 — «Макс.», без ограничения
    public static readonly long[] SpeedValues =
    {
        long.MaxValue,
        1L * 1024 * 1024,
        2L * 1024 * 1024,
        5L * 1024 * 1024,
        10L * 1024 * 1024,
        20L * 1024 * 1024
    };
}
