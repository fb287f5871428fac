using System.Text;

namespace PriviRen.RC.Wire;

/// <summary>
/// The broker's text frame: a UTF-8 header line (<c>NAME/1</c>), <c>KEY: value</c> lines and a
/// blank line. The reader stops at the blank line, so a raw body announced by a field (an update
/// file's <c>SIZE</c>) can be read from the same stream right after the frame.
/// </summary>
internal static class BrokerWire
{
    /// <summary>Write one frame with its fields in the given order; flush when asked.</summary>
    public static async Task SendMultiAsync(Stream s, string header, List<(string, string)> fields,
                                            CancellationToken ct, bool flush)
    {
        var sb = new StringBuilder();
        sb.Append(header).Append('\n');
        foreach (var (key, value) in fields)
            sb.Append(key).Append(": ").Append(value).Append('\n');
        sb.Append('\n');
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        await s.WriteAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false);
        if (flush) await s.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Read a header line plus "Key: Value" lines up to a blank line; null on
    /// end of stream, an empty frame or an overlong line.</summary>
    public static async Task<BrokerMessage?> ReadMessageAsync(Stream stream, CancellationToken ct)
    {
        var buf = new byte[1];
        var lines = new List<string>();
        var line = new List<byte>();
        while (true)
        {
            int n;
            try { n = await stream.ReadAsync(buf, ct).ConfigureAwait(false); }
            catch (IOException) { return null; }
            if (n <= 0) return null;
            var c = (char)buf[0];
            if (c == '\r') continue;
            if (c == '\n')
            {
                if (line.Count == 0)
                {
                    if (lines.Count == 0) return null;
                    var frame = new BrokerMessage { Header = lines[0] };
                    for (var i = 1; i < lines.Count; i++)
                    {
                        var colon = lines[i].IndexOf(':');
                        if (colon > 0)
                            frame.Fields[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                    }
                    return frame;
                }
                lines.Add(Encoding.UTF8.GetString(line.ToArray()));
                line.Clear();
            }
            else
            {
                line.Add(buf[0]);
                if (line.Count > 4096) return null;
            }
        }
    }
}

/// <summary>One frame read by <see cref="BrokerWire.ReadMessageAsync"/>.</summary>
internal sealed class BrokerMessage
{
    /// <summary>The first line, e.g. <c>DDMMS-HELLO/1</c>.</summary>
    public string Header = "";
    /// <summary>The <c>KEY: value</c> lines; keys compare case-insensitively.</summary>
    public Dictionary<string, string> Fields = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The value of one field, or null when the frame has none.</summary>
    public string? Get(string k) => Fields.TryGetValue(k, out var v) ? v : null;
}
