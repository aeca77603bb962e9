namespace prineVio.Checks.Advanced;

/// <summary>
/// One line of the Maintenance tab's "what will be applied, and why" breakdown — for the clause
/// <see cref="Option"/>, whether this engine will write it into the statement, and the reason.
/// </summary>
public sealed record MaintenanceOptionExplanation
{
   /// <summary>
   /// Always one of the names in the explainer's fixed option order, so the page can list rows in a
   /// stable sequence.
   /// </summary>
   public required string Option { get; init; }
   public required bool Applied { get; init; }
   public required string Reason { get; init; }
}
