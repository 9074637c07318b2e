// Stand-in for RhinoCommon (the API of Rhino 8): the in-memory document, the command-line output,
// units and undo records as the plug-in calls them. Document files are the JSON of README.md.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;

namespace Rhino;

public enum UnitSystem
{
    Millimeters,
    Centimeters,
    Meters,
    Inches,
    Feet
}

public static class RhinoMath
{
    /// <summary>The factor that turns a length in one unit into the other: millimetres to metres is 0.001.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to) => Meters(from) / Meters(to);

    private static double Meters(UnitSystem unit) => unit switch
    {
        UnitSystem.Millimeters => 0.001,
        UnitSystem.Centimeters => 0.01,
        UnitSystem.Inches => 0.0254,
        UnitSystem.Feet => 0.3048,
        _ => 1.0
    };
}

public static class RhinoApp
{
    /// <summary>The command line is standard output.</summary>
    public static void WriteLine(string message) => Console.WriteLine(message);
}

public sealed class RhinoDoc
{
    private readonly Stack<string> _undoStates = new();
    private (uint Id, string State)? _openUndoRecord;
    private uint _lastUndoId;

    internal RhinoDoc()
    {
        Layers = new LayerTable(this);
        Objects = new ObjectTable(this);
        Views = new ViewTable(this);
    }

    public static RhinoDoc? ActiveDoc { get; internal set; }
    public static event EventHandler<LayerTableEventArgs>? LayerTableEvent;

    /// <summary>The document file's name, empty for a new document.</summary>
    public string Name { get; internal set; } = "";
    public UnitSystem ModelUnitSystem { get; set; }
    public double ModelAbsoluteTolerance => 0.001;
    public LayerTable Layers { get; }
    public ObjectTable Objects { get; }
    public InstanceDefinitionTable InstanceDefinitions { get; } = new();
    public HatchPatternTable HatchPatterns { get; } = new();
    public StringTable Strings { get; } = new();
    public ViewTable Views { get; }

    /// <summary>
    /// Adds a document file's layers (merged by full path), block definitions (a name already here keeps
    /// the definition here) and objects (new ids where an id is taken). False when the file is missing or
    /// not a document file.
    /// </summary>
    public bool Import(string file)
    {
        if (!File.Exists(file))
            return false;

        try
        {
            DocumentFile.Read(this, File.ReadAllText(file), import: true);
            return true;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>Writes the document file; only the selected objects (and the blocks they use) when the options say so.</summary>
    public bool Write3dmFile(string path, FileWriteOptions options)
    {
        File.WriteAllText(path, DocumentFile.Write(this, options.WriteSelectedObjectsOnly));
        return true;
    }

    /// <summary>Records the document as it is now; 0 while another record is open.</summary>
    public uint BeginUndoRecord(string description)
    {
        if (_openUndoRecord is not null)
            return 0;

        _openUndoRecord = (++_lastUndoId, DocumentFile.Write(this, selectedOnly: false));
        return _lastUndoId;
    }

    public bool EndUndoRecord(uint undoRecordSerialNumber)
    {
        if (_openUndoRecord?.Id != undoRecordSerialNumber)
            return false;

        _undoStates.Push(_openUndoRecord.Value.State);
        _openUndoRecord = null;
        return true;
    }

    /// <summary>Puts the document back as it was when the last ended record began. Objects handed out before are stale.</summary>
    public bool Undo()
    {
        if (_undoStates.Count == 0)
            return false;

        DocumentFile.Read(this, _undoStates.Pop(), import: false);
        return true;
    }

    internal static void RaiseLayerTableEvent(LayerTableEventArgs args) => LayerTableEvent?.Invoke(null, args);

    internal void Clear()
    {
        Layers.Items.ForEach(layer => layer.IsDeleted = true);
        Layers.Items.Clear();
        Layers.CurrentLayerIndex = 0;
        Objects.Items.Clear();
        InstanceDefinitions.Items.ForEach(definition => definition.IsDeleted = true);
        InstanceDefinitions.Items.Clear();
        Views.Pages.Clear();
        Strings.Values.Clear();
    }
}
