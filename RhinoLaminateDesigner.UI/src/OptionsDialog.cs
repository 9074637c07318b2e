/*
 * Builds the plug-in's options window, with three parts: a licensing panel, a list of saved title
 * blocks, and About/EULA buttons. Saved options are read from a PluginOptionsStore into an
 * in-memory PluginOptions object. Every title block edit changes that object, saves it, then
 * reloads it so the list matches what was stored. Licence actions go to the shared
 * LicensingService and then re-read its status to enable or disable buttons. Two events, the
 * licensing service's LicenseChanged and the static
 * TitleBlockCaptureCoordinator.TitleBlocksChanged, refresh the window when something outside it
 * changes state. Two custom controls lay out the page so the title block list takes up any spare
 * height.
 */
using System.Reflection;
using RhinoLaminateDesigner.Commands;
using RhinoLaminateDesigner.Models;
using RhinoLaminateDesigner.Services;

namespace RhinoLaminateDesigner.UI;

public sealed class OptionsDialog : Form
{
    private readonly Rhino.RhinoDoc _doc;
    /// <summary>
    /// When true, the Close button is left out, and capture hides the top-level form that holds
    /// this one instead of hiding this form.
    /// </summary>
    private readonly bool _embedded;
    /// <summary>
    /// During a capture this is the window to hide and then show again. If an embedded form has no
    /// top-level Form, it falls back to itself.
    /// </summary>
    private Form CaptureWindow => _embedded ? TopLevelControl as Form ?? this : this;
    private readonly PluginOptionsStore _store = new();
    private readonly LicensingService _licensing = LicensingService.Instance;
    private readonly Label _units = new() { AutoSize = true };
    private readonly Label _licenseStatus = new() { AutoSize = true, MaximumSize = new Size(640, 0) };
    private readonly Button _startTrial = new() { Text = "Start 14-day Trial", AutoSize = true, Margin = new(0, 0, 8, 0) };
    private readonly Button _purchaseLicence = new() { Text = "Purchase Licence", AutoSize = true, Margin = new(0, 0, 8, 0) };
    private readonly Button _activateLicence = new() { Text = "Activate Licence", AutoSize = true, Margin = new(0, 0, 8, 0) };
    private readonly Button _renewLicence = new() { Text = "Renew Licence", AutoSize = true };
    private readonly Button _checkLicence = new() { Text = "Check Licence Status", AutoSize = true, Margin = new(0, 0, 8, 0) };
    private readonly Button _deactivateLicence = new() { Text = "Deactivate Local Licence", AutoSize = true };
    private readonly ListBox _titleBlocks = new() { Dock = DockStyle.Fill, HorizontalScrollbar = true };
    /// <summary>
    /// In-memory copy of the saved options. Each LoadOptions call replaces it, so edits must be
    /// saved before the next reload or they are lost.
    /// </summary>
    private PluginOptions _options = new();

    public OptionsDialog(Rhino.RhinoDoc doc, bool embedded = false)
    {
        _embedded = embedded;
        _doc = doc;
        Text = "BelvaTra Options";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(760, 500);
        Size = new Size(820, 600);
        BuildLayout();
        LoadOptions();
        // TitleBlocksChanged is a static event, so it holds a reference to this dialog until the
        // Disposed handler below removes both subscriptions.
        TitleBlockCaptureCoordinator.TitleBlocksChanged += OnTitleBlocksChanged;
        _licensing.LicenseChanged += OnLicenseChanged;
        Disposed += (_, _) =>
        {
            TitleBlockCaptureCoordinator.TitleBlocksChanged -= OnTitleBlocksChanged;
            _licensing.LicenseChanged -= OnLicenseChanged;
        };
    }

    private void BuildLayout()
    {
        var heading = new Label { Text = "Options", AutoSize = true, Font = new Font("Segoe UI", 12, FontStyle.Bold), Margin = new Padding(0, 0, 0, 10) };
        _units.Text = UnitSystemText(_doc);
        _units.Margin = new Padding(0, 0, 0, 10);
        // The section order matters: OptionsPageLayout gives any spare height to the fourth
        // section, which here is the title block panel.
        Controls.Add(new OptionsPageLayout(heading, _units, BuildLicensingPanel(), BuildTitleBlockPanel(), BuildDialogButtons()));
    }

    private Control BuildLicensingPanel() => new LicensingGroupBox(_licenseStatus, BuildLicensingButtons());

    private Control BuildLicensingButtons()
    {
        var buttons = new LicensingButtonsPanel { Dock = DockStyle.Top };
        _startTrial.Click += (_, _) => StartTrial();
        _purchaseLicence.Click += (_, _) => OpenPurchasePage();
        _activateLicence.Click += async (_, _) => await ActivateLicence();
        _renewLicence.Click += (_, _) => OpenRenewalPage();
        _checkLicence.Click += async (_, _) => await CheckLicenceStatus();
        _deactivateLicence.Click += (_, _) => DeactivateLicence();
        buttons.Controls.AddRange([_startTrial, _purchaseLicence, _activateLicence, _renewLicence, _checkLicence, _deactivateLicence]);
        return buttons;
    }

    private Control BuildTitleBlockPanel() => new TitleBlockGroupBox(_titleBlocks, BuildTitleBlockButtons());

    private Control BuildTitleBlockButtons()
    {
        var buttons = new LicensingButtonsPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 8, 0, 0) };
        var add = new Button { Text = "Add New", AutoSize = true, Margin = new(0, 0, 8, 0) };
        add.Click += (_, _) => AddTitleBlock();
        var edit = new Button { Text = "Edit Selected", AutoSize = true, Margin = new(0, 0, 8, 0) };
        edit.Click += (_, _) => EditSelectedTitleBlock();
        var delete = new Button { Text = "Delete Selected", AutoSize = true };
        delete.Click += (_, _) => DeleteSelectedTitleBlock();
        buttons.Controls.AddRange([add, edit, delete]);
        return buttons;
    }

    private Control BuildDialogButtons()
    {
        var buttons = new LicensingButtonsPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 10, 0, 0) };
        var close = new Button { Text = "Close", AutoSize = true };
        // Setting OK before closing tells a modal caller the dialog ended normally.
        close.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        var about = new Button { Text = "About", AutoSize = true, Margin = new Padding(8, 0, 0, 0) };
        about.Click += (_, _) => ShowAbout();
        var eula = new Button { Text = "View EULA", AutoSize = true, Margin = new Padding(8, 0, 0, 0) };
        eula.Click += (_, _) => ShowEula();
        // An embedded dialog lives inside another window and is never closed on its own, so it
        // gets no Close button.
        if (!_embedded) buttons.Controls.Add(close);
        buttons.Controls.Add(about);
        buttons.Controls.Add(eula);
        return buttons;
    }

    private void LoadOptions()
    {
        _options = _store.Load();
        RefreshTitleBlocks();
        RefreshLicenseStatus();
    }

    private void RefreshLicenseStatus()
    {
        var status = _licensing.GetStatus();
        var callToAction = OptionsCallToAction(status);
        _licenseStatus.Text = string.IsNullOrWhiteSpace(callToAction) ? status.Message : $"{status.Message} {callToAction}";
        // Start Trial is enabled only before a trial has begun, and Activate is enabled in every
        // state except Activated. Renew, Check and Deactivate need a saved licence key. Check is
        // also disabled, and its label changed, while a check is running.
        _startTrial.Enabled = status.Kind == LicenseStatusKind.NotStarted;
        _activateLicence.Enabled = status.Kind != LicenseStatusKind.Activated;
        var hasLicenceKey = !string.IsNullOrWhiteSpace(_licensing.LoadState().LicenseKey);
        _renewLicence.Enabled = hasLicenceKey;
        _checkLicence.Enabled = hasLicenceKey && !_licensing.IsChecking;
        _checkLicence.Text = _licensing.IsChecking ? "Checking licence..." : "Check Licence Status";
        _deactivateLicence.Enabled = hasLicenceKey;
    }

    /// <summary>
    /// Adds a next-step hint after the status message. Kinds not listed return an empty string, so
    /// RefreshLicenseStatus shows the message alone.
    /// </summary>
    private static string OptionsCallToAction(LicenseStatus status) => status.Kind switch
    {
        LicenseStatusKind.NotStarted => "Use the buttons below to start the trial, purchase a licence, or activate a licence.",
        LicenseStatusKind.TrialExpired => "Purchase or activate a licence below to continue using BelvaTra.",
        LicenseStatusKind.OfflineGraceExpired => "Use Check Licence Status below; your saved key will be used.",
        LicenseStatusKind.Invalid => "Check Licence Status to retry, or contact Fabrikam if the problem continues.",
        LicenseStatusKind.LicenseExpired => "Select Renew Licence, then Check Licence Status after payment.",
        LicenseStatusKind.ConfigurationMissing => "Keygen licensing is not configured for this build.",
        _ => string.Empty,
    };

    private async Task CheckLicenceStatus()
    {
        // The check is forced, and it can finish after the dialog has closed. The IsDisposed test
        // stops the code from touching disposed controls.
        var result = await _licensing.CheckSavedLicenseAsync(force: true);
        if (IsDisposed) return;
        RefreshLicenseStatus();
        if (!result.Success)
            MessageBox.Show(this, result.Message, "BelvaTra Licensing", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // OnLicenseChanged ignores events that arrive before the window handle exists, so the
        // status is read again here to pick up any change missed.
        RefreshLicenseStatus();
    }

    private void StartTrial()
    {
        var result = _licensing.StartTrial();
        MessageBox.Show(this, result.Message, "BelvaTra Licensing", MessageBoxButtons.OK,
            result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        RefreshLicenseStatus();
    }

    private void OpenRenewalPage()
    {
        using var dialog = new RenewalDialog();
        DesignerWindowHost.ShowChildDialog(dialog, this);
        RefreshLicenseStatus();
    }

    private void OpenPurchasePage()
    {
        try
        {
            // UseShellExecute lets the operating system open the address in the default browser.
            // If that fails, the warning repeats the address so it can be opened by hand.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://store.fabrikam.example/belvatra") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Unable to open the purchase page.\n\nhttps://store.fabrikam.example/belvatra\n\n{ex.Message}",
                "BelvaTra Licensing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task ActivateLicence()
    {
        using var dialog = new ActivationDialog();
        // Anything other than OK from the activation prompt, such as cancel or close, ends the
        // action without contacting the licensing service.
        if (DesignerWindowHost.ShowChildDialog(dialog, this) != DialogResult.OK) return;
        UseWaitCursor = true;
        try
        {
            var result = await _licensing.ActivateAsync(dialog.Email, dialog.LicenseKey);
            MessageBox.Show(this, result.Message, "BelvaTra Licensing", MessageBoxButtons.OK,
                result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            RefreshLicenseStatus();
        }
        finally
        {
            // The finally block clears the wait cursor even when activation throws.
            UseWaitCursor = false;
        }
    }

    private void DeactivateLicence()
    {
        if (MessageBox.Show(this, "Remove the local activation details from this computer?", "BelvaTra Licensing",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // This runs only after an explicit Yes, and the status refresh afterwards disables the
        // key-dependent buttons.
        var result = _licensing.DeactivateLocal();
        MessageBox.Show(this, result.Message, "BelvaTra Licensing", MessageBoxButtons.OK, MessageBoxIcon.Information);
        RefreshLicenseStatus();
    }

    private void ShowEula()
    {
        using var dialog = new EulaAcceptanceDialog(acceptanceRequired: false);
        DesignerWindowHost.ShowChildDialog(dialog, this);
    }

    private void ShowAbout()
    {
        var assembly = typeof(PluginOptionsStore).Assembly;
        // Prefers the informational version. If that is blank it falls back to the assembly
        // version, and then to "Unknown".
        var versionText = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(versionText))
            versionText = assembly.GetName().Version?.ToString() ?? "Unknown";
        MessageBox.Show(this,
            $"BelvaTra for Rhino\nVersion {versionText}\n\nSupport: info@fabrikam.example",
            "About BelvaTra", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Rebuilds the list sorted by name. The list holds only one item per title block, so at most
    /// one item is selected. A null selectedId never equals a Guid, so nothing is selected in that
    /// case.
    /// </summary>
    private void RefreshTitleBlocks(Guid? selectedId = null)
    {
        _titleBlocks.Items.Clear();
        foreach (var titleBlock in _options.TitleBlocks.OrderBy(item => item.Name))
        {
            var item = new TitleBlockListItem(titleBlock);
            _titleBlocks.Items.Add(item);
            if (selectedId == titleBlock.Id) _titleBlocks.SelectedItem = item;
        }
    }

    private void AddTitleBlock()
    {
        using var nameDialog = new TextPromptDialog("Add Title Block", "Title block name", "");
        if (DesignerWindowHost.ShowChildDialog(nameDialog, this) != DialogResult.OK || string.IsNullOrWhiteSpace(nameDialog.Value)) return;
        // Names are compared ignoring case, so "Plate A" is rejected when "plate a" already
        // exists.
        if (_options.TitleBlocks.Any(item => item.Name.Equals(nameDialog.Value, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "A title block with that name already exists.", "BelvaTra Options", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The pending name is given to the coordinator before the capture action runs. The window
        // is hidden so the user can pick geometry in the Rhino viewport.
        TitleBlockCaptureCoordinator.Begin(nameDialog.Value);
        CaptureWindow.Hide();
        LaminateCaptureTitleBlockAction.Run(_doc);
        // The capture may close the dialog. The list is reloaded from disk only if it is still
        // open, because the capture does not update _options.
        if (!IsDisposed)
        {
            LoadOptions();
            CaptureWindow.Show();
            CaptureWindow.Activate();
        }
    }

    private void EditSelectedTitleBlock()
    {
        if (_titleBlocks.SelectedItem is not TitleBlockListItem selected)
        {
            MessageBox.Show(this, "Select a title block to edit.", "BelvaTra Options", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var nameDialog = new TextPromptDialog("Edit Title Block", "Title block name", selected.TitleBlock.Name);
        if (DesignerWindowHost.ShowChildDialog(nameDialog, this) != DialogResult.OK || string.IsNullOrWhiteSpace(nameDialog.Value)) return;
        // The block being edited is left out of the duplicate check, so changing only the case of
        // its own name is allowed.
        if (_options.TitleBlocks.Any(item => item.Id != selected.TitleBlock.Id && item.Name.Equals(nameDialog.Value, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "A title block with that name already exists.", "BelvaTra Options", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var replace = MessageBox.Show(this, "Replace the saved geometry for this title block?", "BelvaTra Options",
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Yes captures new geometry into this block's existing file path, No keeps the geometry
        // and only renames, and Cancel stops with nothing changed.
        if (replace == DialogResult.Cancel) return;
        if (replace == DialogResult.Yes)
        {
            var captureWindow = CaptureWindow;
            captureWindow.Hide();
            TitleBlockCaptureResult result;
            try { result = new TitleBlockService().CaptureTitleBlock(_doc, _store.TitleBlockPath(selected.TitleBlock)); }
            finally { captureWindow.Show(); captureWindow.Activate(); }
            if (result.WasCancelled) return;
            if (!result.Success) { MessageBox.Show(this, result.Message, "BelvaTra Options", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        }
        // This is reached only if the user did not cancel and any recapture succeeded, so only then
        // is the new name taken. LoadOptions reloads from disk and clears the selection, so the
        // edited item is reselected by Id afterwards.
        selected.TitleBlock.Name = nameDialog.Value;
        _store.Save(_options);
        LoadOptions();
        RefreshTitleBlocks(selected.TitleBlock.Id);
    }

    private void DeleteSelectedTitleBlock()
    {
        if (_titleBlocks.SelectedItem is not TitleBlockListItem selected)
        {
            MessageBox.Show(this, "Select a title block to delete.", "BelvaTra Options", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show(this, $"Delete title block \"{selected.TitleBlock.Name}\"?", "BelvaTra Options",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        var path = _store.TitleBlockPath(selected.TitleBlock);
        // Removes by Id and saves first, then deletes the files. If file deletion fails, the
        // stored options no longer list the block.
        _options.TitleBlocks.RemoveAll(item => item.Id == selected.TitleBlock.Id);
        _store.Save(_options);
        if (File.Exists(path)) File.Delete(path);
        // The metadata file has the same path with a .json extension. For example, "block.ext"
        // becomes "block.json".
        var metadataPath = Path.ChangeExtension(path, ".json");
        if (File.Exists(metadataPath)) File.Delete(metadataPath);
        LoadOptions();
    }

    private void OnTitleBlocksChanged(Guid? selectedId)
    {
        if (IsDisposed) return;
        // The event may be raised from another thread, so the work is moved to the UI thread with
        // the same steps as the direct path below.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() =>
            {
                LoadOptions();
                RefreshTitleBlocks(selectedId);
                CaptureWindow.Show();
                CaptureWindow.Activate();
            }));
            return;
        }

        LoadOptions();
        RefreshTitleBlocks(selectedId);
        CaptureWindow.Show();
        CaptureWindow.Activate();
    }

    private void OnLicenseChanged(object? sender, EventArgs e)
    {
        // BeginInvoke needs a window handle. Before the handle exists the event is skipped, and
        // OnHandleCreated does the refresh instead.
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            BeginInvoke(RefreshLicenseStatus);
            return;
        }

        RefreshLicenseStatus();
    }

    /// <summary>
    /// The model unit is read once while the layout is built. For Millimeters the label reads "Unit
    /// System - mm, m2, kg".
    /// </summary>
    private static string UnitSystemText(Rhino.RhinoDoc doc) =>
        $"Unit System - {UnitAbbreviation(doc.ModelUnitSystem)}, m2, kg";

    /// <summary>
    /// Units not listed fall back to the enum name, so Yards shows as "Yards".
    /// </summary>
    private static string UnitAbbreviation(Rhino.UnitSystem unitSystem) => unitSystem switch
    {
        Rhino.UnitSystem.Millimeters => "mm",
        Rhino.UnitSystem.Centimeters => "cm",
        Rhino.UnitSystem.Meters => "m",
        Rhino.UnitSystem.Inches => "in",
        Rhino.UnitSystem.Feet => "ft",
        _ => unitSystem.ToString(),
    };

    /// <summary>
    /// ListBox shows ToString, so each row displays the name while keeping a reference to the
    /// definition that edit and delete act on.
    /// </summary>
    private sealed class TitleBlockListItem(TitleBlockDefinition titleBlock)
    {
        public TitleBlockDefinition TitleBlock { get; } = titleBlock;
        public override string ToString() => TitleBlock.Name;
    }
}

/// <summary>
/// Stacks its sections top to bottom at full width and scrolls when they do not fit. Section index
/// 3 receives any spare vertical space.
/// </summary>
internal sealed class OptionsPageLayout : Panel
{
    private readonly Control[]? _sections;
    /// <summary>
    /// Stops re-entry, because SetBounds and AutoScrollMinSize can trigger another layout pass
    /// while this one is running.
    /// </summary>
    private bool _arranging;

    public OptionsPageLayout(params Control[] sections)
    {
        _sections = sections;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(12);
        foreach (var section in sections)
        {
            section.Dock = DockStyle.None;
            section.AutoSize = false;
            Controls.Add(section);
        }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        // _sections is null if a layout runs before the constructor body has assigned it.
        if (_arranging || _sections is null) return;
        _arranging = true;
        try
        {
            // Scrollbar width is always reserved, so section widths do not change when the
            // vertical scrollbar appears or disappears.
            var width = Math.Max(1, Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
            var heights = _sections.Select(c => c.GetPreferredSize(new Size(Math.Max(1, width - c.Margin.Horizontal), 0)).Height).ToArray();
            var preferred = Padding.Vertical + heights.Sum() + _sections.Sum(c => c.Margin.Vertical);
            // Grows only the fourth section by the unused height. For example, with a client
            // height of 600 and a preferred height of 450, it gets 150 extra. If the content is
            // taller than the client, nothing is added and the panel scrolls instead.
            if (_sections.Length > 3) heights[3] += Math.Max(0, ClientSize.Height - preferred);
            // AutoScrollPosition.Y is zero or negative, so scrolling moves every section up by the
            // scrolled amount.
            var y = Padding.Top + AutoScrollPosition.Y;
            for (var i = 0; i < _sections.Length; i++)
            {
                var section = _sections[i];
                y += section.Margin.Top;
                section.SetBounds(Padding.Left + section.Margin.Left, y, Math.Max(1, width - section.Margin.Horizontal), heights[i]);
                y += heights[i] + section.Margin.Bottom;
            }
            // The minimum scroll height is the preferred height without the extra, so a scrollbar
            // appears only when the sections cannot fit.
            AutoScrollMinSize = new Size(0, preferred);
            base.OnLayout(e);
        }
        finally
        {
            _arranging = false;
        }
    }
}

internal sealed class TitleBlockGroupBox : GroupBox
{
    private readonly ListBox _list;
    private readonly Control _actions;

    public TitleBlockGroupBox(ListBox list, Control actions)
    {
        Text = "Create Title Block";
        Padding = new(10, 14, 10, 10);
        _list = list;
        _actions = actions;
        _list.Dock = DockStyle.None;
        _actions.Dock = DockStyle.None;
        _list.IntegralHeight = false;
        _actions.AutoSize = false;
        Controls.Add(_list);
        Controls.Add(_actions);
    }

    /// <summary>
    /// The list is always at least four rows tall, plus 8 pixels. For example, an item height of 15
    /// and a font height of 15 give 68.
    /// </summary>
    private int ListHeight => Math.Max(_list.ItemHeight * 4 + 8, Font.Height * 4 + 8);

    public override Size GetPreferredSize(Size proposedSize)
    {
        // _actions is null if the base constructor asks for a size before this constructor has
        // assigned it.
        if (_actions is null) return base.GetPreferredSize(proposedSize);
        // A proposed width of zero means any width, so the current Width is used.
        var width = proposedSize.Width > 0 ? proposedSize.Width : Width;
        var actionsHeight = _actions.GetPreferredSize(new Size(Math.Max(1, width - Padding.Horizontal), 0)).Height;
        // The height adds up the caption (one font height), vertical padding, the list's minimum
        // height, an 8-pixel gap and the button row.
        return new Size(width, Font.Height + Padding.Vertical + ListHeight + 8 + actionsHeight);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (_actions is null) return;
        var x = Padding.Left;
        var width = Math.Max(1, ClientSize.Width - Padding.Horizontal);
        var actionsHeight = _actions.GetPreferredSize(new Size(width, 0)).Height;
        // Starting one font height below the top padding keeps the list clear of the group box
        // caption.
        var top = Font.Height + Padding.Top;
        // The list fills whatever height the buttons and gap leave free, but never goes below
        // ListHeight. The buttons sit 8 pixels below it.
        _list.SetBounds(x, top, width, Math.Max(ListHeight, ClientSize.Height - top - Padding.Bottom - 8 - actionsHeight));
        _actions.SetBounds(x, _list.Bottom + 8, width, actionsHeight);
    }
}
