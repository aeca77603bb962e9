namespace prineVio.Checks.Advanced;

/// <summary>
/// The database's declared workload shape.
///
/// This is an operator-known axis rather than a measured one: whether a database behaves
/// like OLTP, OLAP or a mix of both is something the team running it can say but the
/// collector cannot observe. It is declared on the <c>db.mssql.database</c> resource
/// (<see cref="WorkloadProfileResolver.AttributeName"/>) rather than on each check's own
/// settings, for the reason given there.
///
/// Its ordering is deliberately stable (Oltp = 0) so a row that never declared one decodes
/// as the default.
/// </summary>
public enum WorkloadProfile
{
    /// <summary>
    /// Oltp must stay first. Reordering these members would change which profile a stored 0 decodes
    /// to.
    /// </summary>
    Oltp,
    Mixed,
    Olap,
}
