using Rhino;
using Rhino.DocObjects;
using Rhino.UI;
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;

namespace BelvaTra.Tests;

/// <summary>
/// Joins the plug-in as the host stand-in does: a document opened from a document file, the
/// command line fed from a queue, and the trial started in the temporary storage root.
/// </summary>
internal static class Plugin
{
    public const string HullDocument = """
        {
          "units": "Millimeters",
          "layers": [
            { "name": "Default" },
            { "name": "Vessel" },
            { "name": "Hull", "parent": "Vessel" },
            { "name": "Bottom", "parent": "Vessel::Hull", "color": "#4080FF" },
            { "name": "Topsides", "parent": "Vessel::Hull", "color": "#FF8040" }
          ],
          "objects": [
            { "layer": "Vessel::Hull::Bottom",
              "geometry": { "type": "brep", "faces": [ [ [0, 0, 0], [4000, 0, 0], [4000, 2500, 0], [0, 2500, 0] ] ] } },
            { "layer": "Vessel::Hull::Topsides",
              "geometry": { "type": "brep", "faces": [ [ [0, 0, 0], [4000, 0, 0], [4000, 0, 1000], [0, 0, 1000] ] ] } }
          ]
        }
        """;

    public static readonly Queue<string> CommandLine = new();

    static Plugin()
    {
        StandInHost.ReadLine = () => CommandLine.Count > 0 ? CommandLine.Dequeue() : null;
    }

    public static RhinoDoc Open(string json = HullDocument)
    {
        CommandLine.Clear();
        var path = Path.Combine(TestStorage.Home, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, json);
        return StandInHost.OpenDocument(path);
    }

    public static void StartTrial() => Assert.True(LicensingService.Instance.StartTrial().Success);

    public static Layer LayerAt(RhinoDoc doc, string fullPath) => doc.Layers[doc.Layers.FindByFullPath(fullPath, -1)];

    /// <summary>
    /// The part "Hull" built from its layer as the setup wizard does, with one ply of the library's
    /// DBC-400 over every zone, stored in the document.
    /// </summary>
    public static MouldedPart AddHullPart(RhinoDoc doc)
    {
        var part = new SetupWizardService().BuildPartFromLayer(doc, LayerAt(doc, "Vessel::Hull"), null);
        part.Layers.Add(new LaminateLayer
        {
            Sequence = 1,
            MaterialName = "DBC-400",
            Process = LaminateProcess.Hand,
            CoverageZoneIds = part.Zones.Where(zone => !zone.IsGroup).Select(zone => zone.Id).ToList()
        });
        var project = new ProjectStore().Load(doc);
        project.Parts.Add(part);
        new ProjectStore().Save(doc, project);
        return part;
    }


    /// <summary>The texts of every report or part table block placed in the document.</summary>
    public static List<string> TableTexts(RhinoDoc doc) => doc.Objects.GetObjectList(ObjectType.InstanceReference)
        .OfType<InstanceObject>()
        .SelectMany(instance => instance.InstanceDefinition.GetObjects())
        .Select(obj => obj.Geometry).OfType<Rhino.Geometry.TextEntity>().Select(text => text.PlainText).ToList();
}
