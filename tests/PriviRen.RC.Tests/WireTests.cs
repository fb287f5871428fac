using System.Text;
using PriviRen.RC.Wire;
using Xunit;

namespace PriviRen.RC.Tests;

public class WireTests
{
    [Fact]
    public async Task BrokerFrameRoundTripsAndStopsAtTheBlankLine()
    {
        var ms = new MemoryStream();
        await BrokerWire.SendMultiAsync(ms, "DDMMS-UPDATE-DATA/1", new List<(string, string)> { ("SIZE", "3"), ("more", "1") }, default, true);
        ms.Write(new byte[] { 1, 2, 3 }, 0, 3);
        ms.Position = 0;
        var m = await BrokerWire.ReadMessageAsync(ms, default);
        Assert.NotNull(m);
        Assert.Equal("DDMMS-UPDATE-DATA/1", m!.Header);
        Assert.Equal("3", m.Get("size"));
        Assert.Equal("1", m.Get("MORE"));
        Assert.Equal(1, ms.ReadByte());
    }
}
