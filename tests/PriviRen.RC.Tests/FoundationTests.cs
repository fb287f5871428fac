using System.IO.Compression;
using PriviRen.RC.Config;
using PriviRen.RC.Shared;
using PriviRen.RC.Wire;
using Xunit;

namespace PriviRen.RC.Tests;

public class FoundationTests
{
    private sealed class Row
    {
        public string Name { get; set; } = "";
        public int Count { get; set; }
    }

    private static string TempFile() =>
        Path.Combine(Path.GetTempPath(), "rc-tests-" + Guid.NewGuid().ToString("N"), "cfg", "row.json");

    [Fact]
    public async Task BrokerFrameIsReadUpToTheBlankLineSoARawBodyCanFollow()
    {
        var ms = new MemoryStream();
        await BrokerWire.SendMultiAsync(ms, "DDMMS-UPDATE-DATA/1", new List<(string, string)> { ("SIZE", "3"), ("more", "Müller IT") }, default, true);
        ms.Write(new byte[] { 7, 8, 9 }, 0, 3);
        ms.Position = 0;
        var m = await BrokerWire.ReadMessageAsync(ms, default);
        Assert.Equal("DDMMS-UPDATE-DATA/1", m!.Header);
        Assert.Equal("3", m.Get("size"));
        Assert.Equal("Müller IT", m.Get("MORE"));
        Assert.Equal(7, ms.ReadByte());
    }

    [Theory]
    [InlineData("")]                                  // end of stream
    [InlineData("\n")]                                // an empty frame
    [InlineData("DDMMS-HELLO/1\nROLE: DDC\n")]        // cut before its blank line
    public async Task BrokerReaderGivesNullForNoFrame(string wire)
    {
        var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(wire));
        Assert.Null(await BrokerWire.ReadMessageAsync(ms, default));
    }

    [Fact]
    public async Task BrokerReaderRefusesAnOverlongLine()
    {
        var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("X/1\nK: " + new string('a', 5000) + "\n\n"));
        Assert.Null(await BrokerWire.ReadMessageAsync(ms, default));
    }

    [Fact]
    public void ConfigSavesIntoANewFolderAndRestoresTheLastGoodCopy()
    {
        string f = TempFile();
        var log = new List<string>();
        Assert.True(HardenedConfig.Save(f, new Row { Name = "first", Count = 1 }, log.Add));
        Assert.True(HardenedConfig.Save(f, new Row { Name = "second", Count = 2 }, log.Add));
        File.WriteAllText(f, "{ \"Name\": ");
        Assert.Null(HardenedConfig.TryLoad<Row>(f, log.Add));
        Assert.Equal("first", HardenedConfig.TryLoad<Row>(f, log.Add, restoreIfBroken: true)!.Name);
        Assert.Equal("first", HardenedConfig.TryLoad<Row>(f, log.Add)!.Name);   // restored on disk
        Assert.Contains(log, l => l.Contains("restored"));
    }

    [Fact]
    public void ConfigShapeCheckRefusesAndFallsBackToTheGoodCopyOnlyWhenAsked()
    {
        string f = TempFile();
        var log = new List<string>();
        HardenedConfig.Save(f, new Row { Name = "ok", Count = 5 }, log.Add);
        HardenedConfig.Save(f, new Row { Name = "bad", Count = -1 }, log.Add);
        Assert.Null(HardenedConfig.TryLoad<Row>(f, log.Add, r => r.Count >= 0));
        Assert.Equal("ok", HardenedConfig.TryLoad<Row>(f, log.Add, r => r.Count >= 0, restoreIfBroken: true)!.Name);
        HardenedConfig.Delete(f);
        Assert.Null(HardenedConfig.TryLoad<Row>(f, log.Add, restoreIfBroken: true));
    }

    [Fact]
    public void ConfigSelfTestPassesEveryCheck()
    {
        string report = HardenedConfig.SelfTest();
        Assert.EndsWith(" passed, 0 failed", report);
        Assert.DoesNotContain("FAIL", report);
    }

    [Fact]
    public void TheModuleLogIsNamedSoLogUploadCollectsIt()
    {
        AsyncFileLog.StartForModule(RcModules.DdcLogs[0], 10L * 1024 * 1024);
        string marker = "collect-me-" + Guid.NewGuid().ToString("N");
        AsyncFileLog.Write(marker);
        string file = AsyncFileLog.FileFor(DateTime.Now);
        for (int i = 0; i < 100 && !(File.Exists(file) && ReadShared(file).Contains(marker)); i++) Thread.Sleep(20);
        Assert.Contains(marker, ReadShared(file));

        string? zip = LogUpload.CollectLogsZip("DDC", _ => { });
        Assert.NotNull(zip);
        using var archive = ZipFile.OpenRead(zip!);
        Assert.Contains(archive.Entries, e => e.Name == Path.GetFileName(file));
    }

    private static string ReadShared(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(fs).ReadToEnd();
    }

    [Theory]
    [InlineData("/srv/in", "/srv/in/x/../y", true)]
    [InlineData("/srv/in", "/srv/in/../out", false)]
    [InlineData("/srv/in", "/srv/inbox", false)]
    [InlineData("/srv/in", "relative/path", false)]
    public void PathSafetyKeepsPathsInsideTheirRoot(string root, string candidate, bool inside)
    {
        Assert.Equal(inside, PathSafety.IsInside(root, candidate));
    }

    [Theory]
    [InlineData("Reports 2026", true)]
    [InlineData("..", false)]
    [InlineData("a/b", false)]
    [InlineData("COM1.txt", false)]
    [InlineData("trailing.", false)]
    [InlineData("", false)]
    public void PathSafetyAcceptsOnlyPlainLeafNames(string name, bool ok)
    {
        Assert.Equal(ok, PathSafety.IsSafeLeafName(name, out string why));
        Assert.Equal(ok, why.Length == 0);
    }

    [Fact]
    public void AnExitSignalReachesItsParticipant()
    {
        string name = "PriviRen_RC_Test_" + Guid.NewGuid().ToString("N");
        var listener = new Listener(name);
        Assert.True(ExitSignal.RequestExits(_ => { }, name));
        Assert.True(listener.Exited.Wait(5000));
    }

    private sealed class Listener : ExitSignalParticipant
    {
        public readonly ManualResetEventSlim Exited = new();
        public Listener(string name) : base(name) { }
        protected override void ExitGracefully() => Exited.Set();
    }
}
