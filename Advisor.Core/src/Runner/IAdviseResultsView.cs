/*
 * A view holding an advisor report that callers can read or replace.
 */
using Advisor.Core.Reporting;
using Alvavan.Shared.UserInterfaceManager;

namespace Advisor.Core.Runner;

public interface IAdviseResultsView : IView
{
    AdviseReport Report { get; set; }
}
