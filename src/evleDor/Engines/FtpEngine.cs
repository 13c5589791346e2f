/*
 * Stores each memory as one JSON array file on an FTP server and implements the engine interface
 * over it. Record reads and changes download the whole file through Load, work on the list in
 * memory with LINQ, and for writes upload the whole list again through Save. Reads go through
 * Select (filter, order by address, page) and First. Updates and soft deletes go through Change,
 * and hard deletes through Erase. JSON field access uses GetField and SetField on the record's
 * data string. One FTP client is opened lazily by Connect and shared by all calls, and caught
 * exception messages collect in errors until GetErrors copies them out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using FluentFTP;

namespace evleDor.Engines;

/// <summary>
/// Keeps records on an FTP server: an application is the directory "/{app}" and a memory is the
/// file "/{app}/{mem}.json" holding the JSON array of its records. Every failure is caught, added
/// to errors, and turned into false, 0, or an empty record or list.
/// </summary>
public class FtpEngine : ISQLEngine
{
    #region << constructor >>

    /// <summary>
    /// The constructor replaces this initializer with its argument. Only server, username and
    /// password are read here, when Connect builds the client.
    /// </summary>
    private readonly Config config = new Config();
    /// <summary>
    /// Messages are appended and never removed by this class, so GetErrors returns every failure
    /// since the engine was made.
    /// </summary>
    private readonly List<string> errors = new List<string>();
    /// <summary>
    /// Shared by every operation and null until the first Connect.
    /// </summary>
    private AsyncFtpClient client;

    public FtpEngine(Config conf)
    {
        config = conf;
    }

    #endregion


    #region << connection >>

    /// <summary>
    /// Connects once per engine. "host:port" is split on the colon; without a port, 21 is used.
    /// </summary>
    private async Task<AsyncFtpClient> Connect()
    {
        // A client that has dropped, or was disconnected by CloseConnection, is replaced by a new
        // one, so a call made after closing still works.
        if (client == null || !client.IsConnected)
        {
            var server = config.server.Split(':');
            client = new AsyncFtpClient(server[0], config.username, config.password, server.Length > 1 ? Convert.ToInt32(server[1]) : 21);
            await client.Connect();
        }

        return client;
    }

    public async Task<bool> CloseConnection()
    {
        try
        {
            // Closing before any connection does nothing and still reports true. The client object
            // is kept, so IsConnected is false afterwards and Connect builds a fresh one.
            if (client != null)
            {
                await client.Disconnect();
            }

            return true;
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    public async Task<bool> CheckDBExist(string appName)
    {
        try
        {
            // The directory is "/" plus the normalized name, so "My App" looks for "/my_app".
            return await (await Connect()).DirectoryExists(AppPath(appName));
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    public async Task<bool> CheckMemExist(string app, string mem)
    {
        try
        {
            // This is true only once CreateMemory or a Save has written the file. An existing
            // application directory is not enough.
            return await (await Connect()).FileExists(MemPath(app, mem));
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    #endregion


    #region << application >>

    public async Task<bool> CreateApplication(string app)
    {
        try
        {
            return await (await Connect()).CreateDirectory(AppPath(app));
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    #endregion


    #region << memory >>

    public async Task<bool> CreateMemory(string app, string mem)
    {
        try
        {
            // Short-circuit: an existing file is left untouched and reported true. Otherwise the
            // file is created holding an empty JSON array, so later Loads give an empty list
            // rather than null.
            return await CheckMemExist(app, mem) || await Save(app, mem, new List<MemoryArea>());
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    public async Task<string[]> MemoryList(string app)
    {
        try
        {
            // Listing entries may carry the directory path, so only the last segment is kept.
            // Entries not ending in ".json" are dropped and the suffix is cut, so
            // "/app/notes.json" becomes "notes". Names come back in their normalized form.
            return (await (await Connect()).GetNameListing(AppPath(app)))
                .Select(f => f.Split('/').Last())
                .Where(f => f.EndsWith(".json"))
                .Select(f => f[..^5])
                .ToArray();
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return Array.Empty<string>();
    }

    #endregion


    #region << data >>

    /// <summary>
    /// Appends one record with the next address (highest + 1). A missing memory file or an index
    /// already used in the memory returns (false, 0).
    /// </summary>
    public async Task<(bool, long)> InsertData(string app, string mem, string id, string index, long reference,
        DateTime date, string data)
    {
        try
        {
            var areas = await Load(app, mem);

            // A null list means the file could not be read, so CreateMemory must run before the
            // first insert. The index check runs over every record, soft-deleted ones included.
            if (areas == null || areas.Any(a => a.index == index))
            {
                return (false, 0);
            }

            // The address is one past the highest present, not the count: addresses 1, 2 and 5
            // give 6. Erased records leave gaps, and erasing the highest record lets its address
            // be given out again. The create and modify times are both set to UtcNow, while date
            // keeps the caller's value.
            var area = new MemoryArea
            {
                address = areas.Count == 0 ? 1 : areas.Max(a => a.address) + 1,
                id = id,
                index = index,
                reference = reference,
                date = date,
                data = data,
                create = DateTime.UtcNow,
                modify = DateTime.UtcNow
            };
            areas.Add(area);

            // If the upload fails, the new record exists only in the discarded list and (false, 0)
            // is returned.
            return await Save(app, mem, areas) ? (true, area.address) : (false, 0);
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return (false, 0);
    }

    /// <summary>
    /// First picks the lowest address for ASC and the highest for DESC among records whose deleted
    /// flag equals the argument. When nothing matches, it returns a new empty MemoryArea instead of
    /// null.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, Order order, bool deleted = false)
        => await First(app, mem, a => a.deleted == deleted, order);

    /// <summary>
    /// This overload and the index-based ones without a deleted parameter ignore the deleted flag,
    /// so soft-deleted records are still found by them.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, long add)
        => await First(app, mem, a => a.address == add);

    public async Task<MemoryArea> ReadMem(string app, string mem, string index)
        => await First(app, mem, a => a.index == index);

    public async Task<MemoryArea> ReadMem(string app, string mem, long reference, Order order, bool deleted)
        => await First(app, mem, a => a.deleted == deleted && a.reference == reference, order);

    public async Task<MemoryArea> ReadMem(string app, string mem, string id, Order order, bool deleted)
        => await First(app, mem, a => a.deleted == deleted && a.id == id, order);

    public async Task<MemoryArea> ReadMem(string app, string mem, string index, long reference)
        => await First(app, mem, a => a.index == index && a.reference == reference);

    public async Task<MemoryArea> ReadMem(string app, string mem, string index, string id)
        => await First(app, mem, a => a.index == index && a.id == id);

    public async Task<MemoryArea> ReadMem(string app, string mem, string index, string id, long reference)
        => await First(app, mem, a => a.index == index && a.id == id && a.reference == reference);

    public async Task<MemoryArea> ReadMem(string app, string mem, long reference, string id, Order order, bool deleted)
        => await First(app, mem, a => a.deleted == deleted && a.reference == reference && a.id == id, order);

    /// <summary>
    /// Matches parses the record's data on every comparison, so a field read costs one JSON parse
    /// per record in the file.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, string field, string value, Order order, bool deleted)
        => await First(app, mem, a => a.deleted == deleted && Matches(a, field, value), order);

    public async Task<MemoryArea> ReadMem(string app, string mem, long reference, string field, string value, Order order, bool deleted)
        => await First(app, mem, a => a.deleted == deleted && a.reference == reference && Matches(a, field, value), order);

    public async Task<MemoryArea> ReadMem(string app, string mem, string id, string field, string value, Order order, bool deleted)
        => await First(app, mem, a => a.deleted == deleted && a.id == id && Matches(a, field, value), order);

    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, Order order, bool deleted, int page, int entries)
        => await Select(app, mem, a => a.deleted == deleted, order, page, entries);

    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, long reference, Order order, bool deleted, int page, int entries)
        => await Select(app, mem, a => a.deleted == deleted && a.reference == reference, order, page, entries);

    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, Order order, bool deleted, int page, int entries)
        => await Select(app, mem, a => a.deleted == deleted && a.id == id, order, page, entries);

    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, long reference, Order order, bool deleted, int page, int entries)
        => await Select(app, mem, a => a.deleted == deleted && a.reference == reference && a.id == id, order, page, entries);

    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string field, string value, Order order, bool deleted, int page, int entries)
        => await Select(app, mem, a => a.deleted == deleted && Matches(a, field, value), order, page, entries);

    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, string field, string value, Order order, bool deleted, int page, int entries)
        => await Select(app, mem, a => a.deleted == deleted && a.id == id && Matches(a, field, value), order, page, entries);

    /// <summary>
    /// Both date bounds are inclusive. With s equal to e, only records dated exactly at that
    /// instant match.
    /// </summary>
    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        => await Select(app, mem, a => a.deleted == deleted && a.date >= s && a.date <= e, order, page, entries);

    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, long reference, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        => await Select(app, mem, a => a.deleted == deleted && a.reference == reference && a.date >= s && a.date <= e, order, page, entries);

    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        => await Select(app, mem, a => a.deleted == deleted && a.id == id && a.date >= s && a.date <= e, order, page, entries);

    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string field, string value, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        => await Select(app, mem, a => a.deleted == deleted && Matches(a, field, value) && a.date >= s && a.date <= e, order, page, entries);

    /// <summary>
    /// Replaces the whole data string. Unlike the field overloads, it does not need the old data to
    /// be JSON.
    /// </summary>
    public async Task<bool> UpdateData(string app, string mem, long add, string data)
        => await Change(app, mem, a => a.address == add, a => a.data = data);

    /// <summary>
    /// The value is stored as a JSON string, but Matches compares by ToString, so a read for "5"
    /// finds both the string "5" and the number 5.
    /// </summary>
    public async Task<bool> UpdateData(string app, string mem, long add, string field, string value)
        => await Change(app, mem, a => a.address == add, a => SetField(a, field, JsonValue.Create(value)));

    public async Task<bool> UpdateData(string app, string mem, long add, string field, bool value)
        => await Change(app, mem, a => a.address == add, a => SetField(a, field, JsonValue.Create(value)));

    public async Task<bool> UpdateData(string app, string mem, long add, string field, decimal value)
        => await Change(app, mem, a => a.address == add, a => SetField(a, field, JsonValue.Create(value)));

    /// <summary>
    /// A missing field counts as 0, so increasing an absent "n" by 2 writes {"n":2}. A field that
    /// is not a number makes the cast throw; Change catches it, logs the message and saves nothing.
    /// </summary>
    public async Task<bool> IncreaseDataValue(string app, string mem, long add, string field, int value)
        => await Change(app, mem, a => a.address == add, a => SetField(a, field, JsonValue.Create((int)(GetField(a, field) ?? 0) + value)));

    /// <summary>
    /// Same rule with decimal arithmetic: a stored 1.5 increased by 0.25 becomes 1.75.
    /// </summary>
    public async Task<bool> IncreaseDataValue(string app, string mem, long add, string field, decimal value)
        => await Change(app, mem, a => a.address == add, a => SetField(a, field, JsonValue.Create((decimal)(GetField(a, field) ?? 0) + value)));

    public async Task<bool> UpdateID(string app, string mem, long add, string id)
        => await Change(app, mem, a => a.address == add, a => a.id = id);

    /// <summary>
    /// The index is unique in a memory, so an index already held by another record is refused.
    /// </summary>
    public async Task<bool> UpdateIndex(string app, string mem, long add, string index)
        => await Change(app, mem, a => a.address == add, a => a.index = index, areas => areas.Any(a => a.index == index && a.address != add));

    /// <summary>
    /// Every record whose field equals value gets the same data string, soft-deleted records
    /// included.
    /// </summary>
    public async Task<bool> UpdateAllData(string app, string mem, string data, string field, string value)
        => await Change(app, mem, a => Matches(a, field, value), a => a.data = data);

    /// <summary>
    /// With an always-true predicate, every record gets deleted set to true and a new delete time,
    /// even records that were already deleted.
    /// </summary>
    public async Task<bool> DeleteData(string app, string mem)
        => await Change(app, mem, a => true, Delete);

    public async Task<bool> DeleteData(string app, string mem, long add)
        => await Change(app, mem, a => a.address == add, Delete);

    public async Task<bool> DeleteData(string app, string mem, string field, string value)
        => await Change(app, mem, a => Matches(a, field, value), Delete);

    public async Task<bool> RestoreData(string app, string mem)
        => await Change(app, mem, a => true, Restore);

    public async Task<bool> RestoreData(string app, string mem, long add)
        => await Change(app, mem, a => a.address == add, Restore);

    /// <summary>
    /// Erase removes records from the file for good, whereas DeleteData only flags them. Erasing
    /// with no filter leaves an empty array, not a missing file.
    /// </summary>
    public async Task<bool> EraseData(string app, string mem)
        => await Erase(app, mem, a => true);

    public async Task<bool> EraseData(string app, string mem, long add)
        => await Erase(app, mem, a => a.address == add);

    public async Task<bool> EraseData(string app, string mem, string field, string value)
        => await Erase(app, mem, a => Matches(a, field, value));

    /// <summary>
    /// Counts every record, soft-deleted ones included, since the predicate ignores the deleted
    /// flag.
    /// </summary>
    public async Task<long> GetMemCount(string app, string mem)
        => (await Select(app, mem, a => true, Order.ASC)).Count;

    public async Task<long> GetMemCount(string app, string mem, string id)
        => (await Select(app, mem, a => a.id == id, Order.ASC)).Count;

    /// <summary>
    /// The size in bytes of the memory's file.
    /// </summary>
    public async Task<long> GetMemSize(string app, string mem)
    {
        try
        {
            // The size is that of the whole JSON array file, so it includes field names and
            // brackets, not only the data strings. A negative size from the client is clamped to
            // 0.
            return Math.Max(0, await (await Connect()).GetFileSize(MemPath(app, mem)));
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return 0;
    }

    #endregion

    #region << maintenance >>

    public string[] GetErrors()
    {
        // Returns a copy, so callers cannot clear or change the engine's own list.
        return errors.ToArray();
    }

    /// <summary>
    /// Returns the highest address present. On an empty or unreadable memory, it returns the
    /// address of First's empty MemoryArea.
    /// </summary>
    public async Task<long> GetLastInsertID(string app, string mem)
        => (await First(app, mem, a => true, Order.DESC)).address;

    public async Task<bool> CreateIndex(string app, string mem, string index)
    {
        return false;
    }

    #endregion

    #region << more >>

    /// <summary>
    /// Trims, doubles apostrophes, turns spaces into underscores and lowercases, so " Bob's Notes"
    /// becomes "bob''s_notes". Names that differ only in case, or in a space versus an underscore,
    /// therefore share one path.
    /// </summary>
    private static string Normalize(string name) => name.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

    private static string AppPath(string app) => "/" + Normalize(app);

    /// <summary>
    /// For example ("My App", "Notes") becomes "/my_app/notes.json".
    /// </summary>
    private static string MemPath(string app, string mem) => AppPath(app) + "/" + Normalize(mem) + ".json";

    /// <summary>
    /// Reads the memory's records, or null when its file cannot be read.
    /// </summary>
    private async Task<List<MemoryArea>> Load(string app, string mem)
    {
        // The whole file is downloaded into memory on every call. The default token means the
        // download cannot be cancelled.
        var bytes = await (await Connect()).DownloadBytes(MemPath(app, mem), default);

        // Load and Save both use the default serializer options, so property names round-trip. A
        // file that is not a JSON array of records throws, and the caller's catch turns that into
        // an error.
        return bytes == null ? null : JsonSerializer.Deserialize<List<MemoryArea>>(bytes);
    }

    private async Task<bool> Save(string app, string mem, List<MemoryArea> areas)
    {
        // Serializes the whole list and overwrites the remote file without checking for it first.
        // Only FtpStatus.Success counts as saved.
        return await (await Connect()).UploadBytes(JsonSerializer.SerializeToUtf8Bytes(areas), MemPath(app, mem), FtpRemoteExists.NoCheck) == FtpStatus.Success;
    }

    /// <summary>
    /// The records that match, ordered by address, then paged: page * entries skipped and entries
    /// taken, 0 entries meaning all.
    /// </summary>
    private async Task<List<MemoryArea>> Select(string app, string mem, Func<MemoryArea, bool> match, Order order, int page = 0, int entries = 0)
    {
        try
        {
            // A missing file is read as an empty memory here, so reads return nothing and add no
            // error.
            var areas = (await Load(app, mem) ?? new List<MemoryArea>()).Where(match);
            // Order chooses only the direction by address. Dates and ids play no part.
            areas = order == Order.DESC ? areas.OrderByDescending(a => a.address) : areas.OrderBy(a => a.address);

            // Page 2 with 10 entries skips 20 records and takes the next 10. With 0 entries, page
            // is ignored.
            return (entries > 0 ? areas.Skip(page * entries).Take(entries) : areas).ToList();
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return new List<MemoryArea>();
    }

    /// <summary>
    /// Because of the empty MemoryArea fallback, callers never see null and must check the result's
    /// fields to detect a miss.
    /// </summary>
    private async Task<MemoryArea> First(string app, string mem, Func<MemoryArea, bool> match, Order order = Order.ASC)
        => (await Select(app, mem, match, order)).FirstOrDefault() ?? new MemoryArea();

    /// <summary>
    /// Applies change to every matching record, stamps modify and saves the memory. True when the
    /// memory was saved, or when nothing matched; false when refuse holds or the file is missing.
    /// </summary>
    private async Task<bool> Change(string app, string mem, Func<MemoryArea, bool> match, Action<MemoryArea> change, Func<List<MemoryArea>, bool> refuse = null)
    {
        try
        {
            var areas = await Load(app, mem);

            // refuse sees the list before any change is made, so UpdateIndex compares against the
            // stored indexes.
            if (areas == null || (refuse != null && refuse(areas)))
            {
                return false;
            }

            // Matching records are changed in place in the loaded list. A change that throws
            // partway stops the loop before Save, so nothing reaches the file.
            foreach (var area in areas.Where(match))
            {
                change(area);
                // Stamped after the change runs, once for each matched record.
                area.modify = DateTime.UtcNow;
            }

            return await Save(app, mem, areas);
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    private async Task<bool> Erase(string app, string mem, Func<MemoryArea, bool> match)
    {
        try
        {
            var areas = await Load(app, mem);

            // Matching records are dropped and the rest saved. A missing file gives false without
            // an error.
            return areas != null && await Save(app, mem, areas.Where(a => !match(a)).ToList());
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    private static void Delete(MemoryArea area)
    {
        area.deleted = true;
        area.delete = DateTime.UtcNow;
    }

    private static void Restore(MemoryArea area)
    {
        area.deleted = false;
        // Restored records carry 1970-01-01 as their delete time.
        area.delete = new DateTime(1970, 1, 1);
    }

    /// <summary>
    /// The JSON node at a dotted field name ("a.b" reaches {"a":{"b":1}}), or null when the data
    /// is not JSON or lacks the field.
    /// </summary>
    private static JsonNode GetField(MemoryArea area, string field)
    {
        try
        {
            // Data that is not JSON makes Parse throw; the catch below returns null, so such
            // records never match a field.
            JsonNode node = JsonNode.Parse(area.data);
            foreach (var part in field.Split('.'))
            {
                // Stepping into a non-object, such as a number or an array, ends the walk with
                // null, so "a.b" on {"a":5} gives null.
                node = node is JsonObject obj ? obj[part] : null;
            }

            return node;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// ToString gives a JSON string's text without quotes and a number's digits, so field "n" with
    /// value "1" matches {"n":1} and {"n":"1"}. A missing field gives null and matches no non-null
    /// value.
    /// </summary>
    private static bool Matches(MemoryArea area, string field, string value) => GetField(area, field)?.ToString() == value;

    private static void SetField(MemoryArea area, string field, JsonNode value)
    {
        var root = JsonNode.Parse(area.data);
        var parts = field.Split('.');
        var node = root;
        foreach (var part in parts[..^1])
        {
            // Missing intermediate objects are created along the way, so "a.b" on {"x":1} gives
            // {"x":1,"a":{"b":value}}. An existing non-object at a step makes the indexer throw,
            // which the calling Change catches.
            node = node[part] ??= new JsonObject();
        }

        node[parts[^1]] = value;
        // The whole document is reserialized, so the old data's spacing and formatting are not
        // kept.
        area.data = root.ToJsonString();
    }

    #endregion
}
