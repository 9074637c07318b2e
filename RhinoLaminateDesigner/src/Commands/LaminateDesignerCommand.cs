/*
 * Registers the LaminateDesigner command, styled as a script runner, which opens the same designer
 * window as BelvaTra and returns success.
 */
using Rhino.Commands;

namespace RhinoLaminateDesigner.Commands;

[System.Runtime.InteropServices.Guid("A7F7D2D5-2C45-4A4E-9E7F-7C4E8B34E702")]
/// <summary>Shared Rhino command handler.</summary>
[CommandStyle(Style.ScriptRunner)]
public sealed class LaminateDesignerCommand : Command
{
    public override string EnglishName => "LaminateDesigner";

    protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
    {
        RhinoLaminateDesignerPlugin.Instance.ShowDesignerWindow();
        return Result.Success;
    }
}
