/*
 * Persists launcher choices and last-known game state per user through ApplicationSettingsBase.
 * Each property reads and writes the base indexer under its own name, and the attribute on it
 * supplies the value returned before anything has been saved. Default wraps one instance with
 * Synchronized, so all callers share it and indexer access is synchronized across threads. Changed
 * values stay in memory until Save is called on the instance, which this class does not do itself.
 */
using System.Configuration;

namespace Wpf.Ui.Demo.Properties;

// Пользовательские настройки лаунчера; значения по умолчанию — как после сброса (чистая установка).
internal sealed class Settings : ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    /// <summary>
    /// The property name passed through nameof is the settings key, so renaming a property leaves
    /// values saved under the old name unread.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("")]
    public string GameDirectory { get => (string)this[nameof(GameDirectory)]; set => this[nameof(GameDirectory)] = value; }

    /// <summary>
    /// Default strings are converted to the property type, so "False" becomes false here and "0"
    /// becomes 0 for the int and long settings below.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("False")]
    public bool CanPlayGame { get => (bool)this[nameof(CanPlayGame)]; set => this[nameof(CanPlayGame)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public int Counter_GameLaunch { get => (int)this[nameof(Counter_GameLaunch)]; set => this[nameof(Counter_GameLaunch)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public int ComboBoxSelectionIndex { get => (int)this[nameof(ComboBoxSelectionIndex)]; set => this[nameof(ComboBoxSelectionIndex)] = value; }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool StartFromScratch { get => (bool)this[nameof(StartFromScratch)]; set => this[nameof(StartFromScratch)] = value; }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool NeedToDownloadGame { get => (bool)this[nameof(NeedToDownloadGame)]; set => this[nameof(NeedToDownloadGame)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool NeedToUpdateGame { get => (bool)this[nameof(NeedToUpdateGame)]; set => this[nameof(NeedToUpdateGame)] = value; }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool UnlimitedDownloadSpeed { get => (bool)this[nameof(UnlimitedDownloadSpeed)]; set => this[nameof(UnlimitedDownloadSpeed)] = value; }

    /// <summary>
    /// A long, unlike the int counters, so byte rates beyond int.MaxValue (2,147,483,647) fit.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("0")]
    public long DownloadSpeed { get => (long)this[nameof(DownloadSpeed)]; set => this[nameof(DownloadSpeed)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string VersionServer { get => (string)this[nameof(VersionServer)]; set => this[nameof(VersionServer)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string VersionLocal { get => (string)this[nameof(VersionLocal)]; set => this[nameof(VersionLocal)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string LauncherVersion { get => (string)this[nameof(LauncherVersion)]; set => this[nameof(LauncherVersion)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string SimulatorVersion { get => (string)this[nameof(SimulatorVersion)]; set => this[nameof(SimulatorVersion)] = value; }

    /// <summary>
    /// These file counts share names with the static counters in GlobalVar, but nothing here links
    /// the two; values persist only if copied across explicitly.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("0")]
    public int FilesMissed { get => (int)this[nameof(FilesMissed)]; set => this[nameof(FilesMissed)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public int FilesToUpdate { get => (int)this[nameof(FilesToUpdate)]; set => this[nameof(FilesToUpdate)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public int FilesLocal { get => (int)this[nameof(FilesLocal)]; set => this[nameof(FilesLocal)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public int FilesOnServer { get => (int)this[nameof(FilesOnServer)]; set => this[nameof(FilesOnServer)] = value; }
}
