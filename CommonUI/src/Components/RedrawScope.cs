using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CommonUI.Utility;
using Krypton.Toolkit;

namespace CommonUI.Components;

/// <summary>
/// Suspend/resume pairing as a <c>using</c> block, so no exit path — an early
/// <c>return</c>, a thrown exception — leaves redraw suspended.
/// <para>
/// Obtain one from <see cref="RedrawScopes"/>:
/// </para>
/// <code>
/// using (treeView.BatchUpdates())
/// {
///     treeView.Nodes.Clear();
///     RebuildTree();
/// }
/// </code>
/// <para>
/// Every scope that suspends something is registered with <see cref="RedrawSuspensions"/>
/// when opened and removed again when disposed.
/// </para>
/// </summary>
public readonly struct RedrawScope : IDisposable
{
    /// <summary>
    /// Null only for the no-op or default scope, so disposing one does nothing.
    /// </summary>
    private readonly Action? _resume;

    /// <summary>The control registered with <see cref="RedrawSuspensions"/>; null for the no-op scope.</summary>
    private readonly Control? _tracked;

    private RedrawScope(Action? resume, Control? tracked)
    {
        _resume = resume;
        _tracked = tracked;
    }

    /// <summary>The no-op scope — nothing was suspended.</summary>
    internal static RedrawScope None => new(null, null);

    /// <summary>
    /// A scope that runs <paramref name="resume"/> when disposed. <paramref name="tracked"/> is registered with
    /// <see cref="RedrawSuspensions"/> under <paramref name="opener"/> until then.
    /// </summary>
    internal static RedrawScope Resuming(Control tracked, Action resume, string opener)
    {
        // The control is registered before the scope exists; the suspension itself has already
        // been made by the caller.
        RedrawSuspensions.Enter(tracked, opener);
        return new(resume, tracked);
    }

    /// <summary>Resumes redraw if this scope suspended it. Safe on a default-constructed instance.</summary>
    public void Dispose()
    {
        // Resume runs before the registration is removed, so the control counts as suspended until
        // redraw is back.
        _resume?.Invoke();
        if (_tracked is not null)
            RedrawSuspensions.Exit(_tracked);
    }
}

/// <summary>Extension points that hand out <see cref="RedrawScope"/> guarded suspensions.</summary>
public static class RedrawScopes
{
    /// <summary>
    /// Suspends <see cref="TreeView"/> repainting while nodes are added or removed, until the returned
    /// <see cref="RedrawScope"/> is disposed.
    /// </summary>
    /// <param name="tree">Tree whose node-editing is batched.</param>
    /// <param name="member">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    /// <param name="file">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    /// <param name="line">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    public static RedrawScope BatchUpdates(this TreeView tree, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        ArgumentNullException.ThrowIfNull(tree);
        // BeginUpdate comes before the scope is created, so Dispose never runs an EndUpdate
        // without a matching BeginUpdate.
        tree.BeginUpdate();
        return RedrawScope.Resuming(tree, tree.EndUpdate, RedrawSuspensions.CallSite(member, file, line));
    }

    /// <summary>
    /// Suspends <see cref="KryptonTreeView"/> repainting through its own <c>BeginUpdate</c>/<c>EndUpdate</c>,
    /// until the returned <see cref="RedrawScope"/> is disposed.
    /// </summary>
    /// <param name="tree">Tree whose node-editing is batched.</param>
    /// <param name="member">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    /// <param name="file">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    /// <param name="line">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    public static RedrawScope BatchUpdates(this KryptonTreeView tree, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        ArgumentNullException.ThrowIfNull(tree);
        // This calls the Krypton tree's own BeginUpdate, not the TreeView overload.
        tree.BeginUpdate();
        return RedrawScope.Resuming(tree, tree.EndUpdate, RedrawSuspensions.CallSite(member, file, line));
    }

    /// <summary>Suspends <see cref="ListView"/> repainting while items are added/removed/resized.</summary>
    /// <param name="list">List whose updating is batched.</param>
    /// <param name="member">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    /// <param name="file">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    /// <param name="line">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    public static RedrawScope BatchUpdates(this ListView list, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        ArgumentNullException.ThrowIfNull(list);
        list.BeginUpdate();
        return RedrawScope.Resuming(list, list.EndUpdate, RedrawSuspensions.CallSite(member, file, line));
    }

    /// <summary>Suspends ALL drawing (paint and erase) of an arbitrary control, for example the whole window.</summary>
    /// <param name="control">Control whose drawing is suspended.</param>
    /// <param name="member">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    /// <param name="file">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    /// <param name="line">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    public static RedrawScope FreezeDrawing(this Control control, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        ArgumentNullException.ThrowIfNull(control);
        // With no handle or a disposed control there is nothing to suspend, so the no-op scope is
        // returned and Dispose will not resume anything.
        if (control.IsDisposed || !control.IsHandleCreated)
            return RedrawScope.None;

        DrawingControl.SuspendDrawing(control);
        // The lambda captures the control so resume reaches the same instance that was suspended.
        return RedrawScope.Resuming(control, () => DrawingControl.ResumeDrawing(control), RedrawSuspensions.CallSite(member, file, line));
    }

    /// <summary>
    /// Suspends the <b>layout</b> engine while children are rearranged, so the control lays out once rather than per change — the
    /// Control-native complement to the handle-level <see cref="DrawingControl"/> helpers.
    /// </summary>
    /// <param name="control">Control whose layout is suspended.</param>
    /// <param name="performLayout">True to layout immediately after resuming rather than leaving it dirty.</param>
    /// <param name="member">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    /// <param name="file">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    /// <param name="line">Set by the compiler; identifies this scope in a trip's provenance chain.</param>
    public static RedrawScope BatchLayout(this Control control, bool performLayout = true, [CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        ArgumentNullException.ThrowIfNull(control);
        // A disposed control is not suspended. Unlike FreezeDrawing, a control without a handle
        // can still have its layout suspended.
        if (control.IsDisposed)
            return RedrawScope.None;

        control.SuspendLayout();
        
        // With performLayout false the pending layout stays dirty until something else triggers
        // it.
        return RedrawScope.Resuming(control, () => control.ResumeLayout(performLayout), RedrawSuspensions.CallSite(member, file, line));
    }
}
