/*
 * Immutable records carrying sheet-layout data: a detail view with its model center and
 * model-per-page scale, a view's label, projection and grid cell, and a zone layer's color and
 * index.
 */
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoLaminateDesigner.Services;

internal sealed record DetailFit(DetailViewObject Detail, Point3d Center, double ModelPerPageMm);

internal sealed record DetailViewSpec(
    string ViewName,
    string Label,
    DefinedViewportProjection Projection,
    int Column,
    int Row);

public sealed record ZoneLayerDisplay(Color Color, int LayerIndex);
