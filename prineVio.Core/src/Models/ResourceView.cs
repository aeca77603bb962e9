namespace prineVio.Core.Models;

/// <summary>What a resource amounts to, reduced to its status, one sentence and the three cards its panel shows.</summary>
public sealed record ResourceView(
    ResourceViewStatus Status,
    string StatusSentence,
    ResourcePane<ResourceFinding> WhatToDoFirst,
    ResourcePane<ResourceFinding> AlsoOpen,
    ResourcePane<ProblemRow> Underneath);
