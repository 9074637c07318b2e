namespace RhinoLaminateDesigner.Services;

internal static class AppStoragePaths
{
    private const string CurrentFolderName = "BelvaTra";
    private const string LegacyFolderName = "RhinoLaminateDesigner";

    public static string RootFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        CurrentFolderName);

    public static string LegacyRootFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        LegacyFolderName);

    /// <summary>
    /// Never overwrites. It copies only when the current file is absent and the legacy file exists.
    /// </summary>
    public static void CopyLegacyFileIfMissing(string fileName)
    {
        string legacyPath = Path.Combine(LegacyRootFolder, fileName);
        string currentPath = Path.Combine(RootFolder, fileName);
        if (File.Exists(currentPath) || !File.Exists(legacyPath))
            return;

        Directory.CreateDirectory(RootFolder);
        File.Copy(legacyPath, currentPath);
    }

    /// <summary>
    /// Merges on every call. Files already present in the current tree are kept, and legacy files
    /// still missing there are copied.
    /// </summary>
    public static void CopyLegacyDirectoryIfMissing(string folderName)
    {
        string legacyPath = Path.Combine(LegacyRootFolder, folderName);
        string currentPath = Path.Combine(RootFolder, folderName);
        if (!Directory.Exists(legacyPath))
            return;

        CopyDirectory(legacyPath, currentPath);
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.GetFiles(source))
        {
            string target = Path.Combine(destination, Path.GetFileName(file));
            // Skipping existing targets keeps File.Copy, which does not overwrite, from throwing.
            if (!File.Exists(target))
                File.Copy(file, target);
        }

        foreach (string directory in Directory.GetDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
        }
    }
}
