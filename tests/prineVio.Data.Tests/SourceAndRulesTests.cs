/*
 * Checks the source database classes' connection tests against a live MariaDB and against
 * unreachable servers, then the shared helpers the services rest on: a keyed load cache, paged
 * draining, and retry with a transient-failure filter. The cache, paging and retry tests need no
 * server. They drive the helpers with local delegates that count their calls, so each assertion is
 * about how many loads, pages or attempts took place.
 */
using prineVio.Contracts;
using prineVio.Data.Api;
using prineVio.Data.Databases;
using prineVio.Data.Resilience;

namespace prineVio.Data.Tests;

/// <summary>Source database configuration, and the caching, paging and retry rules the services rest on.</summary>
public class SourceAndRulesTests
{
    [Fact]
    public async Task MariaDB_answers_the_connection_test()
    {
        // The connection string comes from the PRINEVIO_TEST_MYSQL environment variable; the
        // assertion message says where it is set.
        var connection = Environment.GetEnvironmentVariable("PRINEVIO_TEST_MYSQL");
        Assert.False(string.IsNullOrEmpty(connection), "PRINEVIO_TEST_MYSQL is not set (tests/run sets it)");

        Assert.True(await new MySqlDatabase(connection).TestConnectionAsync());
    }

    [Fact]
    public async Task A_database_that_cannot_be_reached_fails_its_connection_test()
    {
        // Nothing is expected to answer on loopback port 1; maxRetries 1 and a 3-second timeout
        // keep the failure quick, and TestConnectionAsync reports it as false rather than
        // throwing.
        Assert.False(await new OracleDatabase("Data Source=127.0.0.1:1/none;User Id=x;Password=y;Connection Timeout=3", maxRetries: 1).TestConnectionAsync());
        Assert.False(await new MySqlDatabase("Server=127.0.0.1;Port=1;User ID=x;Password=y;Connection Timeout=3", maxRetries: 1).TestConnectionAsync());
    }

    [Fact]
    public async Task The_cache_coalesces_loads_keeps_them_until_invalidated_and_reloads_on_force()
    {
        var cache = new IndexSpaceCache(TimeSpan.FromMinutes(1));
        var loads = 0;
        var gate = new TaskCompletionSource();
        // Each load bumps the shared counter and then waits on the gate, so the ResourceId in a
        // result shows which load produced it.
        async Task<IReadOnlyList<ApiIndexReclaimableSpaceDto>> Load(CancellationToken ct)
        {
            Interlocked.Increment(ref loads);
            await gate.Task;
            return [new ApiIndexReclaimableSpaceDto { ResourceId = loads, ReservedBytes = 10 }];
        }

        // Both calls start while the first load is held at the gate; getting the same list
        // instance from both, with a count of 1, shows the second call joined the pending load.
        var first = cache.GetAsync("t1", Load, false, default);
        var second = cache.GetAsync("t1", Load, false, default);
        gate.SetResult();
        Assert.Same(await first, await second);
        Assert.Equal(1, loads);

        // A later call for t1 returns load 1 from the cache; force true reloads and gives 2,
        // InvalidateAll makes the next read load 3, and the new key t2 loads on its own, giving 4.
        Assert.Equal(1, (await cache.GetAsync("t1", Load, false, default))[0].ResourceId);
        Assert.Equal(2, (await cache.GetAsync("t1", Load, true, default))[0].ResourceId);
        cache.InvalidateAll();
        Assert.Equal(3, (await cache.GetAsync("t1", Load, false, default))[0].ResourceId);
        Assert.Equal(4, (await cache.GetAsync("t2", Load, false, default))[0].ResourceId);
    }

    [Fact]
    public async Task Paged_reads_stop_on_a_short_page_or_at_the_ceiling()
    {
        var rows = Enumerable.Range(0, 5).ToList();
        var offsets = new List<int>();
        // Returns up to two rows from the offset and records each offset requested.
        Task<List<int>> Page(int offset)
        {
            offsets.Add(offset);
            return Task.FromResult(rows.Skip(offset).Take(2).ToList());
        }

        // With five rows and a page size of 2, the pages hold 2, 2 and 1 rows; the short third
        // page ends the drain, so offsets 0, 2 and 4 are requested and no fourth.
        Assert.Equal(rows, await PagedReads.DrainAsync(Page, 2));
        Assert.Equal([0, 2, 4], offsets);

        var capped = false;
        // A ceiling of 4 stops after two full pages of 4 rows and calls onCeilingHit.
        Assert.Equal(4, (await PagedReads.DrainAsync(Page, 2, ceiling: 4, onCeilingHit: () => capped = true)).Count);
        Assert.True(capped);
    }

    [Fact]
    public async Task Retries_cover_transient_failures_only()
    {
        var attempts = 0;
        // The delegate fails twice with TimeoutException and succeeds on the third attempt, so
        // with 3 attempts allowed the value 42 comes back after exactly 3 calls.
        var value = await RetryHelper.ExecuteWithRetryAsync(async () =>
        {
            await Task.Yield();
            if (++attempts < 3) throw new TimeoutException();
            return 42;
        }, 3, 1, ex => ex is TimeoutException);
        Assert.Equal((42, 3), (value, attempts));

        attempts = 0;
        // An exception the predicate does not accept propagates at once, after a single attempt.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RetryHelper.ExecuteWithRetryAsync<int>(
            () => { attempts++; throw new InvalidOperationException(); }, 3, 1, ex => ex is TimeoutException));
        Assert.Equal(1, attempts);

        attempts = 0;
        // When every attempt fails transiently, a TimeoutException propagates after the 2 allowed
        // attempts.
        await Assert.ThrowsAsync<TimeoutException>(() => RetryHelper.ExecuteWithRetryAsync<int>(
            () => { attempts++; throw new TimeoutException(); }, 2, 1, ex => ex is TimeoutException));
        Assert.Equal(2, attempts);
    }
}
