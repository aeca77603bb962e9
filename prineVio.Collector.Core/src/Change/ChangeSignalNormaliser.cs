/*
 * Turns one event XML record into a NormalisedChangeSignal, or null when the record is blank,
 * malformed, unnamed or not in a committed DDL phase. Named data and action fields are gathered
 * into one case-insensitive map. The signal is then built from that map: numbers are parsed
 * leniently, the action comes from the event name, SQL text is reduced by the given policy, and
 * the caller's file name and offset are attached as the resume position.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace prineVio.Collector.Core.Change;

/// <summary>
///     Maps one Extended Events / audit record — an XML document whose <c>name</c>
///     attribute names the event — into a <see cref="NormalisedChangeSignal"/>.
/// </summary>
public static class ChangeSignalNormaliser
{
    private const int TruncatedLength = 256;
    /// <summary>
    /// The returned signal carries fileName and offset unchanged, so the caller decides which
    /// position a record stands for.
    /// </summary>
    public static NormalisedChangeSignal? FromXeEventXml(
        string eventXml,
        ChangeSourceKind source,
        string? fileName,
        long offset,
        SqlTextPolicy policy)
    {
        if (string.IsNullOrWhiteSpace(eventXml))
        {
            return null;
        }

        XElement root;

        try
        {
            root = XElement.Parse(eventXml);
        }
        catch (XmlException)
        {
            return null;
        }

        var eventName = root.Attribute("name")?.Value;
        if (string.IsNullOrEmpty(eventName))
        {
            return null;
        }

        // Keys ignore case and later entries overwrite earlier ones, so an action element replaces
        // a data element of the same name because actions are enumerated after all data elements.
        Dictionary<string, string?> fields = new(StringComparer.OrdinalIgnoreCase);

        // A field carries its content in a <text> element or, failing that, in a
        // <value> element; take whichever is present so one loop serves both.
        foreach (var field in root.Elements("data").Concat(root.Elements("action")))
        {
            var fieldName = field.Attribute("name")?.Value;
            if (!string.IsNullOrEmpty(fieldName))
            {
                fields[fieldName] = field.Element("text")?.Value ?? field.Element("value")?.Value;
            }
        }

        // For example, a ddl_phase of "begin" drops the record, while "Commit " or "1" keeps it.
        if (!IsCommittedPhase(fields.GetValueOrDefault("ddl_phase")))
        {
            return null;
        }

        return new NormalisedChangeSignal
        {
            TimestampUtc = ParseUtc(root.Attribute("timestamp")?.Value),
            Source = source,
            SourceEventName = eventName,
            Action = ActionFor(eventName),
            DatabaseId = ParseInt(fields.GetValueOrDefault("database_id")),
            DatabaseName = fields.GetValueOrDefault("database_name"),
            ObjectId = ParseInt(fields.GetValueOrDefault("object_id")),
            RelatedObjectId = ParseInt(fields.GetValueOrDefault("related_object_id")),
            IndexId = ParseInt(fields.GetValueOrDefault("index_id")),
            SchemaName = fields.GetValueOrDefault("schema_name"),
            ObjectName = fields.GetValueOrDefault("object_name"),
            ObjectType = fields.GetValueOrDefault("object_type"),
            ServerPrincipalName = fields.GetValueOrDefault("server_principal_name"),
            ClientHostName = fields.GetValueOrDefault("client_hostname"),
            ClientAppName = fields.GetValueOrDefault("client_app_name"),
            SessionId = ParseInt(fields.GetValueOrDefault("session_id")),
            TransactionId = ParseLong(fields.GetValueOrDefault("transaction_id")),
            SqlText = ApplySqlTextPolicy(fields.GetValueOrDefault("sql_text"),policy),

            CheckpointFileName = fileName,
            CheckpointOffset = offset
        };
    }

    public static bool IsCommittedPhase(string? ddlPhase)
    {
        if (string.IsNullOrWhiteSpace(ddlPhase))
        {
            // An absent phase is treated as committed.
            return true;
        }

        var phase = ddlPhase.Trim();
        // Trimming lets padded values match; any other value, such as "0" or "rollback", counts as
        // not committed.
        return phase.Equals("commit", StringComparison.OrdinalIgnoreCase) || phase == "1";
    }

    /// <summary>
    ///     Applies the SQL text policy at collection (fingerprint, redact and truncate,
    ///     or keep in full), so nothing downstream holds more text than the policy allows.
    /// </summary>
    public static string? ApplySqlTextPolicy(string? sqlText, SqlTextPolicy policy)
    {
        // Empty text gives null under every policy, so downstream code cannot tell a missing
        // statement from one the policy withheld.
        if (string.IsNullOrEmpty(sqlText) || policy is SqlTextPolicy.None)
        {
            return null;
        }

        // Truncated redacts before cutting, so a secret that crosses the cut is still masked. A
        // 300-character redacted text becomes its first 256 characters plus "…", which is 257 in
        // all. An unrecognised policy value yields null.
        return policy switch
        {
            SqlTextPolicy.Fingerprint => Fingerprint(sqlText),
            SqlTextPolicy.Truncated => Redact(sqlText) is var redacted && redacted.Length <= TruncatedLength
                ? redacted
                : string.Concat(redacted.AsSpan(0, TruncatedLength), "…"),
            SqlTextPolicy.Full => sqlText,
            _ => null
        };
    }

    /// <summary>
    /// The literal may use an N prefix and doubled quotes, so 'a''b' is matched as one value. If
    /// matching exceeds the 100 ms timeout, Replace throws a RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex SecretPattern = new(
        @"(?i)\b(IDENTIFIED\s+BY|PASSWORD\s*=|SECRET\s*=|PWD\s*=)\s*N?'(?:[^']|'')*'",
        RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Group 1 keeps the keyword and its equals sign, and the literal becomes '***'. For example,
    /// PWD='a''b' becomes PWD= '***'.
    /// </summary>
    private static string Redact(string sql) => SecretPattern.Replace(sql, "$1 '***'");

    /// <summary>
    /// The text is trimmed before hashing, so whitespace around it does not change the fingerprint.
    /// The result keeps the first 32 lowercase hex characters, which is 128 bits of the SHA-256
    /// digest.
    /// </summary>
    private static string Fingerprint(string sql)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sql.Trim())))
            .ToLowerInvariant()[..32];

    /// <summary>
    /// Names are compared case-sensitively, and any name other than these three maps to Occurred.
    /// </summary>
    private static ChangeAction ActionFor(string eventName)
        => eventName switch
        {
            "object_created" => ChangeAction.Created,
            "object_altered" => ChangeAction.Altered,
            "object_deleted" => ChangeAction.Deleted,
            _ => ChangeAction.Occurred
        };

    /// <summary>
    /// A timestamp without an offset is read as UTC. A missing or unparsable timestamp falls back
    /// to the current time rather than failing the record.
    /// </summary>
    private static DateTime ParseUtc(string? value)
    {
        return !DateTime.TryParse(value,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                   out var parsed)
            ? DateTime.UtcNow
            : parsed;
    }

    /// <summary>
    /// Non-numeric or out-of-range text gives null instead of throwing.
    /// </summary>
    private static int? ParseInt(string? value)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static long? ParseLong(string? value)
        => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
}
