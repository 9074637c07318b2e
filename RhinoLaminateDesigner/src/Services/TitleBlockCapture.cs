using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;

namespace RhinoLaminateDesigner.Services;

public sealed record SetupWizardResult
{
    public bool Cancelled { get; set; }
    public int CreatedParts { get; set; }
    public int UpdatedParts { get; set; }
    public int SkippedParts { get; set; }
}

public static class TitleBlockCaptureCoordinator
{
    private static string? _pendingName;

    public static event Action<Guid?>? TitleBlocksChanged;

    public static void Begin(string name)
    {
        // A null name throws here. The stored name is trimmed.
        _pendingName = name.Trim();
    }

    /// <summary>
    /// Consumes the pending name whether or not it is usable, so a second call returns false until
    /// Begin runs again. A whitespace-only name also returns false.
    /// </summary>
    public static bool TryTakePendingName(out string name)
    {
        name = _pendingName ?? string.Empty;
        _pendingName = null;
        return !string.IsNullOrWhiteSpace(name);
    }

    public static void NotifyTitleBlocksChanged(Guid? selectedId = null)
    {
        // With no subscribers this does nothing.
        TitleBlocksChanged?.Invoke(selectedId);
    }
}
