/*
 * Runs an async operation with retries, waiting between failed attempts. Each failure is passed to
 * a caller-supplied predicate; the failure is retried only if the predicate agrees and attempts
 * remain. The wait honours a Retry-After header found by reflection on the exception, or a fixed
 * wait for rate-limit messages. Otherwise it falls back to exponential backoff with random jitter,
 * and every delay is capped at one minute.
 */
using System.Globalization;
using Alvavan.Shared.Logging;

namespace prineVio.Data.Resilience;

public static class RetryHelper
{
    /// <summary>
    /// One shared instance supplies jitter for every call.
    /// </summary>
    private static readonly Random _jitterRandom = new();
    /// <summary>
    /// Exclusive upper bound of the jitter added to exponential backoff.
    /// </summary>
    private const int MaxJitterMs = 1000;
    /// <summary>
    /// Cap applied to every computed delay, including Retry-After values.
    /// </summary>
    private const int MaxDelayMs = 60000;

    /// <summary>
    /// The filter catches only when attempts remain and shouldRetry returns true. The final
    /// attempt's exception, or any exception the predicate rejects, propagates unchanged to the
    /// caller.
    /// </summary>
    public static async Task<T> ExecuteWithRetryAsync<T>(
        Func<Task<T>> operation,
        int maxAttempts,
        int delayMilliseconds,
        Func<Exception, bool> shouldRetry,
        IAfLogger? logger = null)
    {
        var attempt = 1;

        while (attempt <= maxAttempts)
        {
            try
            {
                return await operation();
            }
            catch (Exception ex) when (attempt < maxAttempts && shouldRetry(ex))
            {
                var delay = CalculateDelay(ex, attempt, delayMilliseconds);
                logger?.LogWarning("Attempt {Attempt}/{MaxAttempts} failed: {Message}. Retrying in {Delay}ms...",
                    attempt, maxAttempts, ex.Message, delay);
                await Task.Delay(delay);
            }

            attempt++;
        }

        // Reached only when maxAttempts is below 1, because otherwise the loop either returns or
        // throws; in that case the operation still runs once, without retry.
        return await operation();
    }

    /// <summary>
    /// Same retry loop as the generic overload, for operations that return no value.
    /// </summary>
    public static async Task ExecuteWithRetryAsync(
        Func<Task> operation,
        int maxAttempts,
        int delayMilliseconds,
        Func<Exception, bool> shouldRetry,
        IAfLogger? logger = null)
    {
        var attempt = 1;

        while (attempt <= maxAttempts)
        {
            try
            {
                await operation();
                return;
            }
            catch (Exception ex) when (attempt < maxAttempts && shouldRetry(ex))
            {
                var delay = CalculateDelay(ex, attempt, delayMilliseconds);
                logger?.LogWarning("Attempt {Attempt}/{MaxAttempts} failed: {Message}. Retrying in {Delay}ms...",
                    attempt, maxAttempts, ex.Message, delay);
                await Task.Delay(delay);
            }

            attempt++;
        }

        // As in the generic overload, this runs only when maxAttempts is below 1.
        await operation();
    }

    /// <summary>
    /// Example without Retry-After: base 500 ms on attempt 3 gives 500 × 4 = 2000 ms plus 0–999 ms
    /// of jitter. With a Retry-After of 5 seconds, the delay is 5000 ms plus 0–499 ms.
    /// </summary>
    private static int CalculateDelay(Exception ex, int attempt, int baseDelayMs)
    {
        var retryAfterMs = ExtractRetryAfterMs(ex);
        if (retryAfterMs.HasValue)
        {
            var jitter = _jitterRandom.Next(0, 500);
            return Math.Min(retryAfterMs.Value + jitter, MaxDelayMs);
        }

        // The delay doubles with each attempt: attempt 1 uses the base delay, attempt 2 twice the
        // base, and so on.
        var backoff = baseDelayMs * (int)Math.Pow(2, attempt - 1);
        var randomJitter = _jitterRandom.Next(0, MaxJitterMs);
        return Math.Min(backoff + randomJitter, MaxDelayMs);
    }

    /// <summary>
    /// Looks for a public Headers property whose value is an IDictionary of string to
    /// IEnumerable&lt;string&gt;. Other exception shapes skip straight to the message check.
    /// </summary>
    private static int? ExtractRetryAfterMs(Exception ex)
    {
        // Try Headers property
        var type = ex.GetType();
        var headersProperty = type.GetProperty("Headers");
        if (headersProperty?.GetValue(ex) is IDictionary<string, IEnumerable<string>> headers)
        {
            if (headers.TryGetValue("Retry-After", out var retryValues))
            {
                var retryAfter = retryValues.FirstOrDefault();
                if (!string.IsNullOrEmpty(retryAfter))
                {
                    // Only the first header value is used. An integer value counts as seconds; for
                    // example, "120" gives 120000 ms, which CalculateDelay later caps to 60000.
                    if (int.TryParse(retryAfter, out var seconds))
                    {
                        return seconds * 1000; // Convert seconds to ms
                    }

                    if (DateTime.TryParse(retryAfter, CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date))
                    {
                        // A date in the past or present returns null directly, so the message
                        // check is not tried and backoff applies instead.
                        var diff = (int)(date - DateTime.UtcNow).TotalMilliseconds;
                        return diff > 0 ? diff : null;
                    }
                }
            }
        }

        // Fallback: Try Message for 429 indicators
        if (ex.Message.Contains("429") ||
            ex.Message.Contains("Too Many Requests") ||
            ex.Message.Contains("rate limit", StringComparison.OrdinalIgnoreCase))
        {
            // A fixed 30 seconds applies when the message hints at rate limiting. "429" and "Too
            // Many Requests" are matched case-sensitively, and "rate limit" is matched ignoring
            // case.
            return 30000;
        }

        // Null makes CalculateDelay use exponential backoff.
        return null;
    }
}
