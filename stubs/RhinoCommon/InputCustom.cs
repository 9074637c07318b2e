// Stand-in for RhinoCommon (the API of Rhino 8): the getter classes the plug-in calls. Answers are
// command-line lines (see Rhino.Input.RhinoGet): "x,y,z" for a point, a number, a text; for an
// object getter an empty line takes the objects already selected and other lines list object ids.
using System.Globalization;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace Rhino.Input.Custom;

public abstract class GetBaseClass : IDisposable
{
    private string _prompt = "";
    private bool _acceptNothing;
    private protected GetResult _result = GetResult.Cancel;

    /// <summary>Rhino's getters hold native memory; this one holds nothing to release.</summary>
    public void Dispose()
    {
    }

    public void SetCommandPrompt(string prompt) => _prompt = prompt;

    public void AcceptNothing(bool enable) => _acceptNothing = enable;

    public Result CommandResult() => _result switch
    {
        GetResult.Cancel => Result.Cancel,
        GetResult.Nothing => Result.Nothing,
        _ => Result.Success
    };

    /// <summary>Asks until accept returns true for a line; the empty line and end of input end the question.</summary>
    private protected GetResult Ask(GetResult success, Func<string, bool> accept, GetResult empty = GetResult.Nothing)
    {
        while (true)
        {
            var line = StandInHost.NextLine(_prompt)?.Trim();
            if (line is null)
                return _result = GetResult.Cancel;
            if (line.Length == 0)
                return _result = empty == GetResult.Nothing && !_acceptNothing ? GetResult.Cancel : empty;
            if (accept(line))
                return _result = success;
            RhinoApp.WriteLine($"Unreadable answer \"{line}\".");
        }
    }
}

public sealed class GetString : GetBaseClass
{
    private string _text = "";

    public GetResult Get() => Ask(GetResult.String, line =>
    {
        _text = line;
        return true;
    });

    public string StringResult() => _text;
}

public sealed class GetNumber : GetBaseClass
{
    private double _number;

    public GetResult Get() => Ask(GetResult.Number, line => double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out _number));

    public double Number() => _number;
}

public sealed class GetPoint : GetBaseClass
{
    private Point3d _point;

    /// <summary>Reads "x,y,z" (or "x,y" on the construction plane).</summary>
    public GetResult Get() => Ask(GetResult.Point, line =>
    {
        var values = line.Split(',').Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN).ToArray();
        if (values.Length is < 2 or > 3 || values.Any(double.IsNaN))
            return false;

        _point = new Point3d(values[0], values[1], values.Length == 3 ? values[2] : 0);
        return true;
    });

    public Point3d Point() => _point;
}

public sealed class GetObject : GetBaseClass
{
    private bool _preSelect = true;
    private RhinoObject[] _objects = Array.Empty<RhinoObject>();

    public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
    public bool GroupSelect { get; set; }
    public bool SubObjectSelect { get; set; }

    public void EnablePreSelect(bool allowSelectionPreview, bool allowDeselectionPreview) => _preSelect = allowSelectionPreview;

    /// <summary>Picking after the prompt is typing object ids, which is always possible here.</summary>
    public void EnablePostSelect(bool enable)
    {
    }

    /// <summary>
    /// An empty line takes the selected objects that pass the filter (with pre-selection enabled); a line
    /// of object ids (spaces or commas between) selects and takes those. Fewer than minimumNumber is a cancel.
    /// </summary>
    public GetResult GetMultiple(int minimumNumber, int maximumNumber)
    {
        var doc = RhinoDoc.ActiveDoc!;
        RhinoObject[] Matching(IEnumerable<RhinoObject> objects) => objects.Where(obj => (obj.ObjectType & GeometryFilter) != 0).ToArray();
        RhinoObject[]? picked = null;
        var result = Ask(GetResult.Object, line =>
        {
            var found = line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => Guid.TryParse(part, out var id) ? doc.Objects.FindId(id) : null).ToArray();
            if (found.Any(obj => obj is null))
                return false;

            picked = Matching(found!);
            doc.Objects.Select(picked.Select(obj => obj.Id), true);
            return true;
        }, GetResult.Object);
        _objects = picked ?? (_preSelect ? Matching(doc.Objects.GetSelectedObjects(false, false)) : Array.Empty<RhinoObject>());
        return _result = result == GetResult.Object && _objects.Length < Math.Max(1, minimumNumber) ? GetResult.Cancel : result;
    }

    public ObjRef[] Objects() => _objects.Select(obj => new ObjRef(obj)).ToArray();
}
