/*
 * Registers the BelvaTra command, which opens the plugin's designer window and reports success.
 */
using Rhino.Commands;

namespace RhinoLaminateDesigner.Commands;

public sealed class BelvaTraCommand : Command
{
    public override string EnglishName => "BelvaTra";

    protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
    {
        RhinoLaminateDesignerPlugin.Instance.ShowDesignerWindow();
        return Result.Success;
    }
}
