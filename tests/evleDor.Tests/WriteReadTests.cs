using evleDor;
using Xunit;

namespace evleDor.Tests;

public class WriteReadTests
{
    [Theory]
    [InlineData(ServerType.eeCACHE)]
    [InlineData(ServerType.PostgreSQL)]
    [InlineData(ServerType.MySQL)]
    public async Task WrittenRecordReadsBackByAddress(ServerType type)
    {
        var app = Backends.App(type);
        var name = Backends.NewName();

        var written = await app.WriteData(name, "items", "id1", "ix1", new { name = "pen", n = 2 }, 7);
        Assert.True(written.result, string.Join("; ", written.errors));

        var read = await app.ReadData(name, "items", written.area[0].address);
        Assert.True(read.result);
        Assert.Equal("id1", read.area[0].id);
        Assert.Equal("ix1", read.area[0].index);
        Assert.Equal(7, read.area[0].reference);
        Assert.Equal("pen", System.Text.Json.Nodes.JsonNode.Parse(read.area[0].data)!["name"]!.ToString());
    }

    [Fact]
    public async Task MemoryListNamesTheApplicationsMemories()
    {
        var app = Backends.App(ServerType.eeCACHE);
        var name = Backends.NewName();
        await app.WriteData(name, "first", new { a = 1 });
        await app.WriteData(name, "second", new { a = 2 });

        Assert.Equal(new[] { "first", "second" }, (await app.MemoryList(name)).OrderBy(m => m));
        Assert.Empty(await app.MemoryList(Backends.NewName()));
    }
}
