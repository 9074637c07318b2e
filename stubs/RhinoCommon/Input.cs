// Stand-in for RhinoCommon (the API of Rhino 8): the getters the plug-in calls. Each reads its
// answer as the next command-line line from StandInHost.ReadLine: an empty line is nothing (or a
// cancel where nothing is not accepted), end of input is a cancel, an unreadable answer asks again.
using Rhino.Commands;
using Rhino.UI;

namespace Rhino.Input;

public enum GetResult
{
    Cancel,
    Nothing,
    Object,
    Point,
    Number,
    String
}

public static class RhinoGet
{
    public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
    {
        var line = StandInHost.NextLine(prompt);
        if (line is null || line.Trim().Length == 0)
            return line is not null && acceptNothing ? Result.Nothing : Result.Cancel;

        outputString = line.Trim();
        return Result.Success;
    }
}
