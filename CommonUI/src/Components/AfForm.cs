using System;
using System.Drawing;
using System.Windows.Forms;
using Alvavan.Shared.Logging;
using CommonUI.Utility;
using Krypton.Toolkit;

namespace CommonUI.Components;

/// <summary>
/// Base for all themed forms: shared app icon, DPI scaling, validation error icons, global shortcut
/// keys and a bring-to-front message.
/// </summary>
public class AfForm : KryptonForm
{
    private readonly ErrorProvider errorProvider;
    public static Icon? AppIcon { get; set; }

    public AfForm()
    {
        // Set the form's icon to the static AppIcon.
        if (AppIcon is not null)
        {
            // AppIcon is static and must be assigned before forms are built; forms created earlier
            // keep the default icon.
            Icon = AppIcon;
        }

        // Instantiate the ErrorProvider after AppIcon is assigned.
        errorProvider = new ErrorProvider(this);
        
        // Standard Scaling Logic
        AutoScaleMode = AutoScaleMode.Dpi;
        
        // Global Navigation
        KeyPreview = true;

        // Hook into events
        Load += PinDesignerClientSize;
        // Load handlers run in subscription order, so the size is pinned before FormLoaded
        // overrides run.
        Load += OnFormLoad;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Handlers are removed before base disposal; errorProvider is disposed after it.
            Load -= PinDesignerClientSize;
            Load -= OnFormLoad;
        }
        // Pass the disposing flag through to the base class
        base.Dispose(disposing);

        if (disposing)
        {
            errorProvider.Dispose();
        }
    }
    private void PinDesignerClientSize(object? sender, EventArgs e)
    {
        // Freezes the size an auto-sized form had at load so later content changes no longer
        // resize it.
        if (AutoSize)
        {
            Size size = ClientSize;
            AutoSize = false;
            ClientSize = size;
        }
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e is not null)
        {
            // Ctrl+F12: log the current screen
            if (e.Control && e.KeyCode == Keys.F12)
            {
                // SuppressKeyPress stops the key from reaching the focused control too; KeyPreview
                // makes the form see it first.
                e.SuppressKeyPress = true;
                SharedLogger.LogEvent("Current screen: " + GetType().Name);
            }

            // F5 refresh
            if (e.KeyCode == Keys.F5)
            {
                e.SuppressKeyPress = true;
                HandleF5();
            }
        }

        base.OnKeyDown(e);
    }

    private void OnFormLoad(object? sender, EventArgs e)
    {
        FormLoaded();
    }

    protected virtual void HandleF5()
    {
        // Overridden by derived forms to provide specific refresh logic
    }

    protected virtual void FormLoaded()
    {
        // Overridden by derived forms to provide specific form load logic
    }

    protected void ResetValidationErrors()
    {
        errorProvider.Clear();
    }

    protected void AddValidationError(Control control, string message)
    {
        errorProvider.SetError(control, message);
    }

    /// <summary>
    /// Returns the active form, or the most recently opened form if none is active.
    /// Returns null for the WinForms parking window and for disposed forms.
    /// </summary>
    public static Form? GetActiveOrMostRecentForm()
    {
        // Falls back to the last form in OpenForms when no form of this application is active, for
        // example while another application has focus.
        Form? form = ActiveForm
            ?? (Application.OpenForms.Count > 0 ? Application.OpenForms[Application.OpenForms.Count - 1] : null);

        // Matched by type name since that internal window type is not public.
        if (form?.GetType().Name == "ParkingWindow")
        {
            return null;
        }

        if (form is not null && (form.IsDisposed || form.Disposing))
        {
            return null;
        }

        return form;
    }

    /// <summary>
    /// If minimized, restores the window to normal size.
    /// Activates the window, bringing it to the foreground.
    /// </summary>
    private void RestoreAndSelectForm()
    {
        // If minimized, restore the window to normal size.
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        // Activate the window, bringing it to the foreground.
        Activate();
    }

    /// <summary>
    /// Overrides WndProc to intercept a custom message that brings this form to the front.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // The message is still passed to the base after handling so default processing is kept.
        if (m.Msg == NativeMethods.WM_BRING_TO_FRONT)
        {
            RestoreAndSelectForm();
        }
        base.WndProc(ref m);
    }

    public static bool InvokeOnOpenForm(Delegate method, params object?[] args)
        => InvokeOnOpenForm(method, 5, args);

    /// <summary>
    /// BeginInvoke queues the call without waiting, so true only means it was queued. Each disposed
    /// form found costs one attempt; after 5 retries the call gives up and returns false.
    /// </summary>
    public static bool InvokeOnOpenForm(Delegate method, int attemptsRemaining, params object?[] args)
    {
        Form? form = GetActiveOrMostRecentForm();
        if (form is null)
        {
            return false;
        }

        try
        {
            form.BeginInvoke(method, args);
            return true;
        }
        catch (ObjectDisposedException) when (attemptsRemaining > 0)
        {
            // The form went away in the meantime; retry on the next one
            return InvokeOnOpenForm(method, attemptsRemaining - 1, args);
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }
}
