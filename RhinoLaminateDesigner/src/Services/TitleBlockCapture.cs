/*
 * Result records for a setup wizard and for title-block capture, plus a static coordinator that
 * holds one pending title-block name between calls and raises a change event. Begin stores the
 * name, and TryTakePendingName consumes it once.
 */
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
        // A null name throws here because Trim is called on it, and a later Begin overwrites any
        // name not yet taken.
        _pendingName = name.Trim();
    }

    /// <summary>
    /// Every call clears the pending name, so a second call returns false until Begin runs again; a
    /// blank or whitespace-only name also returns false.
    /// </summary>
    public static bool TryTakePendingName(out string name)
    {
        name = _pendingName ?? string.Empty;
        _pendingName = null;
        return !string.IsNullOrWhiteSpace(name);
    }

    public static void NotifyTitleBlocksChanged(Guid? selectedId = null)
    {
        TitleBlocksChanged?.Invoke(selectedId);
    }
}

public sealed record TitleBlockCaptureResult(
    bool Success,
    bool WasCancelled,
    int ObjectCount,
    string Message)
{
    public static TitleBlockCaptureResult Saved(int objectCount) => new(true, false, objectCount, string.Empty);
    public static TitleBlockCaptureResult Cancelled() => new(false, true, 0, string.Empty);
    public static TitleBlockCaptureResult Failed(string message) => new(false, false, 0, message);
}
