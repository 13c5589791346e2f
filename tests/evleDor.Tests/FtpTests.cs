using evleDor;
using Xunit;

namespace evleDor.Tests;

public class FtpTests
{
    [Fact]
    public async Task BytesAreWrittenListedDeletedAndListedAsMemories()
    {
        var app = Backends.App(ServerType.Ftp);
        var name = Backends.NewName();
        var first = new byte[] { 1, 2, 3, 250 };

        var w1 = await app.WriteData(name, "blobs", first);
        var w2 = await app.WriteData(name, "blobs", new byte[] { 9 });
        Assert.True(w1.result, string.Join("; ", w1.errors));
        Assert.Equal(new long[] { 1, 2 }, new[] { w1.area[0].address, w2.area[0].address });

        var read = await app.ReadData(name, "blobs", 1L);
        Assert.True(read.result);
        Assert.Equal(first, Convert.FromBase64String(read.area[0].data));

        Assert.Equal(new long[] { 1, 2 }, (await app.ReadAllData(name, "blobs")).area.Select(a => a.address));

        Assert.True((await app.DeleteData(name, "blobs", 2)).result);
        Assert.Equal(1, (await app.ReadData(name, "blobs")).area[0].address);
        Assert.Equal(new[] { "blobs" }, await app.MemoryList(name));
    }

    [Fact]
    public async Task RefusedLoginFailsWithTheError()
    {
        var config = Backends.Config(ServerType.Ftp);
        config.password = "wrong";
        var written = await new Application(config).WriteData(Backends.NewName(), "blobs", new byte[] { 1 });

        Assert.False(written.result);
        Assert.NotEmpty(written.errors);
    }
}
