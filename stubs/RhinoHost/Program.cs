// Stand-in for the Rhino host program (Rhino.exe): opens a JSON document file (or a new millimetre
// document), loads BelvaTra.dll beside it the way Rhino loads a .rhp and reads Rhino's command line
// from standard input. See README.md.
using Rhino;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.UI;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RhinoHost;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Length > 0)
            StandInHost.OpenDocument(args[0]);
        else
            StandInHost.NewDocument();
        RhinoApp.WriteLine("Document: " + (args.Length > 0 ? args[0] : "new, millimetres"));

        try
        {
            var code = StandInHost.LoadPlugIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelvaTra.dll"), out var error);
            RhinoApp.WriteLine(code == LoadReturnCode.Success ? "BelvaTra loaded." : "BelvaTra did not load: " + error);
        }
        catch (Exception exception)
        {
            RhinoApp.WriteLine("BelvaTra did not load: " + exception.Message);
        }

        // The message loop runs on the main thread; between commands a timer takes the next command
        // line. A command that asks for something reads its answer from the same input.
        var commandLine = new System.Windows.Forms.Timer { Interval = 20 };
        var running = false;
        commandLine.Tick += (_, _) =>
        {
            if (running || !StandInHost.TryReadConsoleLine(out var line))
                return;
            running = true;
            try
            {
                if (!Execute(line?.Trim()))
                {
                    commandLine.Stop();
                    Application.ExitThread();
                }
            }
            finally
            {
                running = false;
            }
        };
        commandLine.Start();
        Application.Run();
        StandInHost.ShutDown();
    }

    /// <summary>Runs one command line; false at Exit or the end of input.</summary>
    private static bool Execute(string? line)
    {
        if (line is null)
            return false;
        if (line.Length == 0)
            return true;

        RhinoApp.WriteLine("Command: " + line);
        if (line.Equals("Exit", StringComparison.OrdinalIgnoreCase))
            return false;

        var space = line.IndexOf(' ');
        var name = space < 0 ? line : line.Substring(0, space);
        var argument = space < 0 ? "" : line.Substring(space + 1).Trim();
        try
        {
            Run(RhinoDoc.ActiveDoc!, name, argument);
        }
        catch (Exception exception)
        {
            RhinoApp.WriteLine(exception.ToString());
        }
        return true;
    }

    private static void Run(RhinoDoc doc, string name, string argument)
    {
        switch (name.ToLowerInvariant())
        {
            case "sellayer":
                var index = doc.Layers.FindByFullPath(argument, -1);
                var ids = doc.Objects.GetObjectList(ObjectType.AnyObject).Where(obj => obj.Attributes.LayerIndex == index).Select(obj => obj.Id);
                RhinoApp.WriteLine(index < 0 ? $"No layer \"{argument}\"." : $"{doc.Objects.Select(ids, true)} object(s) selected.");
                break;
            case "layercolor":
                // The Layers panel's colour change: a copy of the layer with the new colour goes through Modify.
                var split = argument.LastIndexOf(' ');
                var path = split < 0 ? argument : argument.Substring(0, split).Trim();
                var hex = split < 0 ? "" : argument.Substring(split + 1);
                var layerIndex = doc.Layers.FindByFullPath(path, -1);
                if (layerIndex < 0)
                    RhinoApp.WriteLine($"No layer \"{path}\".");
                else if (hex.Length != 7 || hex[0] != '#' || !int.TryParse(hex.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
                    RhinoApp.WriteLine($"Not a colour: \"{hex}\" (#RRGGBB).");
                else
                {
                    var layer = new Layer();
                    layer.CopyAttributesFrom(doc.Layers[layerIndex]);
                    layer.Color = Color.FromArgb(rgb >> 16, (rgb >> 8) & 255, rgb & 255);
                    RhinoApp.WriteLine(doc.Layers.Modify(layer, layerIndex, false) ? $"{path} is now {hex}." : $"{path} was not changed.");
                }
                break;
            case "selnone":
                doc.Objects.UnselectAll();
                break;
            case "save":
                StandInHost.SaveDocument(doc, argument);
                RhinoApp.WriteLine("Saved " + argument);
                break;
            default:
                var result = StandInHost.RunCommand(name);
                RhinoApp.WriteLine(result is null ? $"Unknown command: {name}" : $"{name}: {result}");
                break;
        }
    }
}
