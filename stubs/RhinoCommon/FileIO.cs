// Stand-in for RhinoCommon (the API of Rhino 8): file write options, and the stand-in's replacement
// for the .3dm format, a plain JSON document file (described in README.md) that a user can write by
// hand. Layers are named by full path ("Vessel::Hull"), blocks by name, points are [x, y, z].
using System.Drawing;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO;

public sealed class FileWriteOptions : IDisposable
{
    public int FileVersion { get; set; }
    public bool SuppressDialogBoxes { get; set; }
    public bool SuppressAllInput { get; set; }
    public bool UpdateDocumentPath { get; set; }
    public bool WriteGeometryOnly { get; set; }
    public bool WriteSelectedObjectsOnly { get; set; }
    public bool WriteUserData { get; set; }

    /// <summary>
    /// This is empty here, whereas RhinoCommon's FileWriteOptions frees its native object on
    /// Dispose.
    /// </summary>
    public void Dispose()
    {
    }
}

internal static class DocumentFile
{
    private static readonly JsonDocumentOptions ReadOptions = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>The whole document, or only the selected objects with the layers and the blocks they use.</summary>
    internal static string Write(RhinoDoc doc, bool selectedOnly)
    {
        var objects = doc.Objects.Items.Where(obj => !selectedOnly || obj.Selected).ToList();
        var blocks = selectedOnly ? new List<InstanceDefinition>() : doc.InstanceDefinitions.Items.ToList();
        void Use(IEnumerable<RhinoObject> items)
        {
            foreach (var definition in items.OfType<InstanceObject>().Select(instance => instance.InstanceDefinition))
            {
                if (blocks.Contains(definition))
                    continue;

                blocks.Add(definition);
                Use(definition.Objects);
            }
        }
        Use(objects);

        var root = new JsonObject
        {
            ["units"] = doc.ModelUnitSystem.ToString(),
            ["currentLayer"] = doc.Layers.CurrentLayer.FullPath,
            ["layers"] = Array(doc.Layers.Items.Where(layer => !layer.IsDeleted).Select(LayerNode)),
            ["objects"] = Array(objects.Select(obj => ObjectNode(doc, obj))),
            ["blocks"] = Array(blocks.Select(block => new JsonObject
            {
                ["id"] = block.Id.ToString(),
                ["name"] = block.Name,
                ["description"] = block.Description,
                ["objects"] = Array(block.Objects.Select(obj => ObjectNode(doc, obj)))
            }))
        };
        if (!selectedOnly)
        {
            root["strings"] = new JsonObject(doc.Strings.Values.Select(pair => new KeyValuePair<string, JsonNode?>(pair.Key, pair.Value)));
            root["pages"] = Array(doc.Views.Pages.Select(page => new JsonObject
            {
                ["name"] = page.PageName,
                ["width"] = page.PageWidth,
                ["height"] = page.PageHeight,
                ["viewport"] = page.MainViewport.Id.ToString()
            }));
        }
        // Arrays of numbers (points, faces, transforms) go on one line; a line break never occurs inside a
        // JSON string, so text is left alone.
        return Regex.Replace(root.ToJsonString(WriteOptions), @"\[\s*\n[\s\d.Ee+,-]*\]", match => Regex.Replace(match.Value, @"\s+", "").Replace(",", ", "));
    }

    /// <summary>Replaces the document's content, or for an import adds to it (see RhinoDoc.Import).</summary>
    internal static void Read(RhinoDoc doc, string json, bool import)
    {
        var root = JsonNode.Parse(json, null, ReadOptions)?.AsObject() ?? throw new InvalidDataException("Empty document file.");
        if (!import)
        {
            doc.Clear();
            doc.ModelUnitSystem = Enum<UnitSystem>(root["units"]);
        }

        foreach (var node in Items(root["layers"]))
        {
            var name = Text(node["name"]);
            var parentPath = Text(node["parent"]);
            var parent = parentPath.Length == 0 ? -1 : doc.Layers.FindByFullPath(parentPath, -1);
            if (parentPath.Length > 0 && parent < 0)
                throw new InvalidDataException($"Layer '{name}': parent '{parentPath}' must be listed before it.");
            if (doc.Layers.FindByFullPath(parentPath.Length == 0 ? name : parentPath + "::" + name, -1) >= 0)
                continue;

            var layer = new Layer
            {
                Name = name,
                ParentLayerId = parent < 0 ? Guid.Empty : doc.Layers[parent].Id,
                Color = node["color"] is { } color ? ColorTranslator.FromHtml((string)color!) : Color.Black
            };
            foreach (var viewport in Items(node["hiddenIn"]))
                layer.SetPerViewportVisible(Id(viewport), false);
            if (doc.Layers.Add(layer, Id(node["id"])) < 0)
                throw new InvalidDataException($"Invalid layer name '{name}'.");
        }

        if (!import)
        {
            if (doc.Layers.Items.Count == 0)
                doc.Layers.Add(new Layer { Name = "Default" });
            doc.Layers.CurrentLayerIndex = Math.Max(0, doc.Layers.FindByFullPath(Text(root["currentLayer"]), 0));
            foreach (var pair in root["strings"]?.AsObject() ?? new JsonObject())
                doc.Strings.SetString(pair.Key, (string)pair.Value!);
            foreach (var page in Items(root["pages"]))
                doc.Views.Pages.Add(new RhinoPageView(doc, Text(page["name"]), (double)page["width"]!, (double)page["height"]!, Id(page["viewport"])));
        }

        // Block shells first, so instances can name any block, then their objects.
        var newBlocks = Items(root["blocks"])
            .Where(block => doc.InstanceDefinitions.Find(Text(block["name"])) is null)
            .Select(block => (Definition: doc.InstanceDefinitions.Create(Text(block["name"]), Text(block["description"]), Id(block["id"])), Node: block))
            .ToList();
        foreach (var (definition, node) in newBlocks)
            definition.Objects = Items(node["objects"]).Select(obj => ReadObject(doc, obj, true)).ToList();
        foreach (var node in Items(root["objects"]))
            doc.Objects.Items.Add(ReadObject(doc, node, false));
    }

    private static JsonObject LayerNode(Layer layer)
    {
        var node = new JsonObject { ["id"] = layer.Id.ToString(), ["name"] = layer.Name };
        if (layer.Table?.FindId(layer.ParentLayerId) is { } parent)
            node["parent"] = parent.FullPath;
        node["color"] = ColorTranslator.ToHtml(layer.Color);
        if (layer.HiddenIn.Any())
            node["hiddenIn"] = Array(layer.HiddenIn.Select(id => (JsonNode)id.ToString()));
        return node;
    }

    private static JsonObject ObjectNode(RhinoDoc doc, RhinoObject obj)
    {
        var attributes = obj.Attributes;
        var node = new JsonObject { ["id"] = obj.Id.ToString() };
        if (attributes.LayerIndex >= 0 && attributes.LayerIndex < doc.Layers.Items.Count)
            node["layer"] = doc.Layers[attributes.LayerIndex].FullPath;
        if (attributes.Name.Length > 0)
            node["name"] = attributes.Name;
        if (attributes.Space != ActiveSpace.ModelSpace)
            node["space"] = attributes.Space.ToString();
        if (attributes.ViewportId != Guid.Empty)
            node["viewport"] = attributes.ViewportId.ToString();
        if (attributes.ColorSource != ObjectColorSource.ColorFromLayer)
            node["colorSource"] = attributes.ColorSource.ToString();
        if (attributes.ObjectColor.ToArgb() != Color.Black.ToArgb())
            node["color"] = ColorTranslator.ToHtml(attributes.ObjectColor);
        if (attributes.PlotColorSource != ObjectPlotColorSource.PlotColorFromLayer)
            node["plotColorSource"] = attributes.PlotColorSource.ToString();
        if (attributes.PlotColor.ToArgb() != Color.Black.ToArgb())
            node["plotColor"] = ColorTranslator.ToHtml(attributes.PlotColor);
        if (attributes.DisplayOrder != 0)
            node["displayOrder"] = attributes.DisplayOrder;
        var strings = attributes.GetUserStrings();
        if (strings.Count > 0)
            node["userStrings"] = new JsonObject(strings.AllKeys.Select(key => new KeyValuePair<string, JsonNode?>(key!, strings[key])));
        node["geometry"] = GeometryNode(obj.Geometry);
        return node;
    }

    /// <summary>
    /// Only the listed types keep their kind. Any other geometry is written as a curve of its
    /// points and reads back as a Curve, whereas a .3dm file keeps the geometry type.
    /// </summary>
    private static JsonObject GeometryNode(GeometryBase geometry) => geometry switch
    {
        TextEntity text => new JsonObject
        {
            ["type"] = "text",
            ["text"] = text.PlainText,
            ["height"] = text.TextHeight,
            ["origin"] = Point(text.Plane.Origin),
            ["xAxis"] = Point(Point3d.Origin + text.Plane.XAxis),
            ["yAxis"] = Point(Point3d.Origin + text.Plane.YAxis),
            ["justification"] = text.Justification.ToString()
        },
        InstanceReferenceGeometry instance => new JsonObject
        {
            ["type"] = "instance",
            ["block"] = instance.Definition.Name,
            ["xform"] = Array(instance.Xform.Values.Select(value => (JsonNode)value))
        },
        DetailView detail => new JsonObject
        {
            ["type"] = "detail",
            ["corners"] = Points(detail.Pts),
            ["locked"] = detail.IsProjectionLocked,
            ["scale"] = detail.PageToModelRatio,
            ["viewport"] = new JsonObject
            {
                ["id"] = detail.Viewport.Id.ToString(),
                ["title"] = detail.Viewport.Name,
                ["direction"] = Point(Point3d.Origin + detail.Viewport.CameraDirection),
                ["up"] = Point(Point3d.Origin + detail.Viewport.CameraUp),
                ["target"] = Point(detail.Viewport.CameraTarget),
                ["parallel"] = detail.Viewport.IsParallelProjection,
                ["displayMode"] = detail.Viewport.DisplayMode.EnglishName
            }
        },
        Hatch hatch => new JsonObject { ["type"] = "hatch", ["points"] = Points(hatch.Pts), ["pattern"] = hatch.PatternIndex },
        Mesh mesh => new JsonObject
        {
            ["type"] = "mesh",
            ["vertices"] = Points(mesh.Pts),
            ["faces"] = Array(mesh.Faces.Select(face => (JsonNode)Array(face.Select(index => (JsonNode)index))))
        },
        Brep brep => new JsonObject
        {
            ["type"] = "brep",
            ["faces"] = Array(brep.Faces.Select(face => (JsonNode)Points(face.Select(index => brep.Pts[index]))))
        },
        _ => new JsonObject { ["type"] = "curve", ["points"] = Points(geometry.Pts) }
    };

    private static RhinoObject ReadObject(RhinoDoc doc, JsonNode node, bool definitionGeometry)
    {
        var layerPath = Text(node["layer"]);
        var layerIndex = layerPath.Length == 0 ? doc.Layers.CurrentLayerIndex : doc.Layers.FindByFullPath(layerPath, -1);
        if (layerIndex < 0)
            throw new InvalidDataException($"Unknown layer '{layerPath}'.");

        var attributes = new ObjectAttributes
        {
            LayerIndex = layerIndex,
            Name = Text(node["name"]),
            Space = Enum<ActiveSpace>(node["space"]),
            ViewportId = Id(node["viewport"]),
            ColorSource = Enum<ObjectColorSource>(node["colorSource"]),
            ObjectColor = node["color"] is { } color ? ColorTranslator.FromHtml((string)color!) : Color.Black,
            PlotColorSource = Enum<ObjectPlotColorSource>(node["plotColorSource"]),
            PlotColor = node["plotColor"] is { } plotColor ? ColorTranslator.FromHtml((string)plotColor!) : Color.Black,
            DisplayOrder = (int?)node["displayOrder"] ?? 0
        };
        foreach (var pair in node["userStrings"]?.AsObject() ?? new JsonObject())
            attributes.SetUserString(pair.Key, (string)pair.Value!);

        var id = Id(node["id"]);
        if (id == Guid.Empty || (!definitionGeometry && doc.Objects.FindId(id) is not null))
            id = Guid.NewGuid();
        var obj = RhinoObject.Create(ReadGeometry(doc, node["geometry"] ?? throw new InvalidDataException("An object has no geometry.")), attributes, id);
        obj.IsInstanceDefinitionGeometry = definitionGeometry;
        return obj;
    }

    private static GeometryBase ReadGeometry(RhinoDoc doc, JsonNode node)
    {
        var type = Text(node["type"]);
        switch (type)
        {
            // Each face is read with its own copies of its corners, so a point shared by faces
            // comes back once per face. Unlike a Rhino Brep, the faces keep no shared vertices or
            // edges.
            case "brep":
                var brep = new Brep();
                foreach (var face in Items(node["faces"]))
                {
                    var corners = Items(face).Select(ReadPoint).ToList();
                    brep.Faces.Add(Enumerable.Range(brep.Pts.Count, corners.Count).ToArray());
                    brep.Pts.AddRange(corners);
                }
                return brep;
            case "mesh":
                var mesh = new Mesh();
                mesh.Pts.AddRange(Items(node["vertices"]).Select(ReadPoint));
                mesh.Faces.AddRange(Items(node["faces"]).Select(face => Items(face).Select(index => (int)index).ToArray()));
                return mesh;
            case "curve":
                return new Curve(Items(node["points"]).Select(ReadPoint));
            case "hatch":
                return new Hatch(Items(node["points"]).Select(ReadPoint), (int?)node["pattern"] ?? 0);
            // Only the plain text, height, plane and justification are kept, whereas a .3dm file
            // also keeps the text's font and dimension style.
            case "text":
                return new TextEntity
                {
                    PlainText = Text(node["text"]),
                    TextHeight = (double?)node["height"] ?? 1.0,
                    Plane = new Plane(
                        node["origin"] is { } origin ? ReadPoint(origin) : Point3d.Origin,
                        node["xAxis"] is { } xAxis ? ReadPoint(xAxis) - Point3d.Origin : new Vector3d(1, 0, 0),
                        node["yAxis"] is { } yAxis ? ReadPoint(yAxis) - Point3d.Origin : new Vector3d(0, 1, 0)),
                    Justification = Enum<TextJustification>(node["justification"])
                };
            case "instance":
                var block = doc.InstanceDefinitions.Find(Text(node["block"])) ?? throw new InvalidDataException($"Unknown block '{Text(node["block"])}'.");
                return new InstanceReferenceGeometry(block, node["xform"] is { } xform
                    ? new Transform(Items(xform).Select(value => (double)value).ToArray())
                    : Transform.Identity);
            case "detail":
                var view = node["viewport"] ?? new JsonObject();
                var viewport = new RhinoViewport(Id(view["id"]) is var viewportId && viewportId != Guid.Empty ? viewportId : Guid.NewGuid(), Text(view["title"]))
                {
                    CameraDirection = view["direction"] is { } direction ? ReadPoint(direction) - Point3d.Origin : new Vector3d(0, 0, -1),
                    CameraUp = view["up"] is { } up ? ReadPoint(up) - Point3d.Origin : new Vector3d(0, 1, 0),
                    CameraTarget = view["target"] is { } target ? ReadPoint(target) : Point3d.Origin,
                    IsParallelProjection = (bool?)view["parallel"] ?? true,
                    DisplayMode = DisplayModeDescription.FindByName(Text(view["displayMode"])) ?? DisplayModeDescription.FindByName("Wireframe")!
                };
                var detailCorners = Items(node["corners"]).Select(ReadPoint).ToList();
                return new DetailView(viewport, detailCorners[0], detailCorners[1])
                {
                    IsProjectionLocked = (bool?)node["locked"] ?? false,
                    PageToModelRatio = (double?)node["scale"] ?? 1
                };
            default:
                throw new InvalidDataException($"Unknown geometry type '{type}'.");
        }
    }

    private static IEnumerable<JsonNode> Items(JsonNode? node) => node?.AsArray().Select(item => item!) ?? Enumerable.Empty<JsonNode>();

    private static JsonArray Array(IEnumerable<JsonNode?> items) => new(items.ToArray());

    private static string Text(JsonNode? node) => node is null ? "" : (string)node!;

    private static Guid Id(JsonNode? node) => Guid.TryParse(Text(node), out var id) ? id : Guid.Empty;

    private static T Enum<T>(JsonNode? node) where T : struct =>
        node is null ? default : (T)System.Enum.Parse(typeof(T), (string)node!, ignoreCase: true);

    private static JsonArray Point(Point3d point) => new(point.X, point.Y, point.Z);

    private static JsonArray Points(IEnumerable<Point3d> points) => Array(points.Select(point => (JsonNode)Point(point)));

    private static Point3d ReadPoint(JsonNode node)
    {
        var values = node.AsArray().Select(value => (double)value!).ToArray();
        return new Point3d(values[0], values[1], values.Length > 2 ? values[2] : 0);
    }
}
