/*
 * Finds the UI assembly beside the plugin's own DLL and calls static methods on a named bridge
 * type through reflection. Every public entry point goes through Invoke, which writes any failure
 * to the Rhino command line and returns null instead of throwing.
 */
using System.Reflection;
using Rhino;
using Rhino.Commands;

namespace RhinoLaminateDesigner.Services;

internal static class UiAssemblyBridge
{
    private const string UiAssemblyName = "BelvaTra.UI";
    private const string BridgeTypeName = "RhinoLaminateDesigner.UI.UiCommandBridge";

    public static void ShowDesignerWindow() => Invoke("ShowDesignerWindow");

    public static void CloseDesignerWindow() => Invoke("CloseDesignerWindow");

    public static Rhino.Commands.Result RunSetupWizard(RhinoDoc doc)
    {
        // A null return from a failed call, or any non-Result value, becomes Failure.
        return Invoke("RunSetupWizard", doc) is Rhino.Commands.Result result
            ? result
            : Rhino.Commands.Result.Failure;
    }

    private static object? Invoke(string methodName, params object?[] args)
    {
        try
        {
            var bridge = LoadBridgeType();
            var method = bridge.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static)
                         ?? throw new MissingMethodException(BridgeTypeName, methodName);
            return method.Invoke(null, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Reflection wraps exceptions thrown by the target method, so the inner exception is
            // logged to show the real message and stack.
            RhinoApp.WriteLine($"BelvaTra UI failed: {ex.InnerException.Message}");
            RhinoApp.WriteLine(ex.InnerException.ToString());
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"BelvaTra UI failed: {ex.Message}");
            RhinoApp.WriteLine(ex.ToString());
        }

        return null;
    }

    private static System.Type LoadBridgeType()
    {
        var outputDirectory = Path.GetDirectoryName(typeof(UiAssemblyBridge).Assembly.Location)
            ?? AppContext.BaseDirectory;
        var uiAssemblyPath = Path.Combine(outputDirectory, "BelvaTra.UI.dll");
        if (!File.Exists(uiAssemblyPath))
            throw new FileNotFoundException("Unable to find BelvaTra.UI.dll beside the Rhino plugin.", uiAssemblyPath);

        // An assembly with the same simple name that is already loaded is reused instead of
        // loading a second copy. The file check above still runs first, so a missing DLL fails
        // even then.
        var uiAssembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(assembly => assembly.GetName().Name == UiAssemblyName)
            ?? Assembly.LoadFrom(uiAssemblyPath);

        // Passing true makes GetType throw when the type is absent; Invoke catches and logs that
        // exception.
        return uiAssembly.GetType(BridgeTypeName, true)!;
    }
}
