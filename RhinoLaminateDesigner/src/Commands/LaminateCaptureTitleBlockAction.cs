/*
 * Captures a named title block from the document into a file and registers it in the plugin
 * options. The name comes from a value pending with the coordinator or, failing that, a
 * command-line prompt, and duplicates are rejected ignoring case. Every exit, including unexpected
 * exceptions, notifies the coordinator, passing the new id only on success.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;

namespace RhinoLaminateDesigner.Commands;

public static class LaminateCaptureTitleBlockAction
{
    public static Result Run(RhinoDoc doc)
    {
        try
        {
            return RunCapture(doc);
        }
        catch (Exception exception)
        {
            // Prints both the short message and the full stack trace, then still notifies the
            // coordinator so listeners learn the capture ended.
            RhinoApp.WriteLine("Title block capture failed unexpectedly:\n" + exception.Message);
            RhinoApp.WriteLine(exception.ToString());
            TitleBlockCaptureCoordinator.NotifyTitleBlocksChanged();
            return Result.Failure;
        }
    }

    private static Result RunCapture(RhinoDoc doc)
    {
        if (!TitleBlockCaptureCoordinator.TryTakePendingName(out var name)
            && (RhinoGet.GetString("Title block name", true, ref name) != Result.Success
                || string.IsNullOrWhiteSpace(name)))
        {
            TitleBlockCaptureCoordinator.NotifyTitleBlocksChanged();
            return Result.Cancel;
        }

        name = name.Trim();
        var store = new PluginOptionsStore();
        var options = store.Load();
        if (options.TitleBlocks.Any(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            RhinoApp.WriteLine($"A title block named \"{name}\" already exists.");
            TitleBlockCaptureCoordinator.NotifyTitleBlocksChanged();
            return Result.Cancel;
        }

        var definition = new TitleBlockDefinition
        {
            Id = Guid.NewGuid(),
            Name = name
        };
        // The file name, derived from the new id, is set before the capture path is built from the
        // definition.
        definition.FileName = store.NewTitleBlockFileName(definition.Id);

        var capture = new TitleBlockService().CaptureTitleBlock(doc, store.TitleBlockPath(definition));
        if (capture.WasCancelled)
        {
            RhinoApp.WriteLine("Title block capture cancelled.");
            TitleBlockCaptureCoordinator.NotifyTitleBlocksChanged();
            return Result.Cancel;
        }
        if (!capture.Success)
        {
            RhinoApp.WriteLine(capture.Message);
            TitleBlockCaptureCoordinator.NotifyTitleBlocksChanged();
            return Result.Failure;
        }

        // The definition is added and saved only after a successful capture, so cancelled or
        // failed captures leave the stored options unchanged.
        options.TitleBlocks.Add(definition);
        store.Save(options);
        RhinoApp.WriteLine($"Saved title block \"{definition.Name}\" with {capture.ObjectCount} objects.");
        TitleBlockCaptureCoordinator.NotifyTitleBlocksChanged(definition.Id);
        return Result.Success;
    }
}
