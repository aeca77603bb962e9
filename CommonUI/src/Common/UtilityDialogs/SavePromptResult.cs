using System.Windows.Forms;
using CommonUI.Utility;

namespace Common.UtilityDialogs;

/// <summary>
/// Result of the "Save changes to <b><i>file</i></b>?" question.
/// </summary>
public enum SavePromptResult
{
    /// <summary>Save, then continue the action.</summary>
    Save,

    /// <summary>Leave the target as is — nothing written.</summary>
    DontSave,

    /// <summary>Abandon the action entirely — nothing changes, no save, no discard.</summary>
    Cancel,
}
