using Microsoft.Data.SqlClient;
using Stubs.SqlServer;
using Xunit;

namespace SqlServer.Tests;

// The stand-in is what the SQL Server jobs' tests run on, so SqlClient must read it as it reads a server.
public class StandInTests
{
    private const string FixtureJson = """
        { "rules": [
          { "sql": "FROM sys\\.databases", "database": "master", "params": { "@minimum": "4" }, "results": [
            { "columns": [ "name nvarchar", "database_id int", "size bigint", "state smallint", "level tinyint", "ro bit",
                           "ratio float", "used decimal(18,2)", "sid varbinary", "created datetime2", "guid uniqueidentifier" ],
              "rows": [ [ "sales", 5, 1099511627776, -2, 150, true, 0.25, -12.34, "0x0105", "2024-05-06T07:08:09.1234567", "6f9619ff-8b86-d011-b42d-00c04fc964ff" ],
                        [ null, null, null, null, null, null, null, null, null, null, null ] ] },
            { "columns": [ "n int" ], "rows": [ [ 1 ] ] } ] },
          { "sql": "^\\s*SELECT name FROM t$", "database": "sales", "results": [ { "columns": [ "name nvarchar" ], "rows": [ [ "in sales" ] ] } ] },
          { "sql": "denied", "error": { "number": 229, "class": 14, "message": "The SELECT permission was denied." } },
          { "sql": "WAITFOR", "delayMs": 30000 } ] }
        """;

    [Fact]
    public async Task SqlClientQueriesWithParametersGetsErrorsAndCancels()
    {
        using var server = SqlServerStandIn.Start(Fixture.Parse(FixtureJson));
        await using var connection = new SqlConnection(server.ConnectionString);
        await connection.OpenAsync();
        Assert.Equal("master", connection.Database);

        await using (var command = new SqlCommand("SELECT * FROM sys.databases WHERE database_id > @minimum", connection))
        {
            command.Parameters.AddWithValue("@minimum", 4);
            await using var reader = await command.ExecuteReaderAsync();
            Assert.True(await reader.ReadAsync());
            Assert.Equal("sales", reader.GetString(0));
            Assert.Equal(5, reader.GetInt32(1));
            Assert.Equal(1099511627776L, reader.GetInt64(2));
            Assert.Equal((short)-2, reader.GetInt16(3));
            Assert.Equal((byte)150, reader.GetByte(4));
            Assert.True(reader.GetBoolean(5));
            Assert.Equal(0.25, reader.GetDouble(6));
            Assert.Equal(-12.34m, reader.GetDecimal(7));
            Assert.Equal(new byte[] { 1, 5 }, (byte[])reader[8]);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9).AddTicks(1234567), reader.GetDateTime(9));
            Assert.Equal(Guid.Parse("6f9619ff-8b86-d011-b42d-00c04fc964ff"), reader.GetGuid(10));
            Assert.True(await reader.ReadAsync());
            Assert.All(Enumerable.Range(0, 11), i => Assert.True(reader.IsDBNull(i)));
            Assert.False(await reader.ReadAsync());
            Assert.True(await reader.NextResultAsync());
            Assert.True(await reader.ReadAsync());
            Assert.Equal(1, reader.GetInt32(0));
        }

        // A parameter value that no rule names gets the stand-in's "no rule" error.
        await using (var command = new SqlCommand("SELECT * FROM sys.databases WHERE database_id > @minimum", connection))
        {
            command.Parameters.AddWithValue("@minimum", 1);
            Assert.Equal(50000, (await Assert.ThrowsAsync<SqlException>(() => command.ExecuteScalarAsync())).Number);
        }

        // A statement handed to a database's sp_executesql runs in that database.
        await using (var command = new SqlCommand("EXEC [sales].sys.sp_executesql @stmt;", connection))
        {
            command.Parameters.AddWithValue("@stmt", "SELECT name FROM t");
            Assert.Equal("in sales", await command.ExecuteScalarAsync());
        }
        Assert.Equal("master", connection.Database);

        await using (var command = new SqlCommand("USE [sales]; SELECT name FROM t", connection))
            Assert.Equal("in sales", await command.ExecuteScalarAsync());
        Assert.Equal("sales", connection.Database);

        await using (var command = new SqlCommand("SELECT 1 FROM denied", connection))
        {
            var error = await Assert.ThrowsAsync<SqlException>(() => command.ExecuteReaderAsync());
            Assert.Equal(229, error.Number);
            Assert.Equal(14, error.Class);
        }

        await using (var command = new SqlCommand("WAITFOR DELAY '00:00:30'", connection))
        {
            using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            var started = DateTime.UtcNow;
            await Assert.ThrowsAnyAsync<Exception>(() => command.ExecuteNonQueryAsync(cancel.Token));
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
        }

        // The connection stays usable after the cancel.
        await using (var command = new SqlCommand("USE [sales]; SELECT name FROM t", connection))
            Assert.Equal("in sales", await command.ExecuteScalarAsync());
    }
}
