// Stand-in for RhinoCommon (the API of Rhino 8): the plug-in base class. The host stand-in creates
// the plug-in, runs OnLoad and, at exit, OnShutdown (see Rhino.UI.StandInHost).
namespace Rhino.PlugIns;

public enum LoadReturnCode
{
    Success
}

public abstract class PlugIn
{
    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    protected virtual void OnShutdown()
    {
    }

    internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

    internal void Shutdown() => OnShutdown();
}
