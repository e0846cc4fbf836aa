// Stand-in for the update library's string resources (FenleNex.Win.SharedDependencies.UpdateController.Localization):
// the texts its update dialog shows, in plain English.
namespace FenleNex.Win.SharedDependencies.UpdateController.Localization;

public static class Localized
{
    public static string UpdateAvailable => "A new version of {0} is available";
    public static string ErrorGeneralError => "Something went wrong";
    public static string CannotDownloadAppcast => "Could not check for updates. Please make sure you are connected to the internet and try again later. If the problem persists, please download the latest version of {0} from our website.";
    public static string CheckingUpdates => "Checking for updates…";
    public static string UnknownInstallerFormatMessage => "The update {0} has an installer format that cannot be run.";
    public static string VersionIsUpToDateTitle => "You're up to date!";
    public static string VersionIsUpToDate => "{0} {1} is currently the newest version available.";
    public static string UpdateDescription => "{0} {1} is now available. You have {2}. Would you like to download it now?";
    public static string AlertCancel => "Cancel";
    public static string AlertOk => "OK";
    public static string DownloadUpdate => "Download Update";
    public static string InstallUpdate => "Install and Relaunch";
    public static string RemindMeLater => "Remind Me Later";
}
