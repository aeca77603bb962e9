#if PRINEVIO_ENTERPRISE
using System;
using System.Collections.Generic;
using System.Globalization;
using Desktop.Core.Check;
using Desktop.Core.LocalCache.ReferenceData;

namespace prineVio.Checks.Advanced;

/// <summary>
/// Parses the per-column observations emitted by the column scanners and grades each column's
/// suitability for its current declared data type.
/// </summary>
/// <remarks>
/// The facets are read per column under the <c>db.mssql.database.table.column</c> (quick) or
/// <c>db.mssql.database.table.column_deep</c> (deep) facet prefix:
/// <code>
/// data_type                      - current declared SQL Server type (e.g. 'varchar', 'int', 'decimal')
/// schema_name                    - schema that owns the table
/// declared_max_length            - declared max byte length (-1 = MAX; 0 if not applicable)
/// actual_max_length              - longest observed non-blank value in bytes
/// used_chars                     - longest observed value in CHARACTERS (code points). For
///                                  nvarchar/nchar this is the better metric since the byte
///                                  length is twice the character count.
/// sampled_rows                   - rows actually scanned
/// total_rows                     - total rows in the table
/// can_bit / can_tinyint / can_smallint / can_int / can_bigint - 1/0/null (null = not analyzed)
/// can_decimal                    - 1/0/null
/// can_date / can_datetime2       - 1/0/null
/// can_ascii                      - 1/0/null (every observed value would round-trip through varchar)
/// </code>
/// </remarks>
public static class DataTypeSuitabilityRules
{
    /// <summary>
    /// Facet prefix of the quick per-column suitability metrics.
    /// Lowercased with dots as the canonical separator.
    /// </summary>
    public const string QuickFacetPrefix = "db.mssql.database.table.column";

    /// <summary>
    /// Facet prefix of the per-column suitability metrics written by the table-by-table deep scan
    /// of user-table values.
    /// </summary>
    public const string DeepFacetPrefix = "db.mssql.database.table.column_deep";

    /// <summary>
    /// The <c>ResourceType</c> name of the column resources <see cref="ReadColumnAudits"/> reads.
    /// </summary>
    public const string ColumnResourceType = "db.mssql.database.table.column";

    /// <summary>
    /// Fixed TOP-N row sample size the quick scan reads per (db.table.column).
    /// </summary>
    public const int QuickSampleTopRows = 10_000;

    /// <summary>Reads the suitability metrics of every column below a table resource.</summary>
    /// <remarks>
    /// Children that are not column resources, or that carry no <c>data_type</c> facet, are skipped.
    /// </remarks>
    /// <param name="table">The <c>db.mssql.database.table</c> resource to read columns from.</param>
    /// <param name="facetPrefix">Facet prefix (default <see cref="QuickFacetPrefix"/>).</param>
    public static IEnumerable<ColumnAudit> ReadColumnAudits(IResourceNode table, string facetPrefix = QuickFacetPrefix)
    {
        foreach (var child in table.Children)
        {
            if (!string.Equals(child.ResourceTypeName, ColumnResourceType, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string? dataType = child.GetAttribute(facetPrefix + ".data_type");
            if (string.IsNullOrEmpty(dataType))
            {
                continue;
            }
            yield return new ColumnAudit
            {
                ColumnName = child.Name,
                SchemaName = child.GetAttribute(facetPrefix + ".schema_name") ?? string.Empty,
                DataType = dataType,
                DeclaredMaxLength = TryParseInt(child.GetAttribute(facetPrefix + ".declared_max_length")),
                ActualMaxLength = TryParseLong(child.GetAttribute(facetPrefix + ".actual_max_length")),
                UsedChars = TryParseLong(child.GetAttribute(facetPrefix + ".used_chars")),
                SampledRows = TryParseLong(child.GetAttribute(facetPrefix + ".sampled_rows")),
                TotalRows = TryParseLong(child.GetAttribute(facetPrefix + ".total_rows")),
                CanBit = TryParseBool(child.GetAttribute(facetPrefix + ".can_bit")),
                CanTinyint = TryParseBool(child.GetAttribute(facetPrefix + ".can_tinyint")),
                CanSmallint = TryParseBool(child.GetAttribute(facetPrefix + ".can_smallint")),
                CanInt = TryParseBool(child.GetAttribute(facetPrefix + ".can_int")),
                CanBigint = TryParseBool(child.GetAttribute(facetPrefix + ".can_bigint")),
                CanDecimal = TryParseBool(child.GetAttribute(facetPrefix + ".can_decimal")),
                CanDate = TryParseBool(child.GetAttribute(facetPrefix + ".can_date")),
                CanDatetime2 = TryParseBool(child.GetAttribute(facetPrefix + ".can_datetime2")),
                CanAscii = TryParseBool(child.GetAttribute(facetPrefix + ".can_ascii")),
            };
        }
    }

    /// <summary>
    /// Length-tier ladder for VARCHAR / CHAR / NVARCHAR / NCHAR / VARBINARY / BINARY. We pick
    /// the smallest tier that still fits the observed max length.
    /// </summary>
    public static readonly int[] StringBuckets = { 50, 100, 250, 500, 1000, 2000, 4000, 8000 };

    /// <summary>
    /// Returns the smallest tier that is at least <paramref name="actual"/> or, if the value is
    /// larger than the last tier, the last tier itself. Caller is responsible for converting
    /// bytes ↔ chars when N is a character count (nvarchar/nchar).
    /// </summary>
    private static int NextBucket(long actual)
    {
        foreach (int b in StringBuckets)
        {
            if (actual <= b) return b;
        }
        return StringBuckets[StringBuckets.Length - 1];
    }

    /// <summary>
    /// Evaluates one <see cref="ColumnAudit"/> against the suitability rules and returns the
    /// best recommendation, or <c>null</c> if no narrowing/retype is justified. The order of
    /// evaluation is significant: retype rules (string→int etc.) take priority over length
    /// downsizing because changing the type subsumes the length question.
    /// </summary>
    public static TypeSuitabilityRecommendation? Evaluate(ColumnAudit col)
    {
        string dtype = col.DataType.ToLowerInvariant();

        // ----- Retype rules (string → int/date/decimal) take priority -----
        var retype = EvaluateRetype(col, dtype);
        if (retype is not null) return retype;

        // ----- Length-narrow rules (varchar / char / nvarchar / nchar / varbinary) -----
        if (dtype == "varchar" || dtype == "nvarchar" || dtype == "varbinary")
        {
            // Already MAX? Suggest the smallest tier that fits the observed value.
            if (col.DeclaredMaxLength == -1 && col.ActualMaxLength is { } actualBytes)
            {
                long actual = actualBytes;
                int cap = dtype switch
                {
                    "varchar" => TSqlTypeWidths.VarcharMaxBytes,
                    "nvarchar" => TSqlTypeWidths.NvarcharMaxBytes,
                    _ => TSqlTypeWidths.VarbinaryMaxBytes,
                };
                if (actual <= cap)
                {
                    int tier = NextBucket(dtype == "nvarchar" ? ((actual + 1) / 2) : actual);
                    string from = $"{dtype}(MAX)";
                    string to = dtype == "nvarchar" ? $"nvarchar({Math.Min(tier, 4000)})" : $"{dtype}({tier})";
                    string unit = dtype == "nvarchar" ? "chars" : "bytes";
                    long shown = dtype == "nvarchar" ? ((actual + 1) / 2) : actual;

                    return new TypeSuitabilityRecommendation
                    {
                        Rule = "string_length",
                        FromType = from,
                        ToType = to,
                        Reason = $"Largest stored value is {shown} {unit} — fits the non-MAX form. "
                               + $"Frees the column from LOB storage and tightens memory grants.",
                        Findings = new List<string>
                        {
                            $"Declared: {from}",
                            $"Observed max length: {shown} {unit}",
                            $"Suggested: {to}",
                        },
                    };
                }
            }
        }

        if (dtype == "char" || dtype == "nchar")
        {
            // Use UsedChars (CHARACTERS, not bytes) for the char-vs-declared comparison, since
            // the declared length of nchar is stored in bytes and halved to characters here.
            if (col.UsedChars is { } usedChars && col.DeclaredMaxLength is { } declMax && declMax > 0)
            {
                int declChars = dtype == "nchar" ? declMax / 2 : declMax;
                if (usedChars < declChars && declChars > 0)
                {
                    // NextBucket returns a character-count tier (50, 100, 250, ... 8000).
                    // For char, the byte cost is the same as the char count (1 byte/char). For
                    // nchar, the byte cost is the char count × 2, so the cap is halved only
                    // for the nchar branch.
                    int tier = NextBucket(usedChars);
                    if (tier > declChars) tier = declChars;
                    int cap = dtype == "nchar" ? TSqlTypeWidths.NvarcharMaxBytes / 2 : TSqlTypeWidths.VarcharMaxBytes;
                    if (tier > cap) tier = cap;
                    string from = $"{dtype}({declChars})";
                    string sibling = dtype == "nchar" ? "nvarchar" : "varchar";
                    string to = $"{sibling}({tier})";
                    int bytesPerChar = dtype == "nchar" ? 2 : 1;
                    long savePerRowFull = (declChars - usedChars) * bytesPerChar;
                    // Subtract the varchar length overhead (2 bytes per row) — the displayed
                    // figure is net per-row footprint, not the static declared-minus-tier delta.
                    int savePerRow = savePerRowFull > 2 ? (int)(savePerRowFull - 2) : 0;

                    return new TypeSuitabilityRecommendation
                    {
                        Rule = "fixed_string_length",
                        FromType = from,
                        ToType = to,
                        BytesSavedPerRow = savePerRow > 0 ? savePerRow : null,
                        Reason = $"Column is declared {from} but the longest non-blank value is "
                               + $"{usedChars} char(s). Converting to {sibling} eliminates trailing-space padding.",
                        Findings = new List<string>
                        {
                            $"Declared: {from}",
                            $"Longest non-blank value: {usedChars} char(s)",
                            $"Suggested: {to}",
                            savePerRow > 0
                                ? $"Storage saving: up to ~{savePerRow} byte(s) per row (varies — varchar adds a 2-byte length prefix)"
                                : $"Storage saving: minimal — slack is small relative to the varchar overhead",
                        },
                    };
                }
            }
        }

        // ----- Unicode → ASCII (byte-level: nvarchar/nchar whose every value round-trips) -----
        if ((dtype == "nvarchar" || dtype == "nchar") && col.CanAscii == true)
        {
            // Drop the 'n' prefix, keeping the variable/fixed length form of the type.
            string sibling = dtype == "nvarchar" ? "varchar" : "char";
            string length = col.DeclaredMaxLength is { } d && d > 0 ? (d / 2).ToString(CultureInfo.InvariantCulture) : "MAX";
            string from = col.DeclaredMaxLength == -1 ? $"{dtype}(MAX)" : $"{dtype}({length})";
            string to = $"{sibling}({length})";
            return new TypeSuitabilityRecommendation
            {
                Rule = "unicode_unused",
                FromType = from,
                ToType = to,
                Reason = $"No scanned value uses a non-ASCII character — {sibling} stores the same data in half the bytes.",
                Findings = new List<string>
                {
                    $"Declared: {from}",
                    $"Every scanned value is representable in a non-Unicode type",
                    $"Suggested: {to}",
                },
            };
        }

        return null;
    }

    /// <summary>
    /// Evaluates type-retype opportunities: string→int, string→date, int→smaller int, etc.
    /// Picks the smallest type whose corresponding can_* rule is true. For integer columns
    /// the rule covers the full ladder downward (bigint → int → smallint → tinyint → bit).
    /// </summary>
    private static TypeSuitabilityRecommendation? EvaluateRetype(ColumnAudit col, string dtype)
    {
        bool srcIsString = dtype == "varchar" || dtype == "nvarchar" || dtype == "char" || dtype == "nchar";
        bool srcIsInt = dtype == "bigint" || dtype == "int" || dtype == "smallint";
        bool srcIsTemporalText = dtype == "datetime" || dtype == "datetime2" || dtype == "smalldatetime";

        if (!srcIsString && !srcIsInt && !srcIsTemporalText) return null;

        // Pick the narrowest target whose can_* rule is true.
        string? target = null;
        if (col.CanBit == true) target = "bit";
        else if (col.CanTinyint == true) target = "tinyint";
        else if (col.CanSmallint == true && dtype != "smallint") target = "smallint";
        else if (col.CanInt == true && dtype != "smallint" && dtype != "int") target = "int";
        else if (srcIsString && col.CanBigint == true) target = "bigint";
        else if ((srcIsString || srcIsTemporalText) && col.CanDate == true) target = "date";
        else if (srcIsString && col.CanDatetime2 == true) target = "datetime2(0)";
        else if (srcIsString && col.CanDecimal == true) target = "decimal(38, 10)";

        if (target is null) return null;

        int? savedBytes = null;
        if (srcIsInt)
        {
            int srcWidth = dtype switch { "bigint" => TSqlTypeWidths.BigintBytes, "int" => TSqlTypeWidths.IntBytes, _ => TSqlTypeWidths.SmallintBytes };
            int tgtWidth = target switch { "bit" => TSqlTypeWidths.BitBytes, "tinyint" => TSqlTypeWidths.TinyintBytes, "smallint" => TSqlTypeWidths.SmallintBytes, _ => TSqlTypeWidths.IntBytes };
            savedBytes = srcWidth - tgtWidth;
        }

        bool hasSaving = savedBytes is > 0;
        var findings = new List<string>
        {
            $"Declared: {dtype}",
            $"Every scanned value converts cleanly to {target}",
            $"Suggested: {target}",
        };
        if (hasSaving) findings.Add($"Storage saving: {savedBytes} byte(s) per row");

        return new TypeSuitabilityRecommendation
        {
            Rule = srcIsInt ? "integer_range" : "string_retype",
            FromType = dtype,
            ToType = target,
            Reason = $"Every scanned non-null value converts cleanly to {target}"
                   + (hasSaving ? $", saving {savedBytes} byte(s) per row plus index-key width." : "."),
            Findings = findings,
            BytesSavedPerRow = hasSaving ? savedBytes : null,
        };
    }

    /// <summary>Tolerant integer parse (blank/garbage -> null).</summary>
    private static int? TryParseInt(string? s) =>
        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : null;

    /// <summary>Tolerant integer parse (blank/garbage -> null).</summary>
    private static long? TryParseLong(string? s) =>
        long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : null;

    /// <summary>Tolerant bool parse ('True'/'False'/'1'/'0'/blank).</summary>
    private static bool? TryParseBool(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        if (bool.TryParse(s, out bool v)) return v;
        if (s == "1") return true;
        if (s == "0") return false;
        return null;
    }

    /// <summary>
    /// T-SQL column type widths in bytes: VARCHAR_MAX_BYTES=8000, NVARCHAR_MAX_BYTES=8000,
    /// VARBINARY_MAX_BYTES=8000, BIGINT_BYTES=8, INT_BYTES=4, SMALLINT_BYTES=2, TINYINT_BYTES=1,
    /// BIT_BYTES=1.
    /// </summary>
    private static class TSqlTypeWidths
    {
        public const int VarcharMaxBytes = 8000;
        public const int NvarcharMaxBytes = 8000;
        public const int VarbinaryMaxBytes = 8000;
        public const int BigintBytes = 8;
        public const int IntBytes = 4;
        public const int SmallintBytes = 2;
        public const int TinyintBytes = 1;
        public const int BitBytes = 1;
    }
}
#endif
