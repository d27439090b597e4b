using System.Text.Json;

using SelfUpdate.Licensing;
namespace SelfUpdate.Updater;

/// <summary>
/// Sursele de date ale mediului, abstractizate pentru teste.
/// </summary>
public interface IEnvironmentProbe
{
    /// <summary>null = ediția lipsește sau e malformată.</summary>
    (string kind, string[] features)? Edition();
    bool FileExists(string path);
    bool DirectoryWritable(string path);
}
