using System.IO;
using System.Text.Json;
using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.Services;

/// <summary>
/// Plug-in options are stored as JSON under the storage root, and captured title blocks as files
/// in a folder beside them.
/// </summary>
public sealed class PluginOptionsStore
{
    private const string OptionsFileName = "options.json";
    private const string TitleBlockFolderName = "TitleBlocks";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private static string OptionsPath => Path.Combine(AppStoragePaths.RootFolder, OptionsFileName);

    /// <summary>
    /// Without an options file the defaults are returned; nothing is written until Save.
    /// </summary>
    public PluginOptions Load()
    {
        AppStoragePaths.CopyLegacyFileIfMissing(OptionsFileName);
        if (!File.Exists(OptionsPath))
            return new PluginOptions();

        return JsonSerializer.Deserialize<PluginOptions>(File.ReadAllText(OptionsPath), JsonOptions) ?? new PluginOptions();
    }

    public void Save(PluginOptions options)
    {
        Directory.CreateDirectory(AppStoragePaths.RootFolder);
        File.WriteAllText(OptionsPath, JsonSerializer.Serialize(options, JsonOptions));
    }

    /// <summary>
    /// Title blocks saved under the legacy folder are copied over first, so old definitions still
    /// find their files.
    /// </summary>
    public string TitleBlockPath(TitleBlockDefinition definition)
    {
        AppStoragePaths.CopyLegacyDirectoryIfMissing(TitleBlockFolderName);
        return Path.Combine(AppStoragePaths.RootFolder, TitleBlockFolderName, definition.FileName);
    }

    public string NewTitleBlockFileName(Guid id) => $"{id:N}.3dm";
}
