using System.Text.Json;
using System.Text.Json.Serialization;
using Rhino;
using RhinoLaminateDesigner.Models;

namespace RhinoLaminateDesigner.Services;

/// <summary>
/// Keeps the project as JSON in the document's user strings, so it travels with the document file.
/// </summary>
public sealed class ProjectStore
{
    private const string ProjectKey = "RhinoLaminateDesigner.Project";

    /// <summary>
    /// Populating the new objects keeps the case-insensitive waste margin dictionary of the model.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
    };

    /// <summary>
    /// A document that holds no project gives a new, empty one.
    /// </summary>
    public LaminateProject Load(RhinoDoc doc)
    {
        return doc.Strings.GetValue(ProjectKey) is { Length: > 0 } json
            ? JsonSerializer.Deserialize<LaminateProject>(json, JsonOptions) ?? new LaminateProject()
            : new LaminateProject();
    }

    public void Save(RhinoDoc doc, LaminateProject project)
    {
        doc.Strings.SetString(ProjectKey, JsonSerializer.Serialize(project, JsonOptions));
    }
}
