/*
 * Lists resource kinds with Generic and Group at the end. Implicit values count from zero in
 * declaration order.
 */
namespace prineVio.Core.Icons;

public enum ResourceIconConcept
{
    Server,
    Database,
    Table,
    Index,
    Host,
    Agent,
    Job,
    JobStep,
    Schedule,
    AgentAlert,
    Operator,
    AvailabilityGroup,
    Generic,
    Group,
}
