/*
 * Checks the collector's SQLite cache. The settings, script-run and change-checkpoint stores share
 * one database file, read back what they wrote after being reopened, and leave that file without
 * the plain SQLite header. Applying attribute deltas pulled from the API is also checked against
 * local values that are newer, older, or belong to an unknown resource. Each test uses its own
 * temporary directory.
 */
using System.Text;
using prineVio.Collector.Core.Cache;
using prineVio.Collector.Core.Change;
using prineVio.Collector.Core.Models;
using prineVio.Contracts;
using Xunit;

namespace prineVio.Collector.Tests;

public class StoreTests
{
    [Fact]
    public void Encrypted_stores_keep_what_was_written_across_reopening_and_are_not_plain_SQLite()
    {
        var db = Path.Combine(TestEnv.TempDir(), "collector.db");
        // A fixed UTC instant lets the reopened script-run store be compared for exact equality.
        var ran = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);

        // All three stores open the same file path. The settings store is disposed before it is
        // reopened for reading.
        using (var settings = new CollectorSettingsStore(db, TestEnv.Log<CollectorSettingsStore>()))
            settings.Set(CollectorSettingKeys.IntervalSeconds, "60");
        new ScriptRunStore(db, TestEnv.Log<ScriptRunStore>()).RecordRuns("pg", new Dictionary<string, DateTime> { ["pg.instance"] = ran });
        new ChangeCheckpointStore(db, TestEnv.Log<ChangeCheckpointStore>()).Save("pg", "audit", new ChangeCheckpoint("audit_1.sqlaudit", 4096));

        using (var settings = new CollectorSettingsStore(db, TestEnv.Log<CollectorSettingsStore>()))
            Assert.Equal("60", settings.Get(CollectorSettingKeys.IntervalSeconds));
        Assert.Equal(ran, new ScriptRunStore(db, TestEnv.Log<ScriptRunStore>()).GetLastRuns("pg")["pg.instance"]);
        Assert.Equal(new ChangeCheckpoint("audit_1.sqlaudit", 4096),
            new ChangeCheckpointStore(db, TestEnv.Log<ChangeCheckpointStore>()).Get("pg", "audit"));

        // Clearing the connection pools releases any pooled handles, so the header is read from
        // the file as it stands on disk.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        var header = new byte[16];
        using (var file = new FileStream(db, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            file.ReadExactly(header);
        // A plain SQLite file begins with the 16-byte ASCII text "SQLite format 3" followed by a
        // NUL. A different header shows the file is not stored in plain form.
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(header));
    }

    [Fact]
    public void Pulled_attributes_leave_a_dirty_newer_local_value_and_replace_an_older_one()
    {
        var db = Path.Combine(TestEnv.TempDir(), "collector.db");
        var guid = Guid.NewGuid();
        // Against this server time, the local session count was observed 5 minutes later and the
        // local server version 5 minutes earlier.
        var server = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        var payload = new CollectionPayload();
        payload.Resources.Add(new Resource { ExternalId = "pg://db1", Name = "db1", Type = "db.postgres.instance", ResourceGuid = guid });
        payload.Attributes.Add(new ResourceAttribute { ResourceExternalId = "pg://db1", Key = "db.postgres.sessions", Value = "5",
            ValueType = "int", AttributeTypeId = 3003, ObservedUtc = server.AddMinutes(5) });
        payload.Attributes.Add(new ResourceAttribute { ResourceExternalId = "pg://db1", Key = "db.postgres.server_version", Value = "15.1",
            AttributeTypeId = 3001, ObservedUtc = server.AddMinutes(-5) });

        using var writer = new SqliteCacheWriter(db, TestEnv.Log<SqliteCacheWriter>());
        // Writing the payload records the resource and both attributes as local values that are
        // still to be uploaded.
        writer.Write(payload);
        // The three deltas are an older server value for sessions, a newer server value for
        // server_version, and a value for a resource guid the cache has never seen.
        var applied = writer.ApplyDeltas(
        [
            new ApiAttributeDto { ResourceGuid = guid, AttributeTypeId = 3003, ValueInt = 9, ObservedUtc = server },
            new ApiAttributeDto { ResourceGuid = guid, AttributeTypeId = 3001, ValueString = "15.2", ObservedUtc = server },
            new ApiAttributeDto { ResourceGuid = Guid.NewGuid(), AttributeTypeId = 3001, ValueString = "16.0", ObservedUtc = server },
        ]);

        // The three deltas are accounted for as one touched, one skipped and one conflict.
        Assert.Equal(new ApplyDeltasResult(AttributesTouched: 1, AttributesSkipped: 1, Conflicts: 1), applied);
        using var reader = new SqliteCacheReader(db, TestEnv.Log<SqliteCacheReader>());
        var cached = reader.ReadSnapshot().Attributes.ToDictionary(a => a.Key, a => a.Value);
        Assert.Equal("5", cached["db.postgres.sessions"]);
        // The newer server value replaces the older local "15.1", while the local sessions value
        // "5" stays.
        Assert.Equal("15.2", cached["db.postgres.server_version"]);
        // The resource and the kept local value are still to be uploaded; the adopted value is not.
        Assert.Equal(2, reader.CountPending().count);
    }
}
