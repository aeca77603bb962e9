namespace prineVio.Contracts;

/// <summary>The result of evaluating a check with its dependencies, as the API returns it.</summary>
public class CheckEvaluationWithDependenciesResponseDto { }
