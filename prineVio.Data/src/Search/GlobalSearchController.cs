using Alvavan.Shared.Logging;
using prineVio.Core.Models.Search;

namespace prineVio.Data.Search;

/// <summary>
/// The global search box's brain: it fans one term out to its sources, keeps only the
/// newest term's sections, and publishes one immutable result set. The box renders
/// straight off this; nothing in it knows the sources.
/// </summary>
/// <remarks>
/// A plain class, not a service: the box owns one of these per component instance,
/// and calls <see cref="Reset"/> (or <see cref="Cancel"/>) from its own <c>Dispose</c>.
/// <para>
/// Staleness is covered three ways: the debounce delay catches pauses that end
/// mid-keystroke; the token cancels the losing walk; and the generation check is what
/// actually keeps stale results out — a token can be ignored by a blocked source, and
/// an order-inverted completion must never overwrite the newest term's results.
/// </para>
/// <para>One request at a time: a second <see cref="SearchAsync"/> simply supersedes the
/// first.</para>
/// </remarks>
public sealed class GlobalSearchController
{
	/// <summary>The pause before fanning out; a newer keystroke cancels the wait.</summary>
	public static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(250);

	/// <summary>
	/// Per-section row cap passed to every source.
	/// </summary>
	public const int DefaultResultLimit = 20;

	private readonly IReadOnlyList<ISearchSource> _sources;
	private readonly IAfLogger? _logger;
	private readonly TimeSpan _debounce;
	private readonly int _limit;
	private CancellationTokenSource? _cts;
	private int _generation;

	/// <param name="logger">
	/// Null discards failure details. The box renders the incomplete sentence either way.
	/// </param>
	public GlobalSearchController(
		IEnumerable<ISearchSource> sources,
		IAfLogger? logger = null,
		TimeSpan? debounce = null,
		int limit = DefaultResultLimit)
	{
		ArgumentNullException.ThrowIfNull(sources);
		// Copied once so a lazy sequence is not re-enumerated on every search.
		_sources = sources.ToList();
		_logger = logger;
		_debounce = debounce ?? DefaultDebounce;
		_limit = limit;
	}

	#region State

	/// <summary>Which sources are selected; <see cref="SearchKinds.All"/> by default.</summary>
	public SearchKinds Kinds { get; set; } = SearchKinds.All;

	/// <summary>The newest term, echoed by the panel's "No results for" line.</summary>
	public string Term { get; private set; } = "";

	/// <summary>The sections of the last completed search, in display order; empty until a search finishes with a term.</summary>
	public IReadOnlyList<SearchSection> Sections { get; private set; } = [];

	/// <summary>True while a search is in flight — the box's only loading state, so the last sections stay readable under it.</summary>
	public bool IsSearching { get; private set; }

	/// <summary>False from construction until a search completes with a non-blank term; the distinction between invitation and "no results".</summary>
	public bool HasSearched { get; private set; }

	/// <summary>True when the newest sections carry an incomplete section — a failed source — so the panel says that was as far as it got rather than implying those rows do not exist.</summary>
	public bool HasIncompleteSection => Sections.Any(s => s.IsIncomplete);

	/// <summary>The first section that found anything — what the closed box shows as its top match. Null until a search completes with a match.</summary>
	public SearchSection? PrimarySection => Sections.FirstOrDefault(s => s.Rows.Count > 0);

	/// <summary>
	/// Raised on state changes: search start, completion, and term clear. Subscribers
	/// must marshal themselves onto their own thread — sources complete off the caller's
	/// sync context. Unsubscribe on teardown.
	/// </summary>
	public event Action? Changed;

	#endregion

	#region Controls

	/// <summary>Searches for <paramref name="term"/>, superseding any search still in flight. Blank clears to the closed state instead — the prompt is the only blank rendering.</summary>
	public async Task SearchAsync(string term)
	{
		Term = term?.Trim() ?? "";
		// Bumping the generation first marks every earlier walk stale before any state below is
		// published.
		var generation = CancelSearch();

		if (string.IsNullOrWhiteSpace(Term))
		{
			Sections = [];
			IsSearching = false;
			HasSearched = false; // no search ran for this, so the invitation returns
			Changed?.Invoke();
			return;
		}

		// Kinds is a flags value; a source runs if any of its bits are selected.
		var selected = _sources.Where(s => (Kinds & s.Kind) != 0).ToList();

		// Nothing selected still counts as a search, so the panel shows "no results" rather than
		// the invitation.
		if (selected.Count == 0)
		{
			Sections = [];
			IsSearching = false;
			HasSearched = true;
			Changed?.Invoke();
			return;
		}

		IsSearching = true;
		Changed?.Invoke();

		var cts = new CancellationTokenSource();
		_cts = cts;
		var token = cts.Token;
		// Captured so logging and every source see the term this walk was started for, even if
		// Term changes meanwhile.
		var searchTerm = Term; // fixed for the whole walk

		try
		{
			if (_debounce > TimeSpan.Zero)
			{
				// Cancelling during the delay throws before any source runs, so a fast typist
				// triggers no fan-out.
				await Task.Delay(_debounce, token).ConfigureAwait(false);
			}

			var results = await Task.WhenAll(
				selected.Select(s => RunSourceAsync(s, searchTerm, token))).ConfigureAwait(false);

			// Checked after WhenAll because a source may ignore the token and finish late; stale
			// results must not overwrite newer sections.
			if (generation != Volatile.Read(ref _generation))
			{
				return; // a newer term owns the box now
			}

			// Sources finish in any order; sorting by display order keeps section order stable
			// across searches.
			Sections = results
				.SelectMany(r => r)
				.OrderBy(s => GlobalSearchPresenter.DisplayOrder(s.Kind))
				.ToList();
			HasSearched = true;
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
			return; // superseded or reset — the newer search clears IsSearching when it lands
		}
		catch (Exception ex)
		{
			_logger?.LogError(ex, "Search failed for term {Term}", searchTerm);
			// A failure that isn't per-source marks every selected source incomplete, but only if
			// this walk is still the newest.
			if (generation == Volatile.Read(ref _generation))
			{
				Sections =
				[
					.. selected
						.Select(s => SearchSection.Failed(
							s.Kind, s.Heading, GlobalSearchPresenter.IncompleteSentence(s.Kind)))
						.OrderBy(s => GlobalSearchPresenter.DisplayOrder(s.Kind)),
				];
				HasSearched = true;
			}
		}
		finally
		{
			// A newer search may already have replaced _cts; clearing only our own avoids
			// detaching the live one.
			if (ReferenceEquals(_cts, cts))
			{
				_cts = null;
			}
			cts.Dispose();

			// Only the newest walk clears the loading flag, so a stale finish cannot hide a search
			// still in flight.
			if (generation == Volatile.Read(ref _generation))
			{
				IsSearching = false;
				Changed?.Invoke();
			}
		}
	}

	/// <summary>
	/// Clears to the closed state. Call from the owning component's <c>Dispose</c>
	/// alongside removing its <see cref="Changed"/> subscription.
	/// </summary>
	public void Reset()
	{
		CancelSearch();
		Term = "";
		Sections = [];
		IsSearching = false;
		HasSearched = false;
		Changed?.Invoke();
	}

	/// <summary>
	/// Cancels any in-flight walk without touching the visible sections. No event is
	/// raised.
	/// </summary>
	public void Cancel()
	{
		CancelSearch();
	}

	#endregion

	#region Internals

	/// <summary>Runs one source, converting a crash into that kind's incomplete section. Cancellation of this walk still propagates — it means the term moved on, not that the source broke.</summary>
	private async Task<IReadOnlyList<SearchSection>> RunSourceAsync(
		ISearchSource source, string term, CancellationToken token)
	{
		try
		{
			return await source.SearchAsync(term, _limit, token).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			// Log before converting, or the detail the incomplete sentence withholds
			// would be lost entirely — the sentence must stay a stub for the users.
			_logger?.LogError(ex, "Search source {Kind} failed for term {Term}", source.Kind, term);
			return
			[
				SearchSection.Failed(
					source.Kind, source.Heading,
					GlobalSearchPresenter.IncompleteSentence(source.Kind)),
			];
		}
	}

	/// <summary>Cancels and detaches the in-flight walk, bumping the generation so its (possibly still queued) completion sees it is stale.</summary>
	private int CancelSearch()
	{
		// Cancel without dispose: the walk that owns the source disposes it in its own finally.
		_cts?.Cancel();
		_cts = null;
		return Interlocked.Increment(ref _generation);
	}

	#endregion
}
