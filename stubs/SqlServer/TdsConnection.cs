// Stand-in for a SQL Server instance (not SQL Server): one client connection speaking TDS 7.4 without encryption.
// Pre-login answers that encryption is not supported; SQL batches and RPC calls (sp_executesql and named procedures)
// are answered from the fixture; an attention (cancel) stops a request that is still waiting and is acknowledged.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace Stubs.SqlServer;

internal sealed class TdsConnection(TcpClient client, SqlServerStandIn server)
{
    private const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12, TabularResult = 0x04;
    private const ushort SpExecuteSql = 10;
    private static readonly Regex Use = new(@"^\s*USE\s+(\[(?<name>(?:[^\]]|\]\])+)\]|(?<name>[\w$#@]+))\s*;?", RegexOptions.IgnoreCase);

    // Session options before the statements (SET NOCOUNT ON; SET LOCK_TIMEOUT 200;) change no result.
    private static readonly Regex SetOptions = new(@"^(\s*SET\s+\w+\s+[^;\r\n]*(;|\r?\n|$))+", RegexOptions.IgnoreCase);
    // EXEC [db].sys.sp_executesql @stmt, ...: the statement in that parameter runs in that database.
    private static readonly Regex NestedExecuteSql = new(
        @"^\s*EXEC(UTE)?\s+((\[(?<db>(?:[^\]]|\]\])+)\]|(?<db>\w+))\.)?(\[?sys\]?\.)?\[?sp_executesql\]?\s+(@stmt\s*=\s*)?@(?<stmt>\w+)",
        RegexOptions.IgnoreCase);

    private readonly NetworkStream _stream = client.GetStream();
    private readonly Channel<(byte Type, byte Status, byte[] Payload)> _requests = Channel.CreateUnbounded<(byte, byte, byte[])>();
    private int _packetSize = 4096, _pendingAttentions;
    private byte _packetId;
    private string _loginDatabase = "master", _database = "master";
    private CancellationTokenSource? _current;

    public async Task RunAsync(CancellationToken stop)
    {
        using var _ = client;
        try
        {
            var preLogin = await ReadMessageAsync(stop);
            if (preLogin?.Type != PreLogin) return;
            await SendAsync(PreLoginResponse(server.Fixture.Version), stop);
            var login = await ReadMessageAsync(stop);
            if (login?.Type != Login7) return;
            await SendAsync(LoginResponse(login.Value.Payload), stop);

            var processing = ProcessAsync(stop);
            while (await ReadMessageAsync(stop) is { } message)
            {
                if (message.Type == Attention)
                {
                    Interlocked.Increment(ref _pendingAttentions);
                    try { _current?.Cancel(); } catch (ObjectDisposedException) { }
                }
                _requests.Writer.TryWrite(message);
            }
            _requests.Writer.TryComplete();
            await processing;
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or SocketException or ObjectDisposedException)
        {
        }
    }

    private async Task ProcessAsync(CancellationToken stop)
    {
        await foreach (var (type, status, payload) in _requests.Reader.ReadAllAsync(stop))
        {
            if (type == Attention)
            {
                Interlocked.Decrement(ref _pendingAttentions);
                var done = new TdsWriter();
                done.Done(0xFD, TdsWriter.DoneAttention);
                await SendAsync(done.ToArray(), stop);
                continue;
            }
            // A reset request restores only the login database here, whereas SQL Server also
            // resets the rest of the session state.
            if ((status & 0x18) != 0) _database = _loginDatabase; // reset connection
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
            _current = cts;
            if (Volatile.Read(ref _pendingAttentions) > 0) cts.Cancel();
            byte[]? response;
            try { response = await ExecuteAsync(type, payload, cts.Token); }
            catch (OperationCanceledException) when (!stop.IsCancellationRequested) { response = null; }
            _current = null;
            if (response != null) await SendAsync(response, stop);
        }
    }

    private async Task<byte[]> ExecuteAsync(byte type, byte[] payload, CancellationToken ct)
    {
        var output = new TdsWriter();
        var rpc = type == Rpc;
        string sql;
        var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var reader = new TdsReader(payload);
            reader.SkipAllHeaders();
            if (type == SqlBatch)
                sql = Encoding.Unicode.GetString(payload, reader.Position, payload.Length - reader.Position);
            else if (rpc)
            {
                var nameLength = reader.UInt16();
                var procId = nameLength == ushort.MaxValue ? reader.UInt16() : (ushort)0;
                var procName = nameLength == ushort.MaxValue ? "" : reader.Unicode(nameLength);
                reader.UInt16(); // option flags
                var values = new List<(string Name, object? Value)>();
                while (!reader.AtEnd && reader.Position < payload.Length && payload[reader.Position] is not (0xFF or 0x80))
                    values.Add(reader.Parameter());
                var executeSql = procId == SpExecuteSql || procName.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
                sql = executeSql ? values[0].Value as string ?? "" : procName;
                foreach (var (name, value) in values.Skip(executeSql ? 2 : 0))
                    parameters[name.TrimStart('@')] = value;
            }
            else throw new NotSupportedException($"TDS message type 0x{type:X2} is not served by the stand-in");
        }
        catch (Exception e) when (e is NotSupportedException or ArgumentException or IndexOutOfRangeException)
        {
            output.Error(new ErrorAnswer(50000, 16, e.Message), server.Fixture.ServerName);
            output.Done(0xFD, TdsWriter.DoneError);
            return output.ToArray();
        }

        // Any database name is taken without checking that it exists, unlike SQL Server. Only a
        // USE at the very start of the text switches the database.
        var use = Use.Match(sql);
        if (use.Success)
        {
            var database = use.Groups["name"].Value.Replace("]]", "]");
            output.EnvChange(1, database, _database);
            _database = database;
            sql = sql[use.Length..];
        }
        // Leading SET statements are dropped rather than applied, so SET NOCOUNT ON still leaves
        // row counts in the DONE tokens.
        sql = sql[SetOptions.Match(sql).Length..];
        if (string.IsNullOrWhiteSpace(sql))
        {
            output.Done(rpc ? (byte)0xFE : (byte)0xFD, 0);
            return output.ToArray();
        }

        var effectiveDatabase = _database;
        var nested = NestedExecuteSql.Match(sql);
        if (nested.Success && parameters.TryGetValue(nested.Groups["stmt"].Value, out var statement) && statement is string inner)
        {
            sql = inner;
            if (nested.Groups["db"].Success) effectiveDatabase = nested.Groups["db"].Value.Replace("]]", "]");
        }

        var rule = server.Fixture.Match(sql, effectiveDatabase, parameters);
        if (rule == null) server.Log?.Invoke($"no rule matches (database {effectiveDatabase}): {sql}");
        if (rule?.DelayMs > 0) await Task.Delay(rule.DelayMs, ct);
        ct.ThrowIfCancellationRequested();

        byte doneToken = rpc ? (byte)0xFF : (byte)0xFD;
        var error = rule == null ? new ErrorAnswer(50000, 16, "The SQL Server stand-in has no fixture rule for: " + sql.Trim()) : rule.Error;
        if (error != null)
        {
            output.Error(error, server.Fixture.ServerName);
            output.Done(doneToken, (ushort)(TdsWriter.DoneError | (rpc ? TdsWriter.DoneMore : 0)));
        }
        else
        {
            for (var i = 0; i < rule!.Results.Count; i++)
            {
                output.ResultSet(rule.Results[i]);
                var more = rpc || i < rule.Results.Count - 1 ? TdsWriter.DoneMore : 0;
                output.Done(doneToken, (ushort)(TdsWriter.DoneCount | more), 0xC1, rule.Results[i].Rows.Count);
            }
            if (rule.Results.Count == 0 && !rpc) output.Done(0xFD, 0);
        }
        if (rpc)
        {
            output.ReturnStatus(error == null ? 0 : 1);
            output.Done(0xFE, error == null ? (ushort)0 : TdsWriter.DoneError);
        }
        return output.ToArray();
    }

    /// <summary>
    /// ENCRYPTION is answered as not supported, where SQL Server can negotiate TLS, so a client
    /// that demands encryption cannot be served.
    /// </summary>
    private static byte[] PreLoginResponse(Version version)
    {
        // Options: VERSION (6 bytes), ENCRYPTION (1: not supported), INSTOPT (1), THREADID (0), MARS (1: off).
        var options = new (byte Token, byte[] Data)[]
        {
            (0x00, [(byte)version.Major, (byte)version.Minor, (byte)(version.Build >> 8), (byte)version.Build, 0, 0]),
            (0x01, [0x02]),
            (0x02, [0x00]),
            (0x03, []),
            (0x04, [0x00]),
        };
        var output = new TdsWriter();
        var offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            output.Bytes([token, (byte)(offset >> 8), (byte)offset, (byte)(data.Length >> 8), (byte)data.Length]);
            offset += data.Length;
        }
        output.Byte(0xFF);
        foreach (var (_, data) in options) output.Bytes(data);
        return output.ToArray();
    }

    /// <summary>
    /// The user name and password in the login are never read, so any credentials succeed, unlike
    /// SQL Server. A requested packet size of 512 or more is taken with no upper bound, where SQL
    /// Server's limit is 32767.
    /// </summary>
    private byte[] LoginResponse(byte[] login)
    {
        var reader = new TdsReader(login, 68);
        var databaseOffset = reader.UInt16();
        var databaseLength = reader.UInt16();
        if (databaseLength > 0)
            _loginDatabase = _database = Encoding.Unicode.GetString(login, databaseOffset, databaseLength * 2);
        var requestedSize = BinaryPrimitives.ReadInt32LittleEndian(login.AsSpan(8));
        var hasFeatureExtension = (login[27] & 0x10) != 0;

        var output = new TdsWriter();
        output.EnvChange(1, _database, "master");
        output.CollationChange();
        output.EnvChange(2, "us_english", "");
        output.LoginAck(server.Fixture.Version);
        if (requestedSize >= 512)
        {
            output.EnvChange(4, requestedSize.ToString(), _packetSize.ToString());
        }
        if (hasFeatureExtension) output.Bytes([0xAE, 0xFF]);
        output.Done(0xFD, 0);
        var response = output.ToArray();
        if (requestedSize >= 512) _packetSize = requestedSize;
        return response;
    }

    private async Task<(byte Type, byte Status, byte[] Payload)?> ReadMessageAsync(CancellationToken ct)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        byte type = 0, status = 0;
        for (var first = true; ; first = false)
        {
            try { await _stream.ReadExactlyAsync(header, ct); }
            catch (EndOfStreamException) { return null; }
            if (first) { type = header[0]; status = header[1]; }
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            await _stream.ReadExactlyAsync(body, ct);
            payload.Write(body);
            if ((header[1] & 0x01) != 0) return (type, status, payload.ToArray());
        }
    }

    private async Task SendAsync(byte[] payload, CancellationToken ct)
    {
        var chunk = _packetSize - 8;
        for (var offset = 0; offset == 0 || offset < payload.Length; offset += chunk)
        {
            var length = Math.Min(chunk, payload.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = TabularResult;
            packet[1] = offset + length >= payload.Length ? (byte)0x01 : (byte)0x00;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            // Every connection reports the same SPID, whereas SQL Server gives each session its
            // own.
            packet[4] = 0; packet[5] = 51; // SPID 51
            packet[6] = ++_packetId;
            payload.AsSpan(offset, length).CopyTo(packet.AsSpan(8));
            await _stream.WriteAsync(packet, ct);
        }
    }
}
