// Stand-in's own host hook: it has no counterpart in RhinoCommon (whose Rhino.UI members the
// project does not call). The host stand-in (Rhino.exe) and tests use it to make documents, load
// the plug-in, run commands and feed the command-line lines that getters read.
using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Forms;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace Rhino.UI;

public static class StandInHost
{
    private static readonly Dictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<PlugIn> PlugIns = new();
    private static BlockingCollection<string?>? _consoleLines;
    private static bool _endOfInput;

    /// <summary>
    /// The command line: returns the next line, or null at the end of input. By default it reads standard
    /// input on a background thread and keeps the WinForms message loop running while it waits. Tests set
    /// their own source, e.g. a queue's Dequeue.
    /// </summary>
    public static Func<string?> ReadLine { get; set; } = ReadConsoleLine;

    /// <summary>A new millimetre document with the layer "Default"; it becomes RhinoDoc.ActiveDoc.</summary>
    public static RhinoDoc NewDocument()
    {
        var doc = new RhinoDoc();
        doc.Layers.Add(new Layer { Name = "Default" });
        return RhinoDoc.ActiveDoc = doc;
    }

    /// <summary>Opens a JSON document file; it becomes RhinoDoc.ActiveDoc and takes the file's name.</summary>
    public static RhinoDoc OpenDocument(string path)
    {
        var doc = new RhinoDoc { Name = Path.GetFileName(path) };
        DocumentFile.Read(doc, File.ReadAllText(path), import: false);
        return RhinoDoc.ActiveDoc = doc;
    }

    /// <summary>Writes the whole document to a JSON document file, which then names it.</summary>
    public static void SaveDocument(RhinoDoc doc, string path)
    {
        File.WriteAllText(path, DocumentFile.Write(doc, selectedOnly: false));
        doc.Name = Path.GetFileName(path);
    }

    /// <summary>
    /// Loads a plug-in assembly the way Rhino loads a .rhp: creates its PlugIn subclass, runs OnLoad and,
    /// when that succeeds, registers every Command subclass by EnglishName.
    /// </summary>
    public static LoadReturnCode LoadPlugIn(string assemblyPath, out string errorMessage)
    {
        var types = Assembly.LoadFrom(assemblyPath).GetTypes().Where(type => !type.IsAbstract).ToList();
        var plugIn = (PlugIn)Activator.CreateInstance(types.Single(type => typeof(PlugIn).IsAssignableFrom(type)))!;
        errorMessage = "";
        var code = plugIn.Load(ref errorMessage);
        if (code != LoadReturnCode.Success)
            return code;

        PlugIns.Add(plugIn);
        foreach (var type in types.Where(type => typeof(Command).IsAssignableFrom(type)))
        {
            var command = (Command)Activator.CreateInstance(type)!;
            Commands[command.EnglishName] = command;
        }
        return code;
    }

    /// <summary>Runs a registered command on the active document; null when no command has that name.</summary>
    public static Result? RunCommand(string englishName) =>
        Commands.TryGetValue(englishName, out var command) ? command.Run(RhinoDoc.ActiveDoc!) : null;

    /// <summary>Runs OnShutdown of every loaded plug-in.</summary>
    public static void ShutDown()
    {
        PlugIns.ForEach(plugIn => plugIn.Shutdown());
        PlugIns.Clear();
        Commands.Clear();
    }

    internal static string? NextLine(string prompt)
    {
        RhinoApp.WriteLine(prompt + ":");
        return ReadLine();
    }

    /// <summary>
    /// Takes the next standard input line without waiting: false while none has arrived; the line is
    /// null at the end of input. The host's message loop polls it between commands.
    /// </summary>
    public static bool TryReadConsoleLine(out string? line)
    {
        line = null;
        if (_endOfInput)
            return true;

        if (_consoleLines is null)
        {
            var lines = _consoleLines = new BlockingCollection<string?>();
            new Thread(() =>
            {
                string? next;
                while ((next = Console.In.ReadLine()) is not null)
                    lines.Add(next);
                lines.Add(null);
            }) { IsBackground = true }.Start();
        }

        if (!_consoleLines.TryTake(out line))
            return false;
        _endOfInput = line is null;
        return true;
    }

    private static string? ReadConsoleLine()
    {
        string? next;
        // Open windows keep working while a getter waits on the command line.
        while (!TryReadConsoleLine(out next))
        {
            if (Application.OpenForms.Count > 0)
                Application.DoEvents();
            Thread.Sleep(10);
        }
        return next;
    }
}
