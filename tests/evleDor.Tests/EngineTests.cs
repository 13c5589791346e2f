/*
 * Integration tests that drive one backend at a time through Application, Core or a directly built
 * engine, against the servers whose addresses Backends supplies. Every test works in a fresh
 * application name from NewName, so stored data from other runs cannot collide. The eeCACHE tests
 * check that a second, newly made cache sees what the first stored, and that a full or altered
 * cache file fails writes. The SQL tests cover apostrophes in names, JSON field indexes, replica
 * fallback, field-scoped deletes and reads across applications from one engine.
 */
using System.Text;
using evleDor;
using evleDor.Engines;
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
        // Address 1 is known in advance because the application is new, so its first write gets
        // it.
        Assert.True((await app.WriteData(name, "m", "id", "ix", "{\"n\":1,\"s\":\"a\"}")).result);

        Assert.True((await app.UpdateValue(name, "m", 1, "s", "b")).result);
        Assert.True((await app.IncreaseDataValue(name, "m", 1, "n", 2)).result);
        Assert.True((await app.UpdateID(name, "m", 1, "id2")).result);
        Assert.True((await app.UpdateIndex(name, "m", 1, "ix2")).result);

        // A fresh Application with its own eeCACHE holds none of the first instance's state, so
        // this read proves all four changes reached storage: n is 1 + 2 = 3 and s went from "a" to
        // "b".
        var read = (await App(ServerType.eeCACHE).ReadData(name, "m", 1L)).area[0];
        Assert.Equal(("id2", "ix2", "{\"n\":3,\"s\":\"b\"}"), (read.id, read.index, read.data));
    }

    [Fact]
    public async Task CacheKeepsAnApplicationNamedWithAnApostrophe()
    {
        var app = App(ServerType.eeCACHE);
        // Both the application and memory names carry an apostrophe, and the application name has
        // a space as well.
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
        // Size counts UTF-8 bytes, not characters. {"s":"ab"} is 10 bytes, and {"s":"éééé"} is 12
        // characters but 16 bytes, so the expected total is 26, not 22.
        Assert.Equal(data.Sum(d => Encoding.UTF8.GetByteCount(d)), await app.MemorySize(name, "m"));
    }

    [Fact]
    public async Task ParallelWritesAndIncrementsKeepEveryRecordAndEveryStep()
    {
        var (app, other) = (App(ServerType.eeCACHE), App(ServerType.eeCACHE));
        var name = NewName();

        // Twenty writes run on the thread pool, alternating between two instances with separate
        // caches over the same application.
        var writes = await Task.WhenAll(Enumerable.Range(0, 20).Select(n => Task.Run(() => (n % 2 == 0 ? app : other).WriteData(name, "m", "{\"n\":0}"))));
        Assert.All(writes, w => Assert.True(w.result, string.Join("; ", w.errors)));
        // The addresses must be exactly 1 through 20, with neither duplicates nor gaps.
        Assert.Equal(Enumerable.Range(1, 20).Select(n => (long)n), writes.Select(w => w.area[0].address).OrderBy(a => a));

        var steps = await Task.WhenAll(Enumerable.Range(0, 200).Select(_ => Task.Run(() => app.IncreaseDataValue(name, "m", 1, "n", 1))));
        Assert.All(steps, s => Assert.True(s.result));
        // All 200 concurrent increments of 1 on record 1 must survive, so a fresh instance reads
        // exactly 200.
        Assert.Equal("{\"n\":200}", (await App(ServerType.eeCACHE).ReadData(name, "m", 1L)).area[0].data);
    }

    [Fact]
    public async Task ACacheThatCannotBeStoredFailsTheWrite()
    {
        var name = NewName();
        // This instance's cache gets a capacity of 1024, and the small first write fits.
        var small = new Application(Config(ServerType.eeCACHE), new eeCACHE { capacity = 1024 });
        Assert.True((await small.WriteData(name, "m", "{\"n\":1}")).result);
        // The 2000-character payload is larger than that capacity, so the write must report false.
        Assert.False((await small.WriteData(name, "m", $"{{\"s\":\"{new string('x', 2000)}\"}}")).result);

        var damaged = NewName();
        Assert.True((await App(ServerType.eeCACHE).WriteData(damaged, "m", "{\"n\":1}")).result);
        // An application's cache file sits in an evleDor folder under the common application data
        // folder, named after the application.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "evleDor", damaged + ".cache");
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
        {
            file.Position = 4;
            // One byte at offset 4 is overwritten. FileShare.ReadWrite lets the file open even
            // while a cache still holds it.
            file.WriteByte((byte)'#');
        }
        // A new instance over the altered file must refuse the write.
        Assert.False((await App(ServerType.eeCACHE).WriteData(damaged, "m", "{\"n\":2}")).result);
    }

    [Theory]
    [InlineData(ServerType.MySQL)]
    [InlineData(ServerType.PostgreSQL)]
    public async Task ANewCacheOverStoredCopiesStillCachesReads(ServerType type)
    {
        var name = NewName();
        // The writer and the reader below are separate instances, so the reader starts with an
        // empty cache over records already stored.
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
        // The memory name has an apostrophe and a space.
        var written = await app.WriteData(name, "bob's notes", "{\"n\":1}");
        Assert.True(written.result, string.Join("; ", written.errors));

        var read = await app.ReadData(name, "bob's notes", 1L);
        Assert.True(read.result, string.Join("; ", read.errors));
        // Json parses the stored data, and "n" must read back as the number 1.
        Assert.Equal(1, Json(type.ToString(), read.area[0])["n"]!.GetValue<int>());
    }

    [Theory]
    [InlineData(ServerType.MySQL)]
    [InlineData(ServerType.PostgreSQL)]
    public async Task CreateIndexOnAJsonFieldKeepsFieldReads(ServerType type)
    {
        // Core with a null cache talks to the SQL server directly.
        var core = new Core(Config(type), null);
        var name = NewName();
        await core.WriteData(name, "m", null, null, 0, DateTime.UtcNow, "{\"code\":\"x1\"}", false);
        await core.WriteData(name, "m", null, null, 0, DateTime.UtcNow, "{\"code\":\"x2\"}", false);

        Assert.True(await core.CreateIndex(name, "m", "code"));
        // After the index exists, the field read for "x2" must still find record 2, and a later
        // write must still succeed.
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
        // Port 1 on loopback has no server, so a read against the primary fails and must fall to
        // the replica, which carries the working server and credentials.
        config.server = "127.0.0.1:1";
        config.replica = new[] { new Replica { server = replica.server, username = replica.username, password = replica.password } };
        config.username = config.password = "unused";

        var read = await new Application(config).ReadData(name, "m", 1L);
        Assert.True(read.result, string.Join("; ", read.errors));
        // Spaces are stripped on both sides because a server may return the JSON with spacing,
        // such as {"n": 1}.
        Assert.Equal("{\"n\": 1}".Replace(" ", ""), read.area[0].data.Replace(" ", ""));

        // A read that fails on the primary and on a replica that may not write leaves writes on the primary.
        config = Config(type);
        // The replica here is the same server with a "_reader" user name. The read of memory
        // "none" fails, and the update afterwards must still succeed on the primary.
        config.replica = new[] { new Replica { server = config.server, username = config.username + "_reader", password = config.password } };
        var engine = Engine(type, config);
        await engine.ReadMem(name, "none", 1L);
        Assert.True(await engine.UpdateData(name, "m", 1, "{\"n\":2}"), string.Join("; ", engine.GetErrors()));
    }

    static ISQLEngine Engine(ServerType type, Config config) => type == ServerType.MySQL ? new MySQLEngine(config) : new PostgreSQLEngine(config);

    [Theory]
    [InlineData(ServerType.MySQL)]
    [InlineData(ServerType.PostgreSQL)]
    public async Task DeleteAndEraseByFieldActOnThatFieldsValueOnly(ServerType type)
    {
        var app = App(type);
        var name = NewName();
        // Record 2 holds "a" in another field and a tag that merely contains "a", and record 3 has
        // tag "b".
        foreach (var json in new[] { "{\"tag\":\"a\"}", "{\"tag\":\"ab\",\"x\":\"a\"}", "{\"tag\":\"b\"}" })
        {
            Assert.True((await app.WriteData(name, "m", json)).result);
        }
        var engine = Engine(type, Config(type));

        Assert.True(await engine.DeleteData(name, "m", "tag", "a"), string.Join("; ", engine.GetErrors()));
        // Only record 1 may be flagged deleted by tag "a".
        Assert.Equal(new long[] { 1 }, (await app.ReadAllData(name, "m", Order.ASC, true)).area.Select(a => a.address));
        Assert.True(await engine.EraseData(name, "m", "tag", "b"));
        // Erasing tag "b" removes record 3 for good. Records 1 and 2 remain, and the soft-deleted
        // record 1 is still counted.
        Assert.Equal(2, await app.MemoryCount(name, "m"));
    }

    [Fact]
    public async Task OnePostgreSqlEngineReadsEachApplicationsOwnDatabase()
    {
        var (first, second) = (NewName(), NewName());
        Assert.True((await App(ServerType.PostgreSQL).WriteData(first, "m", "{\"n\":1}")).result);
        Assert.True((await App(ServerType.PostgreSQL).WriteData(second, "m", "{\"n\":2}")).result);

        // One engine built from the shared server config must reach each application's data by its
        // name.
        var engine = Engine(ServerType.PostgreSQL, Config(ServerType.PostgreSQL));
        Assert.Contains("1", (await engine.ReadMem(first, "m", 1L)).data);
        Assert.Contains("2", (await engine.ReadMem(second, "m", 1L)).data);
    }

    [Fact]
    public async Task AClusterizedWriteWhosePayloadIsNotStoredFails()
    {
        var app = App(ServerType.MySQL);
        // The memory name is 54 characters long.
        var (name, longName) = (NewName(), new string('m', 54));
        Assert.True((await app.WriteData(name, longName, "{\"n\":1}")).result);

        // The clusterized write must fail as a whole, leaving the count at 1.
        Assert.False((await app.WriteData(name, longName, "{\"n\":2}", clusterized: true)).result);
        Assert.Equal(1, await app.MemoryCount(name, longName));
    }

    [Fact]
    public async Task MsSqlWithoutAServerFailsWithTheConnectionError()
    {
        // The server is given in "host,port" form with port 1, so no server answers.
        var app = new Application(new Config { type = ServerType.MsSQL, server = "127.0.0.1,1", username = "sa", password = "none" });

        var written = await app.WriteData(NewName(), "m", "{\"n\":1}");
        var read = await app.ReadData(NewName(), "m", 1L);

        Assert.False(written.result);
        // The write's errors must carry the connection failure text.
        Assert.Contains(written.errors, e => e.Contains("Connection", StringComparison.OrdinalIgnoreCase));
        Assert.False(read.result);
        Assert.NotEmpty(read.errors);
    }

    [Fact]
    public async Task AnUpdateWithNoEngineForTheTypeFailsWithAnError()
    {
        // ServerType 99 has no engine, so the update must fail with an error rather than throw.
        var updated = await new Application(new Config { type = (ServerType)99 }).UpdateData(NewName(), "m", 1, "{\"n\":1}");

        Assert.False(updated.result);
        Assert.NotEmpty(updated.errors);
    }
}
