namespace RhinoLaminateDesigner.UI;

/// <summary>
/// Entry points the plug-in calls by reflection (UiAssemblyBridge looks up these public static
/// methods by name), so the plug-in assembly needs no reference to the UI assembly.
/// </summary>
public static class UiCommandBridge
{
    private static Form? _window;

    /// <summary>
    /// There is one designer window: it is created the first time, or again after it was closed,
    /// and otherwise brought to the front.
    /// </summary>
    public static void ShowDesignerWindow()
    {
        if (_window is null || _window.IsDisposed)
        {
            _window = new Form { Text = "BelvaTra", ClientSize = new Size(960, 480), StartPosition = FormStartPosition.CenterScreen };
            _window.Controls.Add(new LaminateDesignerPanel());
        }
        _window.Show();
        _window.BringToFront();
        _window.Activate();
    }

    public static void CloseDesignerWindow() => _window?.Close();
}
