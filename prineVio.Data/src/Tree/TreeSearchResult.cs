using prineVio.Core.Models;

namespace prineVio.Data.Tree;

/// <summary>
/// The outcome of a tree search: the matching forest plus the signals the
/// fixed-height scroller needs.
/// </summary>
/// <param name="Forest">
/// The matching trees, in input order, each as its chain from that root down to
/// the leaf. Empty when nothing matched. The leaves are the input objects
/// themselves: selection and the details panel should read the same instance.
/// </param>
/// <param name="Truncated">
/// True only when root evaluation hit its cap before the traversal finished, so
/// the Forest may be missing matches that were never inspected.
/// </param>
/// <param name="MatchCount">Root-level result count for the footer, never a tree count.</param>
public sealed record TreeSearchResult(List<Resource> Forest, bool Truncated, int MatchCount);
