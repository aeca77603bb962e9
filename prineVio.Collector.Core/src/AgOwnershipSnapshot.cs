/*
 * Pairs a UTC observation time with the names listed as not owned.
 */
using System;
using System.Collections.Generic;

namespace prineVio.Collector.Core;

public sealed record AgOwnershipSnapshot(DateTime ObservedUtc, IReadOnlyList<string> NotOwned);
