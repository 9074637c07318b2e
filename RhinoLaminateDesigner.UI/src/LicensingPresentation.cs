/*
 * Two WinForms containers lay out a licensing section with spacing scaled by screen DPI. One is a
 * wrapping flow panel that resizes every child button to fit its measured text. The other is a
 * group box that stacks a status label above an actions control. The group box's preferred height
 * is built from the children's preferred heights at the content width, and its layout places them
 * with the same offsets, so the two calculations must stay in step.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RhinoLaminateDesigner.UI;

/// <summary>Flow container that sizes each child button to fit its text.</summary>
internal sealed class LicensingButtonsPanel : FlowLayoutPanel
{
    /// <summary>
    /// Hides the base member for code in this class, and every read creates and disposes a Graphics
    /// object.
    /// </summary>
    private new int DeviceDpi { get { using var graphics = CreateGraphics(); return (int)graphics.DpiX; } } // Mono's WinForms has no Control.DeviceDpi
    public LicensingButtonsPanel()
    {
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FlowDirection = FlowDirection.LeftToRight;
        WrapContents = true;
        Margin = Padding.Empty;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        // Buttons are resized before the base layout runs, so the flow positions use the new
        // sizes.
        SizeButtons();
        base.OnLayout(levent);
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        SizeButtons();
        if (FlowDirection != FlowDirection.LeftToRight)
        {
            return base.GetPreferredSize(proposedSize);
        }

        // A zero or negative proposed width means unconstrained, so no row wraps.
        int availableWidth = proposedSize.Width > 0 ? proposedSize.Width : int.MaxValue;
        int preferredWidth = 0;
        int preferredHeight = 0;
        int rowWidth = Padding.Horizontal;
        int rowHeight = 0;
        foreach (Control control in Controls)
        {
            if (!control.Visible)
            {
                continue;
            }
            Size controlSize = control.Size + control.Margin.Size;
            // The rowHeight check keeps the first visible control on its row even if it is wider
            // than the space. With 200 available, no padding and widths 120 then 100, 220 exceeds
            // 200, so the second control wraps: the result is 120 wide and two rows tall.
            if (WrapContents && rowHeight > 0 && rowWidth + controlSize.Width > availableWidth)
            {
                preferredWidth = Math.Max(preferredWidth, rowWidth);
                preferredHeight += rowHeight;
                rowWidth = Padding.Horizontal;
                rowHeight = 0;
            }
            rowWidth += controlSize.Width;
            rowHeight = Math.Max(rowHeight, controlSize.Height);
        }
        // The last row is still open after the loop, so it is added here.
        return new Size(Math.Max(preferredWidth, rowWidth), preferredHeight + rowHeight + Padding.Vertical);
    }

    private void SizeButtons()
    {
        // At 96 DPI the gap is 8 and the height is at least 32; at 144 DPI they are 12 and 48.
        // Below 72 DPI the gap stays at 6.
        int gap = Math.Max(6, (int)Math.Round(8 * DeviceDpi / 96.0));
        int height = Math.Max((int)Math.Round(32 * DeviceDpi / 96.0), Font.Height + gap * 2);
        foreach (Button button in Controls.OfType<Button>())
        {
            button.AutoSize = false;
            button.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            button.Margin = new Padding(0, 0, gap, gap);
            button.TextAlign = ContentAlignment.MiddleCenter;
            // A 60-pixel text at 96 DPI gives a width of 60 + 24 = 84.
            button.Size = new Size(TextRenderer.MeasureText(button.Text, button.Font).Width + gap * 3, height);
        }
    }
}

/// <summary>Labeled section containing the status text and action area.</summary>
internal sealed class LicensingGroupBox : GroupBox
{
    private new int DeviceDpi { get { using var graphics = CreateGraphics(); return (int)graphics.DpiX; } } // Mono's WinForms has no Control.DeviceDpi
    private readonly Label _status;
    private readonly Control _actions;

    public LicensingGroupBox(Label status, Control actions)
    {
        _status = status;
        _actions = actions;
        Text = "Licensing";
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Dock = DockStyle.Top;
        Padding = new Padding(10, 14, 10, 10);
        Margin = new Padding(0, 0, 0, 10);
        _status.AutoSize = false;
        _status.MaximumSize = Size.Empty;
        _actions.Dock = DockStyle.None;
        _actions.AutoSize = false;
        Controls.Add(_status);
        Controls.Add(_actions);
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        // Guards calls made before the constructor has assigned the fields.
        if (_status is null || _actions is null)
        {
            return base.GetPreferredSize(proposedSize);
        }
        // Only the height is computed; the width is returned as given, or as the current width
        // when unconstrained.
        int width = proposedSize.Width > 0 ? proposedSize.Width : Width;
        int contentWidth = Math.Max(1, width - Padding.Horizontal);
        int statusHeight = _status.GetPreferredSize(new Size(contentWidth, 0)).Height;
        int actionsHeight = _actions.GetPreferredSize(new Size(contentWidth, 0)).Height;
        // Font.Height reserves room for the caption and matches the top offset used in OnLayout.
        return new Size(width, Font.Height + Padding.Vertical + statusHeight + Gap + actionsHeight);
    }

    /// <summary>
    /// The gap never drops below 8, its 96 DPI value; at 120 DPI it is 10.
    /// </summary>
    private int Gap => Math.Max(8, (int)Math.Round(8 * DeviceDpi / 96.0));

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (_status is null || _actions is null)
        {
            return;
        }
        int width = Math.Max(1, ClientSize.Width - Padding.Horizontal);
        int statusHeight = _status.GetPreferredSize(new Size(width, 0)).Height;
        _status.SetBounds(Padding.Left, Font.Height + Padding.Top, width, statusHeight);
        // The actions control is placed from the status label's actual bottom, so it follows any
        // change in the status height.
        _actions.SetBounds(Padding.Left, _status.Bottom + Gap, width,
            _actions.GetPreferredSize(new Size(width, 0)).Height);
    }
}
