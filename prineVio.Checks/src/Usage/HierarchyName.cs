using System;
using System.Collections.Generic;
using System.Linq;

namespace prineVio.Checks.Usage;

/// <summary>
/// Whether a catalogue type's stored dotted name agrees with the level its <see cref="TypeCatalogueEntry.AppliesToResourceTypeNames"/>
/// scope it to, and the re-stamped name that would make it agree when it does not.
///
/// <para>
/// <b>The convention, as the lint reads it.</b> A type's name leads with one resource type and a dot —
/// <c>Resource.Status</c>, <c>OnlineGameServer.Server.Players</c> — and that resource type is the level the type belongs
/// to, so its <see cref="TypeCatalogueEntry.AppliesToResourceTypeNames"/> is exactly <c>{ Resource }</c> or
/// <c>{ OnlineGameServer, Server }</c>. ONLINE held 359 types with scopes whose names referred to no resource type at
/// all — the wire-shaped scopes that were contract §16.3 defect 31 — and that is the disagreement this compares.
/// </para>
///
/// <para>
/// <b>Why only comparable scopes.</b> A type at every resource type (its scope is empty) has no single level to disagree
/// with, and a type whose name starts with no current resource type claims no level either, so neither is compared — a
/// retired name such as <c>Load.Server.Players</c> is still reported as <b>disabled</b> by its row's status without also
/// being called a misplacement, which would send someone hunting for a move that no longer has a target.
/// </para>
///
/// <para>
/// Only the single-scope case carries a <see cref="SuggestedName"/>: several scopes could own the name, and a guessed
/// correction is exactly what the lint refuses to print elsewhere.
/// </para>
/// </summary>
public static class HierarchyName
{
    /// <summary>
    /// Compare one type's stored name with its applicable-resource-type scope, probing in <paramref name="allResourceTypeNames"/>.
    /// </summary>
    /// <param name="storedName">The type's stored dotted name; <see langword="null"/> or blank is reported as nothing done.</param>
    /// <param name="appliesToResourceTypeNames">The applicable resource type names, parallel to the set being reported.</param>
    /// <param name="allResourceTypeNames">
    /// Every resource type the deployment knows, used to read which level the name claims — the bundle's
    /// <c>resources/resource-types</c>, or the definition bundle's <c>resource-types.json</c> where there is no deployment.
    /// </param>
    public static HierarchyNameResult Compare(
        string? storedName,
        IReadOnlyCollection<string> appliesToResourceTypeNames,
        IReadOnlyCollection<string> allResourceTypeNames)
    {
        ArgumentNullException.ThrowIfNull(appliesToResourceTypeNames);
        ArgumentNullException.ThrowIfNull(allResourceTypeNames);

        if (string.IsNullOrWhiteSpace(storedName))
        {
            return new HierarchyNameResult(Matches: null, SuggestedName: null, Reason: "The type has no stored name.");
        }

        // An empty scope is checked before the name is parsed, so a type at every level is never
        // called misplaced even when its name starts with a resource type.
        if (appliesToResourceTypeNames.Count == 0)
        {
            return new HierarchyNameResult(
                Matches: null,
                SuggestedName: null,
                Reason: "Applies to every resource type, so its name cannot disagree.");
        }

        // No current resource type at the front of the name means the name claims no level at all — a retired name, or an
        // out-of-scope one. Nothing to do with it here.
        string? claimed = LongestResourceTypePrefix(storedName, allResourceTypeNames);
        if (claimed is null)
        {
            return new HierarchyNameResult(
                Matches: null,
                SuggestedName: null,
                Reason: "The stored name starts with no known resource type, so it claims no level.");
        }

        // Blank scope names are dropped before comparing; if every scope is blank the list is
        // empty, there is no match, and the multi-scope reason is returned with an empty list.
        var scopes = appliesToResourceTypeNames.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

        // Matching is case-insensitive, so a scope spelled "resource" still agrees with a claimed
        // level "Resource"; the scope list here has already dropped blank names, so blanks can
        // never satisfy the match.
        if (scopes.Any(n => string.Equals(n, claimed, StringComparison.OrdinalIgnoreCase)))
        {
            return new HierarchyNameResult(Matches: true, SuggestedName: null, Reason: null);
        }

        // The name begins with the claimed level's brand followed by a dot, so the remainder is exact — whatever case the
        // stored name used. A brand with no dot after it cannot arise here, because prefix matching saw the dot.
        string rest = storedName[(claimed.Length + 1)..];
        // A single scope gives one unambiguous owner, so its spelling replaces the claimed prefix:
        // scope "OnlineGameServer" and rest "Players" suggest "OnlineGameServer.Players".
        if (scopes.Count == 1)
        {
            return new HierarchyNameResult(Matches: false, SuggestedName: $"{scopes[0]}.{rest}", Reason: null);
        }

        // Scopes are sorted case-insensitively so the reason text is the same whatever order the
        // mappings arrived in.
        string pair = string.Join(", ", scopes.OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        return new HierarchyNameResult(
            Matches: false,
            SuggestedName: null,
            Reason: $"Named for {claimed}, but applies to {pair} — several could own it, so no single correction follows.");
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> is <paramref name="ancestor"/> itself or names a level beneath it — the dotted
    /// prefix relation the resource-type chain in the name keys. Exact segment match, case-insensitive; it never matches a
    /// sibling whose name begins with the same characters (<c>Server</c> is not an ancestor of <c>ServerHours</c>).
    /// </summary>
    public static bool IsSameOrDescendantOf(string candidate, string ancestor) =>
        string.Equals(candidate, ancestor, StringComparison.OrdinalIgnoreCase)
        || candidate.StartsWith(ancestor + ".", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The longest brand in <paramref name="allResourceTypeNames"/> that <paramref name="storedName"/> begins with at a
    /// segment boundary, or <see langword="null"/> when no brand does.
    /// </summary>
    public static string? LongestResourceTypePrefix(string storedName, IReadOnlyCollection<string> allResourceTypeNames)
    {
        string? claimed = null;
        foreach (var candidate in allResourceTypeNames)
        {
            // The trailing dot is appended so a candidate must end at a segment boundary; "Server"
            // does not match "ServerHours.X". A name that equals a resource type exactly, with
            // nothing after it, claims no level.
            if (string.IsNullOrWhiteSpace(candidate) || !storedName.StartsWith(candidate + ".", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The longest match wins so nested types such as "OnlineGameServer.Server" beat
            // "OnlineGameServer" for the same name. Ties of equal length keep the first one seen.
            if (claimed is null || candidate.Length > claimed.Length)
            {
                claimed = candidate;
            }
        }

        return claimed;
    }
}
