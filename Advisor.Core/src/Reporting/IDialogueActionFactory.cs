using System.Collections.Generic;
using Alvavan.Shared.Estate.Resources;
using Alvavan.Shared.Models;
using Index = Alvavan.Shared.Estate.Resources.Index;

namespace Advisor.Core.Reporting;

/// <summary>
/// Inject your actions. The core never raises a modal dialog.
/// </summary>
public interface IDialogManager
{
    /// <summary>
    /// Show the generic Database Object window properties (mainly for index)
    /// </summary>
    void ShowPropertiesDialog(IDatabaseObject dbObject);
   
    
    /// <summary>
    /// Show the generic compare window.
    /// </summary>
    void ShowCompareDialog(string text, List<Index> indexes, List<string> titles);
    
    
    /// <summary>
    /// Show a plain old dialog showing the sql.
    /// </summary>
    void ShowSqlDialog(string sql, string title, Server server);
    
    /// <summary>
    /// Show error
    /// </summary>
    void ShowError(string errorMessage);
}

/// <summary>
/// Produces a dialog manager on demand, so callers such as runner tasks do not hold a single
/// instance.
/// </summary>
public interface IDialogManagerFactory
{
    IDialogManager Create();    
}
