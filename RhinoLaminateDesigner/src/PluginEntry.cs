using System.Runtime.CompilerServices;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Rhino.PlugIns;
using RhinoLaminateDesigner.Services;

namespace RhinoLaminateDesigner;

internal static class PluginLoadDiagnostics
{
    private static readonly object Lock = new();
    private static bool _resolverInstalled;

    /// <summary>
    /// Runs before any other code in this assembly, so the resolver is in place before a dependent
    /// assembly is first needed.
    /// </summary>
    [ModuleInitializer]
    public static void ModuleLoaded()
    {
        InstallLocalAssemblyResolver();
        Write("Assembly module loaded.");
    }

    private static void InstallLocalAssemblyResolver()
    {
        // Guards against installing the handlers twice, which would resolve and log each request
        // twice.
        if (_resolverInstalled)
            return;

        _resolverInstalled = true;
        // Both hooks are registered. If the first returns null, the second finds nothing either,
        // so a failed lookup adds no work.
        AssemblyLoadContext.Default.Resolving += ResolveFromPluginFolder;
        AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPluginFolder;
    }

    private static Assembly? ResolveFromPluginFolder(AssemblyLoadContext context, AssemblyName assemblyName)
    {
        string? assemblyPath = FindLocalAssembly(assemblyName);
        if (assemblyPath is null)
            return null;

        Write($"Resolving {assemblyName.Name} from {assemblyPath}");
        return context.LoadFromAssemblyPath(assemblyPath);
    }

    private static Assembly? ResolveFromPluginFolder(object? sender, ResolveEventArgs args)
    {
        string? assemblyPath = FindLocalAssembly(new AssemblyName(args.Name));
        if (assemblyPath is null)
            return null;

        Write($"Resolving {args.Name} from {assemblyPath}");
        return Assembly.LoadFrom(assemblyPath);
    }

    /// <summary>
    /// Matches only the simple name next to this plugin's DLL. Version, culture and public key
    /// token are ignored.
    /// </summary>
    private static string? FindLocalAssembly(AssemblyName assemblyName)
    {
        string? simpleName = assemblyName.Name;
        if (string.IsNullOrWhiteSpace(simpleName))
            return null;

        // Location is empty when the assembly was loaded from bytes. No folder then means no local
        // resolution.
        string? pluginFolder = Path.GetDirectoryName(typeof(PluginLoadDiagnostics).Assembly.Location);
        if (string.IsNullOrWhiteSpace(pluginFolder))
            return null;

        string assemblyPath = Path.Combine(pluginFolder, simpleName + ".dll");
        return File.Exists(assemblyPath) ? assemblyPath : null;
    }

    /// <summary>
    /// Appends are serialized inside this process. Any I/O failure is swallowed, so a message can
    /// be lost.
    /// </summary>
    public static void Write(string message)
    {
        try
        {
            lock (Lock)
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BelvaTra");
                Directory.CreateDirectory(folder);
                File.AppendAllText(
                    Path.Combine(folder, "load-log.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Diagnostics must never affect plugin loading.
        }
    }
}

[Guid("9B4E67B7-2F54-474F-8C1E-935FE2443B54")]
public sealed class RhinoLaminateDesignerPlugin : PlugIn
{
    /// <summary>
    /// Must stay equal to the Guid attribute on the class.
    /// </summary>
    public static readonly Guid PluginGuid = new("9B4E67B7-2F54-474F-8C1E-935FE2443B54");
    public static RhinoLaminateDesignerPlugin? Instance { get; private set; }

    public RhinoLaminateDesignerPlugin()
    {
        // Set by the constructor, so the most recently constructed instance wins.
        Instance = this;
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        PluginLoadDiagnostics.Write("OnLoad entered.");
        LicensingService.Instance.StartAutomaticValidation();
        CoverageHeaderContrastMonitor.Start();
        return LoadReturnCode.Success;
    }

    protected override void OnShutdown()
    {
        PluginLoadDiagnostics.Write("OnShutdown entered.");
        // Stops the services in reverse order of OnLoad, then closes the window.
        CoverageHeaderContrastMonitor.Stop();
        LicensingService.Instance.StopAutomaticValidation();
        UiAssemblyBridge.CloseDesignerWindow();
        base.OnShutdown();
    }

    public void ShowDesignerWindow()
    {
        PluginLoadDiagnostics.Write("ShowDesignerWindow entered.");
        UiAssemblyBridge.ShowDesignerWindow();
    }
}
