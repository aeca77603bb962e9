namespace prineVio.Contracts;

/// <summary>The result of an enforcement sync or approval, as the API returns it.</summary>
public class GuardEnforcementResultDto { }
