using System.Net;
using System.Net.Sockets;
using DorriDor;
using PriviRen.RC.Direct;
using PriviRen.RC.Mux;
using Xunit;

namespace PriviRen.RC.Tests;

/// <summary>The lane multiplexer over a plain loopback connection, and the key-file sweep.
/// The handshake itself is tested in PriviRen.RC.Tests.Core (Mono has no ECDSA/ECDH/AES-GCM).</summary>
public class DirectLaneTests
{
    [Fact]
    public async Task ThreeMuxLanesCarryFramesBothWaysOverOneConnection()
    {
        using var cts = new CancellationTokenSource(20_000);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var a = new TcpClient();
        await a.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var b = await listener.AcceptTcpClientAsync();
        listener.Stop();
        using var muxA = new MuxConnection(a.GetStream(), LaneMux.Specs);
        using var muxB = new MuxConnection(b.GetStream(), LaneMux.Specs);
        muxA.Start();
        muxB.Start();

        var tags = new[] { DirectLane.LaneData, DirectLane.LaneAudio, DirectLane.LaneFile };
        var got = new Dictionary<string, TaskCompletionSource<(byte, byte[])>>();
        var sendA = new Dictionary<string, DirectChannel>();
        var sendB = new Dictionary<string, DirectChannel>();
        foreach (var (mux, sends, side) in new[] { (muxA, sendA, "A"), (muxB, sendB, "B") })
            foreach (var tag in tags)
            {
                var chan = new DirectChannel { Tag = tag };
                var st = mux.Stream(LaneMux.IdFor(tag));
                chan.SetUp(st, "LAN", "127.0.0.1", true);
                sends[tag] = chan;
                var tcs = got[side + tag] = new TaskCompletionSource<(byte, byte[])>(TaskCreationOptions.RunContinuationsAsynchronously);
                _ = DirectLane.ReadPacketsAsync(st, mux.Dispose, () => st.PositionText, chan,
                    (t, body) => tcs.TrySetResult((t, body)), _ => { }, cts.Token);
            }

        var big = new byte[3 * MuxConnection.ChunkSize + 5];
        new Random(3).NextBytes(big);
        var bodies = new Dictionary<string, byte[]> { ["data"] = big, ["audio"] = new byte[] { 1, 2 }, ["file"] = new byte[] { 9 } };
        var types = new Dictionary<string, byte> { ["data"] = 13, ["audio"] = 12, ["file"] = 10 };
        foreach (var tag in tags)
        {
            Assert.True(sendA[tag].TryWriteFrame(types[tag], bodies[tag], bodies[tag].Length, _ => { }));
            Assert.True(sendB[tag].TryWriteFrame(types[tag], bodies[tag], bodies[tag].Length, _ => { }));
        }
        foreach (var key in got.Keys)
        {
            var arrived = got[key].Task;
            Assert.Same(arrived, await Task.WhenAny(arrived, Task.Delay(20_000)));
            var (type, body) = await arrived;
            var tag = key.Substring(1);
            Assert.Equal(types[tag], type);
            Assert.Equal(bodies[tag], body);
        }
        Assert.True(muxA.BytesSent > big.Length);
        cts.Cancel();
    }

    [Fact]
    public void OnlyThisMachinesStrandedKeyFileIsRemoved()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rc-keys-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            const string prefix = "8f9d3fae6be3d585d06231d46d4dfa5e", mine = "1111-aaaa", other = "2222-bbbb";
            foreach (var name in new[] { prefix + "_" + mine, prefix + "_" + other, "0123456789abcdef0123456789abcdef_" + mine })
                File.WriteAllText(Path.Combine(dir, name), "k");

            Assert.Equal(1, StrandedKeyFiles.Remove(dir, prefix, mine.ToUpperInvariant(), _ => { }));
            Assert.Equal(0, StrandedKeyFiles.Remove(dir, prefix, "", _ => { }));
            Assert.Equal(new[] { "0123456789abcdef0123456789abcdef_" + mine, prefix + "_" + other },
                Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }
        finally { Directory.Delete(dir, true); }
    }
}
