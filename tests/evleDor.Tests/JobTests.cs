/*
 * Exercises the record API of Application end to end, running each theory once for each backend
 * name in the Backends data sets, with an Application from App and a name from NewName. Most tests
 * seed records through Fill, which asserts that record n gets address n. Later assertions can then
 * name records by address when checking reads, paging, updates, deletes, erases and counts.
 * Payloads pass through Payload(backend, ...) before writing, and returned entries pass through
 * Json(backend, ...) before their fields are checked. The last test drives Core directly to cover
 * an update of every matching record.
 */
using evleDor;
using Xunit;
using static evleDor.Tests.Backends;

namespace evleDor.Tests;

/// <summary>
/// One test a job of ../shared/JOBS.md, through Application on each backend that runs here.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Keeps the entries in the order the call returned them, so assertions check both which
    /// records came back and their order.
    /// </summary>
    static long[] Addresses(Memory memory) => memory.area.Select(a => a.address).ToArray();

    /// <summary>
    /// Writes records with n = 1..count, id "a" for odd n and "b" for even, reference n % 2.
    /// </summary>
    static async Task<string> Fill(Application app, string backend, int count, string mem = "m")
    {
        var name = NewName();
        for (int n = 1; n <= count; n++)
        {
            // The doubled braces are literal JSON braces: n = 3 gives {"n":3,"tag":"t1"} with id
            // "a" and reference 1, so id, tag and reference all follow n's parity.
            var written = await app.WriteData(name, mem, n % 2 == 1 ? "a" : "b", "ix" + n, Payload(backend, $"{{\"n\":{n},\"tag\":\"t{n % 2}\"}}"), n % 2);
            Assert.True(written.result, string.Join("; ", written.errors));
            // Asserting address n here lets every caller treat record n as address n.
            Assert.Equal(n, written.area[0].address);
        }
        return name;
    }

    [Theory]
    [MemberData(nameof(AllBackends), MemberType = typeof(Backends))]
    public async Task WriteDataOverloadsStoreIdIndexDateAndReference(string backend)
    {
        var app = App(backend);
        var name = NewName();
        var date = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        var data = Payload(backend, "{\"k\":1}");

        // Each call uses a different WriteData overload, and addresses follow write order, so
        // address k holds the record of the kth overload.
        var writes = new[]
        {
            await app.WriteData(name, "m", data, 3),
            await app.WriteData(name, "m", "id2", data),
            await app.WriteData(name, "m", date, data),
            await app.WriteData(name, "m", "id4", date, data),
            await app.WriteData(name, "m", "id5", "ix5", data),
            await app.WriteData(name, "m", "id6", "ix6", date, data, 9),
        };
        Assert.All(writes, w => Assert.True(w.result, string.Join("; ", w.errors)));
        Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6 }, writes.Select(w => w.area[0].address));

        var last = (await app.ReadData(name, "m", 6L)).area[0];
        // Only the calendar date of the stored date is compared, so the check does not depend on
        // how precisely the time of day is kept.
        Assert.Equal(("id6", "ix6", 9L, date.Date), (last.id, last.index, last.reference, last.date.Date));
        // In the first overload the trailing int is the reference, read back here as 3.
        Assert.Equal(3, (await app.ReadData(name, "m", 1L)).area[0].reference);
        Assert.Equal("id2", (await app.ReadData(name, "m", 2L)).area[0].id);

        // Index "ix5" already belongs to record 5, so this write is refused, and the count staying
        // at 6 shows that the refused write added nothing.
        var duplicate = await app.WriteData(name, "m", "id7", "ix5", data);
        Assert.False(duplicate.result);
        Assert.Equal(6, await app.MemoryCount(name, "m"));
    }

    [Theory]
    [MemberData(nameof(JsonBackends), MemberType = typeof(Backends))]
    public async Task ClusterizedRecordsReadAndUpdateAcrossClusters(string backend)
    {
        // Cluster size 2 spreads the five records across clusters, so each read and update below
        // must locate its record in the right cluster; all five share the id "id".
        var app = App(backend, clusterSize: 2);
        var name = NewName();
        for (int n = 1; n <= 5; n++)
        {
            Assert.True((await app.WriteData(name, "m", "id", "ix" + n, $"{{\"n\":{n},\"d\":1.5}}", clusterized: true)).result);
        }

        Assert.Equal(3, Json(backend, (await app.ReadData(name, "m", 3L)).area[0])["n"]!.GetValue<int>());
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, (await app.ReadAllData(name, "m")).area.Select(a => Json(backend, a)["n"]!.GetValue<int>()));
        Assert.Equal(5, Json(backend, (await app.ReadIndexData(name, "m", "ix5")).area[0])["n"]!.GetValue<int>());

        // UpdateValue adds field "s" to record 3 and returns the updated record in area[0]; the
        // later check that n is still 3 shows the other fields are kept.
        var updated = await app.UpdateValue(name, "m", 3, "s", "three", clusterized: true);
        Assert.True(updated.result);
        Assert.Equal("three", Json(backend, updated.area[0])["s"]!.ToString());
        // IncreaseDataValue adds to a number in place: n goes 5 + 10 = 15 and d goes 1.5 + 0.25 =
        // 1.75.
        Assert.True((await app.IncreaseDataValue(name, "m", 5, "n", 10, clusterized: true)).result);
        Assert.True((await app.IncreaseDataValue(name, "m", 5, "d", 0.25m, clusterized: true)).result);
        // UpdateData replaces record 4's whole payload with {"n":40}.
        Assert.True((await app.UpdateData(name, "m", 4, "{\"n\":40}", clusterized: true)).result);

        // ReadAllData lists in ascending address order, so all[k] holds address k + 1.
        var all = (await app.ReadAllData(name, "m")).area.Select(a => Json(backend, a)).ToList();
        Assert.Equal("three", all[2]["s"]!.ToString());
        Assert.Equal(40, all[3]["n"]!.GetValue<int>());
        Assert.Equal((15, 1.75m), (all[4]["n"]!.GetValue<int>(), (decimal)all[4]["d"]!));
        Assert.Equal(3, all[2]["n"]!.GetValue<int>());
    }

    [Theory]
    [MemberData(nameof(ClusterBackends), MemberType = typeof(Backends))]
    public async Task ClusterizedRecordsFollowIdIndexDeleteRestoreAndErase(string backend)
    {
        var app = App(backend, clusterSize: 2);
        var name = NewName();
        for (int n = 1; n <= 4; n++)
        {
            Assert.True((await app.WriteData(name, "m", "id" + n, "ix" + n, Payload(backend, $"{{\"n\":{n}}}"), clusterized: true)).result);
        }

        // Changing the index keeps the id and payload and does not move the record: the listing
        // still shows 1 to 4 in order.
        Assert.True((await app.UpdateIndex(name, "m", 2, "new2")).result);
        var two = (await app.ReadData(name, "m", 2L)).area[0];
        Assert.Equal(("id2", "new2", 2), (two.id, two.index, Json(backend, two)["n"]!.GetValue<int>()));
        Assert.Equal(new long[] { 1, 2, 3, 4 }, Addresses(await app.ReadAllData(name, "m")));

        Assert.True((await app.UpdateID(name, "m", 4, "newid4")).result);
        // After UpdateID the record is found by the new id string, with its address and index
        // unchanged.
        var four = (await app.ReadData(name, "m", "newid4")).area[0];
        Assert.Equal((4L, "newid4", "ix4"), (four.address, four.id, four.index));

        Assert.True((await app.DeleteData(name, "m", 3)).result);
        // A deleted record stays readable by address with deleted set.
        Assert.True((await app.ReadData(name, "m", 3L)).area[0].deleted);
        // With the flag set to true, ReadAllData returns deleted records only, here just record 3.
        Assert.Equal(new long[] { 3 }, Addresses(await app.ReadAllData(name, "m", Order.ASC, true)));
        // Deleting without an address flags every record, so the deleted-only listing grows to all
        // four.
        Assert.True((await app.DeleteData(name, "m")).result);
        Assert.Equal(new long[] { 1, 2, 3, 4 }, Addresses(await app.ReadAllData(name, "m", Order.ASC, true)));
        Assert.True((await app.RestoreData(name, "m")).result);
        Assert.Equal(new long[] { 1, 2, 3, 4 }, Addresses(await app.ReadAllData(name, "m")));

        // Erasing record 4 frees its index, so a new record can take "ix4", and ReadIndexData
        // finds that new payload with n = 5.
        Assert.True((await app.EraseData(name, "m", 4)).result);
        Assert.True((await app.WriteData(name, "m", "id5", "ix4", Payload(backend, "{\"n\":5}"), clusterized: true)).result);
        Assert.Equal(5, Json(backend, (await app.ReadIndexData(name, "m", "ix4")).area[0])["n"]!.GetValue<int>());
        // Erasing the whole memory frees every index, including "ix1", for the next write.
        Assert.True((await app.EraseData(name, "m")).result);
        Assert.True((await app.WriteData(name, "m", "id1", "ix1", Payload(backend, "{\"n\":6}"), clusterized: true)).result);
        Assert.Equal(6, Json(backend, (await app.ReadIndexData(name, "m", "ix1")).area[0])["n"]!.GetValue<int>());
    }

    [Theory]
    [MemberData(nameof(AllBackends), MemberType = typeof(Backends))]
    public async Task ReadDataGivesNewestOrOldestAndDeletedOnRequest(string backend)
    {
        var app = App(backend);
        var name = await Fill(app, backend, 3);
        Assert.True((await app.DeleteData(name, "m", 3)).result);

        // Record 3 is deleted, so the newest live record is 2, ascending order gives 1, and with
        // the flag true the search covers deleted records and finds 3.
        Assert.Equal(2, (await app.ReadData(name, "m")).area[0].address);
        Assert.Equal(1, (await app.ReadData(name, "m", Order.ASC)).area[0].address);
        Assert.Equal(3, (await app.ReadData(name, "m", Order.DESC, true)).area[0].address);
    }

    [Theory]
    [MemberData(nameof(AllBackends), MemberType = typeof(Backends))]
    public async Task ReadDataByAddressFindsTheRecordOrFails(string backend)
    {
        var app = App(backend);
        var name = await Fill(app, backend, 2);

        // The long literal picks the address overload of ReadData.
        var read = await app.ReadData(name, "m", 2L);
        Assert.True(read.result);
        Assert.Equal(("b", "ix2"), (read.area[0].id, read.area[0].index));
        Assert.Equal(2, Json(backend, read.area[0])["n"]!.GetValue<int>());
        // An address that was never written gives a failed result, not an exception.
        Assert.False((await app.ReadData(name, "m", 99L)).result);
    }

    [Theory]
    [MemberData(nameof(AllBackends), MemberType = typeof(Backends))]
    public async Task ReadByIndexAndByIndexAndId(string backend)
    {
        var app = App(backend);
        var name = await Fill(app, backend, 3);

        Assert.Equal(2, (await app.ReadIndexData(name, "m", "ix2")).area[0].address);
        // Index and id must both match: "ix3" belongs to id "a", so pairing it with "b" fails.
        Assert.Equal(3, (await app.ReadData(name, "m", "ix3", "a")).area[0].address);
        Assert.False((await app.ReadData(name, "m", "ix3", "b")).result);
        // An index held by no record gives a failed result.
        Assert.False((await app.ReadIndexData(name, "m", "none")).result);
    }

    [Theory]
    [MemberData(nameof(AllBackends), MemberType = typeof(Backends))]
    public async Task ReadByIdAndByReference(string backend)
    {
        var app = App(backend);
        var name = await Fill(app, backend, 4);

        // After Fill with 4, id "a" holds addresses 1 and 3 and id "b" holds 2 and 4; reference 1
        // matches 1 and 3, and reference 0 matches 2 and 4.
        Assert.Equal(3, (await app.ReadData(name, "m", "a", Order.DESC)).area[0].address);
        Assert.Equal(2, (await app.ReadData(name, "m", "b", Order.ASC)).area[0].address);
        // With no other filter, ReadRefData returns the newest record with that reference, here 4.
        Assert.Equal(4, (await app.ReadRefData(name, "m", 0)).area[0].address);
        Assert.Equal(3, (await app.ReadRefData(name, "m", 1, "ix3")).area[0].address);
        // Record 3's reference is 1, so asking for "ix3" with reference 0 fails.
        Assert.False((await app.ReadRefData(name, "m", 0, "ix3")).result);
        Assert.Equal(1, (await app.ReadRefData(name, "m", 1, "a", Order.ASC)).area[0].address);
        // Reference, index and id must all match; "ix4" with id "a" fails because record 4 has id
        // "b".
        Assert.Equal(4, (await app.ReadRefData(name, "m", 0, "ix4", "b")).area[0].address);
        Assert.False((await app.ReadRefData(name, "m", 0, "ix4", "a")).result);
    }

    [Theory]
    [MemberData(nameof(JsonBackends), MemberType = typeof(Backends))]
    public async Task ReadByFieldValueSkipsRecordsWithoutTheFieldAndDeletedOnes(string backend)
    {
        var app = App(backend);
        var name = await Fill(app, backend, 4);
        // Records 5 and 6 are newer but have no "tag" field, so the descending search must skip
        // them to reach record 3.
        Assert.True((await app.WriteData(name, "m", "a", "ix5", "{\"other\":1}", 1)).result);
        Assert.True((await app.WriteData(name, "m", "a", "ix6", new[] { 1 }, 1)).result);

        Assert.Equal(3, (await app.ReadData(name, "m", "tag", "t1", Order.DESC)).area[0].address);
        Assert.Equal(1, (await app.ReadData(name, "m", "tag", "t1", Order.ASC)).area[0].address);
        // The 0L is a reference filter: record 4 is the newest with reference 0 and tag "t0".
        Assert.Equal(4, (await app.ReadData(name, "m", 0L, "tag", "t0", Order.DESC)).area[0].address);
        // The value is given as the string "3" and matches the number 3 in record 3's "n" field.
        Assert.Equal(3, (await app.ReadData(name, "m", "a", "n", "3", Order.DESC)).area[0].address);
        Assert.False((await app.ReadData(name, "m", "b", "n", "3", Order.DESC)).result);

        Assert.True((await app.DeleteData(name, "m", 3)).result);
        // Once record 3 is deleted, every field search for "t1" falls back to record 1.
        Assert.Equal(1, (await app.ReadData(name, "m", "tag", "t1", Order.DESC)).area[0].address);
        Assert.Equal(1, (await app.ReadData(name, "m", 1L, "tag", "t1", Order.DESC)).area[0].address);
        Assert.Equal(1, (await app.ReadData(name, "m", "a", "tag", "t1", Order.DESC)).area[0].address);
    }

    [Theory]
    [MemberData(nameof(AllBackends), MemberType = typeof(Backends))]
    public async Task ReadAllDataPagesInBothOrders(string backend)
    {
        var app = App(backend);
        var name = await Fill(app, backend, 6);

        // Page numbers start at 0, and with size 2, ascending page p holds addresses 2p + 1 and 2p
        // + 2, while descending pages count back from the newest.
        Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6 }, Addresses(await app.ReadAllData(name, "m")));
        Assert.Equal(new long[] { 1, 2 }, Addresses(await app.ReadAllData(name, "m", Order.ASC, false, 0, 2)));
        Assert.Equal(new long[] { 3, 4 }, Addresses(await app.ReadAllData(name, "m", Order.ASC, false, 1, 2)));
        Assert.Equal(new long[] { 5, 6 }, Addresses(await app.ReadAllData(name, "m", Order.ASC, false, 2, 2)));
        Assert.Equal(new long[] { 6, 5 }, Addresses(await app.ReadAllData(name, "m", Order.DESC, false, 0, 2)));
        Assert.Equal(new long[] { 4, 3 }, Addresses(await app.ReadAllData(name, "m", Order.DESC, false, 1, 2)));
        Assert.Equal(new long[] { 2, 1 }, Addresses(await app.ReadAllData(name, "m", Order.DESC, false, 2, 2)));
        // Page 3 of size 2 would start at the seventh record, past the six written, and gives a
        // failed result.
        Assert.False((await app.ReadAllData(name, "m", Order.ASC, false, 3, 2)).result);
    }

    [Theory]
    [MemberData(nameof(AllBackends), MemberType = typeof(Backends))]
    public async Task ReadAllDataByReferenceAndId(string backend)
    {
        var app = App(backend);
        var name = await Fill(app, backend, 5);

        // The 0L filters by reference 0, which matches the even records 2 and 4.
        Assert.Equal(new long[] { 2, 4 }, Addresses(await app.ReadAllData(name, "m", 0L)));
        Assert.Equal(new long[] { 5, 3, 1 }, Addresses(await app.ReadAllData(name, "m", "a", Order.DESC)));
        // Id "a" with reference 1 matches 1, 3 and 5, and page 1 of size 1 in ascending order is
        // the second of those, 3.
        Assert.Equal(new long[] { 3 }, Addresses(await app.ReadAllData(name, "m", "a", 1L, Order.ASC, false, 1, 1)));
    }

    [Theory]
    [MemberData(nameof(JsonBackends), MemberType = typeof(Backends))]
    public async Task ReadAllDataByFieldValue(string backend)
    {
        var app = App(backend);
        var name = await Fill(app, backend, 5);
        // Records 6 and 7 lack a "tag" field and must not appear in the tag listings.
        Assert.True((await app.WriteData(name, "m", "a", "ix6", "{\"other\":1}", 1)).result);
        Assert.True((await app.WriteData(name, "m", "a", "ix7", new[] { 1 }, 1)).result);

        // Tag "t1" matches the odd records 1, 3 and 5 in ascending order.
        Assert.Equal(new long[] { 1, 3, 5 }, Addresses(await app.ReadAllData(name, "m", "tag", "t1")));
        Assert.Equal(new long[] { 4, 2 }, Addresses(await app.ReadAllData(name, "m", "b", "tag", "t0", Order.DESC)));
        // No record with id "a" has tag "t0", and this call returns an empty area.
        Assert.Empty((await app.ReadAllData(name, "m", "a", "tag", "t0")).area);
    }

    [Theory]
    [MemberData(nameof(AllBackends), MemberType = typeof(Backends))]
    public async Task ReadAllDataByDateRange(string backend)
    {
        var app = App(backend);
        var name = NewName();
        for (int day = 1; day <= 4; day++)
        {
            // Each day's record is at noon, and its id, tag and reference follow the day's parity,
            // as in Fill.
            var date = new DateTime(2024, 1, day, 12, 0, 0, DateTimeKind.Utc);
            Assert.True((await app.WriteData(name, "m", day % 2 == 1 ? "a" : "b", "ix" + day, date, Payload(backend, $"{{\"tag\":\"t{day % 2}\"}}"), day % 2)).result);
        }
        var start = new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc);
        // The range runs from 2 January 00:00 to 3 January 23:00, so it holds only the noon
        // records of days 2 and 3.
        var end = new DateTime(2024, 1, 3, 23, 0, 0, DateTimeKind.Utc);

        Assert.Equal(new long[] { 2, 3 }, Addresses(await app.ReadAllData(name, "m", start, end)));
        // Reference 1 marks the odd days, leaving day 3 in the range; the next call keeps the id
        // "b" record, day 2.
        Assert.Equal(new long[] { 3 }, Addresses(await app.ReadAllData(name, "m", 1L, start, end)));
        Assert.Equal(new long[] { 2 }, Addresses(await app.ReadAllData(name, "m", "b", start, end)));
        // The date query with a field value is asserted only for backends whose type is not Ftp.
        if (Type(backend) != ServerType.Ftp)
        {
            Assert.Equal(new long[] { 3 }, Addresses(await app.ReadAllData(name, "m", "tag", "t1", start, end)));
        }
    }

    [Theory]
    [MemberData(nameof(JsonBackends), MemberType = typeof(Backends))]
    public async Task UpdateDataByAddressAndByFieldMatch(string backend)
    {
        var app = App(backend);
        var name = await Fill(app, backend, 3);

        // Updating by address replaces the payload.
        Assert.True((await app.UpdateData(name, "m", 2, "{\"n\":20}")).result);
        Assert.Equal(20, Json(backend, (await app.ReadData(name, "m", 2L)).area[0])["n"]!.GetValue<int>());
        // Updating a missing address fails.
        Assert.False((await app.UpdateData(name, "m", 99, "{\"n\":0}")).result);
        // A payload that is not JSON is refused, and the following read shows the stored value is
        // still 20.
        Assert.False((await app.UpdateData(name, "m", 2, "plain text")).result);
        Assert.Equal(20, Json(backend, (await app.ReadData(name, "m", 2L)).area[0])["n"]!.GetValue<int>());

        // Records 1 and 3 both have tag "t1", but only the newest, 3, is updated and returned;
        // record 1 keeps n = 1.
        var byField = await app.UpdateData(name, "m", "tag", "t1", "{\"n\":30}");
        Assert.True(byField.result);
        Assert.Equal(3, byField.area[0].address);
        Assert.Equal(30, Json(backend, (await app.ReadData(name, "m", 3L)).area[0])["n"]!.GetValue<int>());
        Assert.Equal(1, Json(backend, (await app.ReadData(name, "m", 1L)).area[0])["n"]!.GetValue<int>());
        // A field value that no record has makes the update fail.
        Assert.False((await app.UpdateData(name, "m", "tag", "none", "{\"n\":0}")).result);
    }

    [Theory]
    [MemberData(nameof(JsonBackends), MemberType = typeof(Backends))]
    public async Task UpdateValueSetsBoolStringAndDecimal(string backend)
    {
        var app = App(backend);
        var name = await Fill(app, backend, 1);

        // The calls add a bool, replace a string and add a decimal, each by field name on record
        // 1.
        Assert.True((await app.UpdateValue(name, "m", 1, "flag", true)).result);
        Assert.True((await app.UpdateValue(name, "m", 1, "tag", "new")).result);
        Assert.True((await app.UpdateValue(name, "m", 1, "price", 2.5m)).result);

        var data = Json(backend, (await app.ReadData(name, "m", 1L)).area[0]);
        Assert.Equal((true, "new", 2.5m), (data["flag"]!.GetValue<bool>(), data["tag"]!.ToString(), (decimal)data["price"]!));
        // The listing by field value sees the new tag right after the update.
        Assert.Equal(new long[] { 1 }, Addresses(await app.ReadAllData(name, "m", "tag", "new")));
    }

    [Theory]
    [MemberData(nameof(AllBackends), MemberType = typeof(Backends))]
    public async Task UpdateIdAndIndexMoveTheRecord(string backend)
    {
        var app = App(backend);
        var name = await Fill(app, backend, 2);

        // UpdateID changes the id a search by id matches, and the address stays 1.
        Assert.True((await app.UpdateID(name, "m", 1, "z")).result);
        Assert.Equal(1, (await app.ReadData(name, "m", "z", Order.DESC)).area[0].address);
        Assert.Equal("z", (await app.ReadData(name, "m", 1L)).area[0].id);

        // After UpdateIndex the old index "ix1" no longer finds the record, and the new one does.
        Assert.True((await app.UpdateIndex(name, "m", 1, "moved")).result);
        Assert.False((await app.ReadIndexData(name, "m", "ix1")).result);
        Assert.Equal(1, (await app.ReadIndexData(name, "m", "moved")).area[0].address);
        Assert.Equal("moved", (await app.ReadData(name, "m", 1L)).area[0].index);

        // Moving record 1 onto "ix2", which record 2 holds, is refused, and record 2 still owns
        // that index.
        Assert.False((await app.UpdateIndex(name, "m", 1, "ix2")).result);
        Assert.Equal(2, (await app.ReadIndexData(name, "m", "ix2")).area[0].address);
    }

    [Theory]
    [MemberData(nameof(JsonBackends), MemberType = typeof(Backends))]
    public async Task IncreaseDataValueAddsIntAndDecimal(string backend)
    {
        var app = App(backend);
        var name = NewName();
        // The payload-only write in a new name gets address 1.
        Assert.True((await app.WriteData(name, "m", "{\"n\":1,\"d\":2.5}")).result);

        // A negative amount subtracts, so 1 + (-5) = -4, and the decimal gives 2.5 + 0.25 = 2.75.
        Assert.True((await app.IncreaseDataValue(name, "m", 1, "n", -5)).result);
        Assert.True((await app.IncreaseDataValue(name, "m", 1, "d", 0.25m)).result);

        var data = Json(backend, (await app.ReadData(name, "m", 1L)).area[0]);
        Assert.Equal((-4, 2.75m), (data["n"]!.GetValue<int>(), (decimal)data["d"]!));
    }

    [Theory]
    [MemberData(nameof(AllBackends), MemberType = typeof(Backends))]
    public async Task DeleteRestoreAndEraseRecordsAndMemories(string backend)
    {
        var app = App(backend);
        var name = await Fill(app, backend, 3);

        // Deleting record 2 hides it from the default listing but keeps it readable with deleted
        // set, until RestoreData clears the flag.
        Assert.True((await app.DeleteData(name, "m", 2)).result);
        Assert.True((await app.ReadData(name, "m", 2L)).area[0].deleted);
        Assert.Equal(new long[] { 1, 3 }, Addresses(await app.ReadAllData(name, "m")));
        Assert.True((await app.RestoreData(name, "m", 2)).result);
        Assert.False((await app.ReadData(name, "m", 2L)).area[0].deleted);

        // Deleting the whole memory leaves no live record to read, while the deleted-only listing
        // shows all three.
        Assert.True((await app.DeleteData(name, "m")).result);
        Assert.False((await app.ReadData(name, "m")).result);
        Assert.Equal(new long[] { 1, 2, 3 }, Addresses(await app.ReadAllData(name, "m", Order.ASC, true)));
        Assert.True((await app.RestoreData(name, "m")).result);
        // After restoring the memory, the newest record is 3 again.
        Assert.Equal(3, (await app.ReadData(name, "m")).area[0].address);

        // Erasing removes the record itself: it can no longer be read, and the count drops from 3
        // to 2.
        Assert.True((await app.EraseData(name, "m", 3)).result);
        Assert.False((await app.ReadData(name, "m", 3L)).result);
        Assert.Equal(2, await app.MemoryCount(name, "m"));

        // Erasing the memory leaves a count of 0, yet the same memory name still accepts a new
        // write.
        Assert.True((await app.EraseData(name, "m")).result);
        Assert.False((await app.ReadData(name, "m", 1L)).result);
        Assert.Equal(0, await app.MemoryCount(name, "m"));
        Assert.True((await app.WriteData(name, "m", Payload(backend, "{\"n\":9}"))).result);
        Assert.Equal(1, await app.MemoryCount(name, "m"));
    }

    [Theory]
    [MemberData(nameof(AllBackends), MemberType = typeof(Backends))]
    public async Task CountSizeAndListMemories(string backend)
    {
        var app = App(backend);
        var name = await Fill(app, backend, 3);
        // The result of this write is not checked; it only adds a second memory for the list.
        await app.WriteData(name, "other", Payload(backend, "{\"x\":1}"));

        Assert.Equal(3, await app.MemoryCount(name, "m"));
        // Counting with an id counts only that id's records, here 1 and 3.
        Assert.Equal(2, await app.MemoryCount(name, "m", "a"));
        // The list is sorted before comparing, so the order MemoryList returns does not matter.
        Assert.Equal(new[] { "m", "other" }, (await app.MemoryList(name)).OrderBy(m => m));
        Assert.True(await app.MemorySize(name, "m") > 0);
        // An unknown memory counts as 0 rather than failing.
        Assert.Equal(0, await app.MemoryCount(name, "none"));
    }

    [Theory]
    [MemberData(nameof(JsonBackends), MemberType = typeof(Backends))]
    public async Task CoreUpdatesAllMatchingRecords(string backend)
    {
        // Core gets an eeCACHE instance when the backend type is eeCACHE or the backend name ends
        // in "+cache", and null otherwise.
        var core = new Core(Config(Type(backend)), Type(backend) == ServerType.eeCACHE || backend.EndsWith("+cache") ? new eeCACHE() : null);
        var name = NewName();
        foreach (var tag in new[] { "x", "y", "x" })
        {
            // The writes have no id or index, reference 0 and the current time, so they get
            // addresses 1, 2 and 3 with tags x, y and x.
            Assert.True((await core.WriteData(name, "m", null, null, 0, DateTime.UtcNow, $"{{\"tag\":\"{tag}\"}}", false)).result);
        }

        // Unlike the field-match UpdateData of Application, which changed only the newest match,
        // UpdateAllData rewrites records 1 and 3 and leaves record 2 at "y".
        Assert.True((await core.UpdateAllData(name, "m", "tag", "x", "{\"tag\":\"z\"}")).result);
        // With page 0 and size 0, the call still returns both matching records, 1 and 3.
        Assert.Equal(new long[] { 1, 3 }, (await core.ReadAllData(name, "m", "tag", "z", Order.ASC, false, 0, 0)).area.Select(a => a.address));
        Assert.Equal("z", Json(backend, (await core.ReadData(name, "m", 3L)).area[0])["tag"]!.ToString());
        Assert.Equal("y", Json(backend, (await core.ReadData(name, "m", 2L)).area[0])["tag"]!.ToString());
    }
}
