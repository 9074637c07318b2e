using Rhino;
using Rhino.DocObjects.Tables;

namespace RhinoLaminateDesigner.Services;

/// <summary>
/// Keeps the coverage header text in part tables readable when a zone layer's colour changes.
/// </summary>
internal static class CoverageHeaderContrastMonitor
{
    public static void Start() => RhinoDoc.LayerTableEvent += OnLayerTableEvent;

    public static void Stop() => RhinoDoc.LayerTableEvent -= OnLayerTableEvent;

    private static void OnLayerTableEvent(object? sender, LayerTableEventArgs args)
    {
        if (args.EventType == LayerTableEventType.Modified
            && args.OldState is { } before
            && args.NewState is { } after
            && before.Color != after.Color)
            new PartLaminateTableGeometryService().RefreshCoverageHeaderContrast(args.Document);
    }
}
