/*
 * Checks that byte payloads sent through Application to the Ftp backend come back as Base64 text
 * in the read entry's data, both after a write and after an update. Clusterized writes show up as
 * extra cluster memories beside the base one. A wrong password makes WriteData return a failed
 * result with errors, not throw.
 */
using evleDor;
using Xunit;

namespace evleDor.Tests;

public class FtpTests
{
    [Fact]
    public async Task WrittenAndUpdatedBytesReadBackAsTheirBase64()
    {
        var app = Backends.App(ServerType.Ftp);
        var name = Backends.NewName();
        var bytes = new byte[] { 0, 1, 2, 250, 255 };

        var written = await app.WriteData(name, "blobs", bytes);
        Assert.True(written.result, string.Join("; ", written.errors));

        var read = await app.ReadData(name, "blobs", written.area[0].address);
        Assert.True(read.result);
        // The read entry carries the payload as Base64 text, so it is decoded before being
        // compared with the written bytes.
        Assert.Equal(bytes, Convert.FromBase64String(read.area[0].data));

        var newBytes = new byte[] { 9, 8, 7 };
        Assert.True((await app.UpdateData(name, "blobs", written.area[0].address, newBytes)).result);
        Assert.Equal(newBytes, Convert.FromBase64String((await app.ReadData(name, "blobs", written.area[0].address)).area[0].data));
    }

    [Fact]
    public async Task ClusterizedBytesReadBackFromTheirCluster()
    {
        // Cluster size 2 with three clusterized writes gives addresses 1 to 3, and the memory list
        // shows two cluster memories next to "blobs".
        var app = Backends.App(ServerType.Ftp, clusterSize: 2);
        var name = Backends.NewName();
        for (byte n = 1; n <= 3; n++)
        {
            Assert.True((await app.WriteData(name, "blobs", new[] { n }, clusterized: true)).result);
        }

        Assert.Equal(new byte[] { 3 }, Convert.FromBase64String((await app.ReadData(name, "blobs", 3L)).area[0].data));
        // Ordinal sorting gives a culture-independent order, so the expected list can be compared
        // as written.
        Assert.Equal(new[] { "blobs", "blobs§c_0", "blobs§c_1" }, (await app.MemoryList(name)).OrderBy(m => m, StringComparer.Ordinal));
    }

    [Fact]
    public async Task RefusedLoginFailsWithTheError()
    {
        var config = Backends.Config(ServerType.Ftp);
        config.password = "wrong";
        // Only the password differs from the backend's normal config, so the failed result comes
        // from the refused login.
        var written = await new Application(config).WriteData(Backends.NewName(), "blobs", new byte[] { 1 });

        Assert.False(written.result);
        Assert.NotEmpty(written.errors);
    }
}
