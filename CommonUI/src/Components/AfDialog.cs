using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CommonUI.Components;

/// <summary>
/// Modal dialog base: sizes by client area, centres on its parent, runs validation hooks on close
/// and offers a busy bar.
/// </summary>
public class AfDialog : AfForm
{
    private ProgressBar? progressBar;
    /// <summary>
    /// Null while the busy bar is hidden; used to enforce the minimum visible time.
    /// </summary>
    private DateTime? progressBarLastShownTime = null;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public new Size Size
    {
        get => base.Size;
        set => base.Size = value;
    }

    private Size? _contentSize;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public Size ContentSize
    {
        // Without an explicit content size this reports the current client size.
        get => _contentSize ?? ClientSize;
        set { _contentSize = value; ApplyContentSize(); }
    }

    private void ApplyContentSize()
    {
        if (_contentSize.HasValue)
        {
            // Chrome is the difference between outer and client size, so a 400x300 content with 16
            // and 39 pixels of chrome gives a 416x339 window.
            int chromeW = Width - ClientSize.Width;
            int chromeH = Height - ClientSize.Height;
            // Before the window exists both differences can be zero, so border and caption size
            // come from system metrics instead.
            if (chromeW == 0 && chromeH == 0)
            {
                // Not yet shown — approximate chrome from system metrics
                chromeW = SystemInformation.FrameBorderSize.Width * 2;
                chromeH = SystemInformation.FrameBorderSize.Height * 2
                         + SystemInformation.CaptionHeight;
            }
            Size = new Size(_contentSize.Value.Width + chromeW,
                            _contentSize.Value.Height + chromeH);
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Reapplied on load because base form setup can change MaximizeBox after the constructor.
        MaximizeBox = _allowMaximize;

        if (_contentSize.HasValue)
        {
            // Reapplied now that real chrome sizes are known, replacing the estimate used earlier.
            ApplyContentSize();
        }

        // Only auto-center if position wasn't explicitly set by the caller
        if (Location == Point.Empty)
        {
            // _showParent is only set during ShowDialog, so a dialog shown another way centres on
            // the screen.
            if (_showParent is { } parent && parent != this)
            {
                CenterOnParent(parent);
            }
            else
            {
                CenterOnScreen();
            }
        }
    }

    private bool _allowMaximize;
    protected bool AllowMaximize
    {
        get => _allowMaximize;
        set { _allowMaximize = value; MaximizeBox = value; }
    }

    public AfDialog()
    {
        MaximizeBox = _allowMaximize;
        ShowIcon = false;
        // Manual placement lets OnLoad decide the position; a caller that set a non-zero Location
        // keeps it.
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;

        FormClosing += Dialog_FormClosing;

        InitializeProgressBar();
    }

    private void InitializeProgressBar()
    {
        progressBar = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Dock = DockStyle.Bottom,
            Height = 5,
            Visible = false,
        };
        Controls.Add(progressBar);
    }

    /// <summary>
    /// Shows or hides a progress bar at the bottom of the dialog.
    /// When showing, disables all other controls and sets wait cursor.
    /// When hiding, waits minDurationMs if the bar was visible too briefly,
    /// then restores everything.
    /// </summary>
    /// <param name="show">True to show and start marquee, false to end.</param>
    /// <param name="minDurationMs">Minimum visible duration before hiding.</param>
    public async Task ShowProgressBar(bool show, int minDurationMs = 2000)
    {
        // Every other top-level control is disabled while busy, so the user cannot change input in
        // mid operation.
        if (show)
        {
            progressBar!.Visible = true;
            foreach (Control ctrl in Controls)
            {
                if (ctrl != progressBar)
                {
                    ctrl.Enabled = false;
                }
            }
            Cursor = Cursors.WaitCursor;
            progressBarLastShownTime = DateTime.Now;
        }
        else
        {
            if (progressBarLastShownTime.HasValue)
            {
                double visibleMs = (DateTime.Now - progressBarLastShownTime.Value).TotalMilliseconds;
                // Holds the bar for at least minDurationMs so a quick task does not just flash it;
                // shown for 500 ms with the default 2000 means a further 1500 ms wait.
                int waitMs = Math.Max(0, minDurationMs - (int)visibleMs);
                if (waitMs > 0)
                {
                    await Task.Delay(waitMs);
                }
            }
            // Re-enabling turns on all top-level controls, including any that were disabled before
            // the bar was shown.
            progressBar!.Visible = false;
            foreach (Control ctrl in Controls)
            {
                if (ctrl != progressBar)
                {
                    ctrl.Enabled = true;
                }
            }
            Cursor = Cursors.Default;
            progressBarLastShownTime = null;
        }
    }

    /// <summary>
    /// Overridable validation called when the dialog result is Ok.
    /// Return false to cancel the close.
    /// </summary>
    protected virtual bool ValidateAndSaveOnOk()
    {
        return true;
    }

    /// <summary>
    /// Overridable validation called when the dialog result is Cancel.
    /// Return false to cancel the close.
    /// </summary>
    protected virtual bool ValidateAndSaveOnCancel()
    {
        return true;
    }

    /// <summary>
    /// Shows the dialog modally, owned by the active or most recent form if available.
    /// Returns the dialog result.
    /// </summary>
    public new DialogResult ShowDialog()
    {
        Form? parent = ResolveEffectiveParent();

        // Kept only for the duration of the modal loop so OnLoad can centre on it; cleared in
        // finally even if showing throws.
        _showParent = parent;
        try
        {
            return parent is null ? base.ShowDialog() : base.ShowDialog(parent);
        }
        finally
        {
            _showParent = null;
        }
    }

    private Form? _showParent;

    /// <summary>
    /// Returns the most suitable parent form for dialog centering, skipping
    /// ourselves and our Owner.
    /// </summary>
    private Form? ResolveEffectiveParent()
    {
        Form? activeForm = GetActiveOrMostRecentForm();
        // Using itself or its existing Owner as parent would be rejected or redundant, so null is
        // returned and the base ShowDialog picks the owner.
        return activeForm is not null && activeForm != this && activeForm != Owner
            ? activeForm
            : null;
    }

    /// <summary>
    /// Center the dialog on the parent form using absolute screen coordinates.
    /// </summary>
    private void CenterOnParent(Form? parent)
    {
        if (parent is null)
        {
            CenterOnScreen();
            return;
        }
        // Centres using outer sizes in screen coordinates; a dialog larger than the parent gets a
        // negative offset and starts left of or above it.
        int x = parent.Location.X + (parent.Width - Width) / 2;
        int y = parent.Location.Y + (parent.Height - Height) / 2;
        Location = new Point(x, y);
    }

    private void CenterOnScreen()
    {
        // Uses the working area so the taskbar is excluded from the centring.
        Screen screen = Screen.FromControl(this);
        int x = screen.WorkingArea.X + (screen.WorkingArea.Width - Width) / 2;
        int y = screen.WorkingArea.Y + (screen.WorkingArea.Height - Height) / 2;
        Location = new Point(x, y);
    }

    /// <summary>
    /// Convenience: shows the dialog and returns true if DialogResult is Ok.
    /// Handles validation and persistence via overridable methods.
    /// </summary>
    public bool ShowDialogBool()
    {
        return ShowDialog() == DialogResult.OK;
    }

    private void Dialog_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Clears earlier error icons so only errors from this close attempt remain visible.
        ResetValidationErrors();

        if (DialogResult == DialogResult.OK)
        {
            if (!ValidateAndSaveOnOk())
            {
                // Cancelling the close keeps the dialog open so the user can correct the input the
                // override flagged.
                e.Cancel = true;
            }
        }
        else if (DialogResult == DialogResult.Cancel)
        {
            if (!ValidateAndSaveOnCancel())
            {
                e.Cancel = true;
            }
        }
    }
}
