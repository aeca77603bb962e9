using System.Text;
using prineVio.Collector.Core.Cache;
using prineVio.Collector.Core.Change;
using Xunit;

namespace prineVio.Collector.Tests;

public class StoreTests
{
    [Fact]
    public void Encrypted_stores_keep_what_was_written_across_reopening_and_are_not_plain_SQLite()
    {
        var db = Path.Combine(TestEnv.TempDir(), "collector.db");
        var ran = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);

        using (var settings = new CollectorSettingsStore(db, TestEnv.Log<CollectorSettingsStore>()))
            settings.Set(CollectorSettingKeys.IntervalSeconds, "60");
        new ScriptRunStore(db, TestEnv.Log<ScriptRunStore>()).RecordRuns("pg", new Dictionary<string, DateTime> { ["pg.instance"] = ran });
        new ChangeCheckpointStore(db, TestEnv.Log<ChangeCheckpointStore>()).Save("pg", "audit", new ChangeCheckpoint("audit_1.sqlaudit", 4096));

        using (var settings = new CollectorSettingsStore(db, TestEnv.Log<CollectorSettingsStore>()))
            Assert.Equal("60", settings.Get(CollectorSettingKeys.IntervalSeconds));
        Assert.Equal(ran, new ScriptRunStore(db, TestEnv.Log<ScriptRunStore>()).GetLastRuns("pg")["pg.instance"]);
        Assert.Equal(new ChangeCheckpoint("audit_1.sqlaudit", 4096),
            new ChangeCheckpointStore(db, TestEnv.Log<ChangeCheckpointStore>()).Get("pg", "audit"));

        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        var header = new byte[16];
        using (var file = new FileStream(db, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            file.ReadExactly(header);
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(header));
    }
}
