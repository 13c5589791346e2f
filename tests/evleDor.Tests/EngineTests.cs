using System.Text;
using evleDor;
using Xunit;
using static evleDor.Tests.Backends;

namespace evleDor.Tests;

/// <summary>
/// What one engine does that the jobs rest on: the eeCACHE files, the SQL servers' indexes and
/// replicas, and the MsSQL engine without a server.
/// </summary>
public class EngineTests
{
    [Fact]
    public async Task CacheChangesAreSavedForAnotherCacheInstance()
    {
        var app = App(ServerType.eeCACHE);
        var name = NewName();
        Assert.True((await app.WriteData(name, "m", "id", "ix", "{\"n\":1,\"s\":\"a\"}")).result);

        Assert.True((await app.UpdateValue(name, "m", 1, "s", "b")).result);
        Assert.True((await app.IncreaseDataValue(name, "m", 1, "n", 2)).result);
        Assert.True((await app.UpdateID(name, "m", 1, "id2")).result);
        Assert.True((await app.UpdateIndex(name, "m", 1, "ix2")).result);

        var read = (await App(ServerType.eeCACHE).ReadData(name, "m", 1L)).area[0];
        Assert.Equal(("id2", "ix2", "{\"n\":3,\"s\":\"b\"}"), (read.id, read.index, read.data));
    }

    [Fact]
    public async Task CacheKeepsAnApplicationNamedWithAnApostrophe()
    {
        var app = App(ServerType.eeCACHE);
        var name = "o'q " + NewName();

        Assert.True((await app.WriteData(name, "it's", "{\"n\":1}")).result);
        Assert.Equal(1, (await app.ReadData(name, "it's", 1L)).area[0].address);
        Assert.True((await app.UpdateValue(name, "it's", 1, "n", 2m)).result);
        Assert.Single(await app.MemoryList(name));
    }

    [Fact]
    public async Task CacheMemorySizeIsTheDataLengthInBytes()
    {
        var app = App(ServerType.eeCACHE);
        var name = NewName();
        await app.WriteData(name, "m", "{\"s\":\"ab\"}");
        await app.WriteData(name, "m", "{\"s\":\"\u00e9\u00e9\u00e9\u00e9\"}");

        var data = (await app.ReadAllData(name, "m")).area.Select(a => a.data);
        Assert.Equal(data.Sum(d => Encoding.UTF8.GetByteCount(d)), await app.MemorySize(name, "m"));
    }

    [Theory]
    [InlineData(ServerType.MySQL)]
    [InlineData(ServerType.PostgreSQL)]
    public async Task ANewCacheOverStoredCopiesStillCachesReads(ServerType type)
    {
        var name = NewName();
        Assert.True((await App(type, cached: true).WriteData(name, "m", "{\"n\":1}")).result);

        var read = await App(type, cached: true).ReadData(name, "m", Order.ASC);
        Assert.True(read.result, string.Join("; ", read.errors));
        Assert.Equal(1, read.area[0].address);
    }

    [Fact]
    public async Task ACachedSqlBackendKeepsAnApplicationNamedWithAnApostrophe()
    {
        var app = App(ServerType.MySQL, cached: true);
        var name = "o'q" + NewName();
        Assert.True((await app.WriteData(name, "m", "{\"n\":1}")).result);

        var read = await app.ReadData(name, "m", 1L);
        Assert.True(read.result, string.Join("; ", read.errors));
    }

    [Theory]
    [InlineData(ServerType.MySQL)]
    [InlineData(ServerType.PostgreSQL)]
    public async Task AMemoryNamedWithAnApostropheKeepsItsRecords(ServerType type)
    {
        var app = App(type);
        var name = NewName();
        var written = await app.WriteData(name, "bob's notes", "{\"n\":1}");
        Assert.True(written.result, string.Join("; ", written.errors));

        var read = await app.ReadData(name, "bob's notes", 1L);
        Assert.True(read.result, string.Join("; ", read.errors));
        Assert.Equal(1, Json(type.ToString(), read.area[0])["n"]!.GetValue<int>());
    }

    [Theory]
    [InlineData(ServerType.MySQL)]
    [InlineData(ServerType.PostgreSQL)]
    public async Task CreateIndexOnAJsonFieldKeepsFieldReads(ServerType type)
    {
        var core = new Core(Config(type), null);
        var name = NewName();
        await core.WriteData(name, "m", null, null, 0, DateTime.UtcNow, "{\"code\":\"x1\"}", false);
        await core.WriteData(name, "m", null, null, 0, DateTime.UtcNow, "{\"code\":\"x2\"}", false);

        Assert.True(await core.CreateIndex(name, "m", "code"));
        Assert.Equal(2, (await core.ReadData(name, "m", "code", "x2", Order.DESC, false)).area[0].address);
        Assert.True((await core.WriteData(name, "m", null, null, 0, DateTime.UtcNow, "{\"code\":\"x3\"}", false)).result);
    }

    [Theory]
    [InlineData(ServerType.MySQL)]
    [InlineData(ServerType.PostgreSQL)]
    public async Task ReadsFallBackToTheReplica(ServerType type)
    {
        var name = NewName();
        Assert.True((await App(type).WriteData(name, "m", "{\"n\":1}")).result);

        var replica = Config(type);
        var config = Config(type);
        config.server = "127.0.0.1:1";
        config.replica = new[] { new Replica { server = replica.server, username = replica.username, password = replica.password } };
        config.username = config.password = "unused";

        var read = await new Application(config).ReadData(name, "m", 1L);
        Assert.True(read.result, string.Join("; ", read.errors));
        Assert.Equal("{\"n\": 1}".Replace(" ", ""), read.area[0].data.Replace(" ", ""));
    }

    [Fact]
    public async Task MsSqlWithoutAServerFailsWithTheConnectionError()
    {
        var app = new Application(new Config { type = ServerType.MsSQL, server = "127.0.0.1,1", username = "sa", password = "none" });

        var written = await app.WriteData(NewName(), "m", "{\"n\":1}");
        var read = await app.ReadData(NewName(), "m", 1L);

        Assert.False(written.result);
        Assert.Contains(written.errors, e => e.Contains("Connection", StringComparison.OrdinalIgnoreCase));
        Assert.False(read.result);
        Assert.NotEmpty(read.errors);
    }
}
