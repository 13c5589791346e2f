using evleDor;
using Xunit;

namespace evleDor.Tests;

public class FtpTests
{
    [Fact]
    public async Task BytesReadBackAsTheirBase64()
    {
        var app = Backends.App(ServerType.Ftp);
        var name = Backends.NewName();
        var bytes = new byte[] { 0, 1, 2, 250, 255 };

        var written = await app.WriteData(name, "blobs", bytes);
        Assert.True(written.result, string.Join("; ", written.errors));

        var read = await app.ReadData(name, "blobs", written.area[0].address);
        Assert.True(read.result);
        Assert.Equal(bytes, Convert.FromBase64String(read.area[0].data));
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
