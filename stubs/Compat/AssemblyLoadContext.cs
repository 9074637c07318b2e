// Stand-in for System.Runtime.Loader.AssemblyLoadContext (.NET Core), which net48 and Mono lack:
// only the default context, its Resolving event (raised from AppDomain.AssemblyResolve) and
// LoadFromAssemblyPath (Assembly.LoadFrom).
using System.Reflection;

namespace System.Runtime.Loader;

internal sealed class AssemblyLoadContext
{
    private Func<AssemblyLoadContext, AssemblyName, Assembly?>? _resolving;

    private AssemblyLoadContext()
    {
    }

    public static AssemblyLoadContext Default { get; } = new();

    public event Func<AssemblyLoadContext, AssemblyName, Assembly?>? Resolving
    {
        add
        {
            if (_resolving is null)
                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            _resolving += value;
        }
        remove => _resolving -= value;
    }

    /// <summary>
    /// A relative path is accepted here, as Assembly.LoadFrom takes one, whereas .NET's
    /// LoadFromAssemblyPath throws ArgumentException unless the path is absolute.
    /// </summary>
    public Assembly LoadFromAssemblyPath(string assemblyPath) => Assembly.LoadFrom(assemblyPath);

    private Assembly? OnAssemblyResolve(object? sender, ResolveEventArgs args)
    {
        if (_resolving is null)
            return null;

        var name = new AssemblyName(args.Name);
        foreach (Func<AssemblyLoadContext, AssemblyName, Assembly?> handler in _resolving.GetInvocationList())
        {
            if (handler(this, name) is { } assembly)
                return assembly;
        }

        return null;
    }
}
