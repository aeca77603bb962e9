namespace prineVio.Contracts;

/// <summary>The outcome classification of a change request's window.</summary>
public class OutcomeDto { }
