namespace Desktop.Core.LocalCache;

/// <summary>The kinds of action a finding can offer; <see cref="AdvisorActionDetails.ActionType"/> holds the name.</summary>
public enum ActionType
{
    CompareIndexes,
}
