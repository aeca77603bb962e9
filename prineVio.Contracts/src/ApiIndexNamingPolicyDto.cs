namespace prineVio.Contracts;

/// <summary>The tenant's index-naming policy, as the API returns it.</summary>
public class ApiIndexNamingPolicyDto { }
