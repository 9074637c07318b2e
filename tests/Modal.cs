using System.Reflection;
using System.Windows.Forms;

namespace BelvaTra.Tests;

/// <summary>
/// Drives the designer window as a user does: clicks buttons by their text and answers every modal
/// window (dialog or message box) that a click opens, so no test waits on one.
/// </summary>
internal static class Modal
{
    /// <summary>
    /// Runs the action; each modal window it opens goes to the next answer, which may fill it in and
    /// returns the result it closes with (Cancel once the answers run out). Returns the captions and
    /// texts of the windows shown.
    /// </summary>
    public static List<string> Run(Action action, params Func<Form, DialogResult>[] answers)
    {
        var shown = new List<string>();
        var pending = new Queue<Func<Form, DialogResult>>(answers);
        var handled = new HashSet<Form>();
        using var timer = new System.Windows.Forms.Timer { Interval = 30 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().ToArray().LastOrDefault(item => item.Modal && item.Visible && !handled.Contains(item));
            if (form is null)
                return;
            handled.Add(form);
            shown.Add(Describe(form));
            form.DialogResult = pending.Count > 0 ? pending.Dequeue()(form) : DialogResult.Cancel;
        };
        timer.Start();
        action();
        return shown;
    }

    /// <summary>Answers a save or open file dialog with the path, as a user types it and presses Save or Open.</summary>
    public static Func<Form, DialogResult> FileName(string path) => form =>
    {
        Find<ComboBox>(form, box => box.GetType() == typeof(ComboBox) && box.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
        Click(Find<Button>(form, button => button.Text is "Save" or "Open"));
        return DialogResult.OK;
    };

    /// <summary>Clicks the button with that text below root, whether or not its tab is showing.</summary>
    public static void Click(Control root, string text) => Click(Find<Button>(root, button => button.Text == text));

    public static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, new object[] { EventArgs.Empty });

    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        All(root).OfType<T>().First(control => match?.Invoke(control) ?? true);

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    private static string Describe(Form form) =>
        form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) is string text
            ? form.Text + ": " + text
            : form.Text;
}
