using Microsoft.Extensions.Hosting;

namespace DalriNex.MiveRen.JobCode;

/// <summary>
/// Process-wide application metadata, reached only through Instance because the constructor is
/// private.
/// </summary>
public class AppInfos
{
    private AppInfos()
    {

    }

    /// <summary>
    /// Instance singleton
    /// </summary>
    public static AppInfos Instance = new AppInfos();
    /// <summary>
    /// Version majeur de l'application.
    /// </summary>
    public int VersionMajor = 0;
    /// <summary>
    /// Version mineur de l'application.
    /// </summary>
    public int VersionMinor = 0;
    /// <summary>
    /// Nom de l'application
    /// </summary>
    public string Name = "<app name>";
    /// <summary>
    /// Description de l'application
    /// </summary>
    public string Description = "<app description>";
    /// <summary>
    /// Version de "patch" de l'application.
    /// </summary>
    public int VersionPatch = 1;
    /// <summary>
    /// Chemin relatif vers la config du serveur par rapport au fichier appsettings.."
    /// </summary>
    public string AppSettingsPath = "/../config";
    /// <summary>
    /// Built as major.minor.patch, so the defaults give "0.0.1".
    /// </summary>
    public string Version { get => $"{VersionMajor}.{VersionMinor}.{VersionPatch}"; }
}
