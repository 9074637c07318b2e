// Stand-in for RhinoCommon (the API of Rhino 8): commands as the plug-in declares them. The host
// stand-in runs them by English name (see Rhino.UI.StandInHost).
namespace Rhino.Commands;

public enum Result
{
    Success,
    Cancel,
    Nothing,
    Failure
}

public enum RunMode
{
    Interactive
}

public enum Style
{
    ScriptRunner
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class CommandStyleAttribute : Attribute
{
    public CommandStyleAttribute(Style styles) => Styles = styles;

    public Style Styles { get; }
}

public abstract class Command
{
    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
}
