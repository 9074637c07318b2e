using Rhino;
using Rhino.DocObjects;

namespace RhinoLaminateDesigner.Services;

/// <summary>
/// Tables, sheet borders, labels and title blocks the plug-in draws go on the top-level layer
/// named "Default".
/// </summary>
internal static class GeneratedGeometryLayer
{
    private const string LayerName = "Default";

    /// <summary>
    /// A missing or deleted layer is made again.
    /// </summary>
    public static int GetOrCreateDefault(RhinoDoc doc)
    {
        var layer = doc.Layers.FirstOrDefault(item =>
            !item.IsDeleted && item.ParentLayerId == Guid.Empty && item.Name == LayerName);
        return layer?.Index ?? doc.Layers.Add(new Layer { Name = LayerName });
    }
}
