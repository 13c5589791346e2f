/*
 * Implements ISQLEngine over an in-memory cache object instead of a database. Each app holds a
 * list of memory areas, and each area holds keyed records (MemoryArea) with an address, id, index,
 * reference, date, JSON data and a soft-delete flag. Most calls normalise the app and mem names,
 * then call CheckCache, which syncs the stored cache and finds the area's position. Reads then
 * filter the records and order them by address, while writes change records in place and persist
 * the app's whole list through WriteStoredCache. A second map, indexes, leads from
 * "app:mem:address" to a record's key, and the update and erase paths keep it in step with datas.
 * Caught failures append their message to errors and return a neutral value: an empty record, an
 * empty list, false or 0.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace evleDor.Engines;

public class eeCacheEngine : ISQLEngine
{
    #region << constructor >>

    /// <summary>
    /// Shared store used by every method. cache maps an app name to its list of areas, and indexes
    /// maps "app:mem:address" to a record's key in that area's datas. It may be null: CheckCache
    /// then returns -1 and InsertData refuses to store. The IncreaseDataValue methods also lock on
    /// this object.
    /// </summary>
    private readonly IeeCACHE eeCACHE;
    /// <summary>
    /// Settings from the caller; the constructor replaces this default instance with the one passed
    /// in.
    /// </summary>
    private readonly Config config = new Config();
    /// <summary>
    /// Messages of every exception caught by this instance, in the order they were caught;
    /// GetErrors hands out a copy.
    /// </summary>
    private List<string> errors = new List<string>();

    public eeCacheEngine(Config conf, IeeCACHE cache)
    {
        // A null cache is accepted here; the null checks in CheckCache and InsertData turn it into
        // failed calls rather than exceptions.
        config = conf;
        eeCACHE = cache;
    }

    #endregion


    #region << connection >>

    /// <summary>
    /// This engine opens no connection, so there is nothing to close and true is returned.
    /// </summary>
    public async Task<bool> CloseConnection()
    {
        return true;
    }

    /// <summary>
    /// Returns true for any app name without looking at the cache.
    /// </summary>
    public async Task<bool> CheckDBExist(string appName)
    {
        return true;
    }

    /// <summary>
    /// Returns true for any app and mem without consulting the cache.
    /// </summary>
    public async Task<bool> CheckMemExist(string app, string mem)
    {
        try
        {
            return true;
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    #endregion


    #region << application >>

    /// <summary>
    /// Makes no entry in the cache and reports success.
    /// </summary>
    public async Task<bool> CreateApplication(string app)
    {
        return true;
    }

    #endregion


    #region << memory >>

    /// <summary>
    /// Makes no area entry in the cache and returns true.
    /// </summary>
    public async Task<bool> CreateMemory(string app, string mem)
    {
        try
        {
            return true;
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    #endregion


    #region << data >>

    /// <summary>
    /// Stores one record and returns (stored, address). The record is passed with address 0 and
    /// AddMemoryArea sets the real value on it; a failed insert returns (false, 0).
    /// </summary>
    public async Task<(bool, long)> InsertData(string app, string mem, string id, string index, long reference,
        DateTime date, string data)
    {
        try
        {
            // Null or empty data is refused before a record is built, so this path never stores a
            // payload that GetMemSize cannot measure.
            if (string.IsNullOrEmpty(data))
            {
                return (false, 0);
            }

            // The ?. covers both a null eeCACHE and a null cache map; either gives (false, 0)
            // without adding to errors.
            if (eeCACHE?.cache == null)
            {
                return (false, 0);
            }

            // create and modify start at the same UTC time, and deleted starts false, so reads
            // that ask for deleted == false see the new record.
            var area = new MemoryArea
            {
                address = 0,
                id = id,
                index = index,
                reference = reference,
                date = date,
                data = data,
                create = DateTime.UtcNow,
                modify = DateTime.UtcNow,
                deleted = false
            };

            var res = eeCACHE.AddMemoryArea(app, mem, area);

            // The address is reported only on success; a refused add returns 0 whatever
            // area.address holds.
            return (res, res ? area.address : 0);
        }
        catch (Exception e)
        {
            // Exceptions from AddMemoryArea end here: the message goes to errors and (false, 0) is
            // returned.
            errors.Add(e.Message);
        }
        return (false, 0);
    }

    /// <summary>
    /// Returns the record with the lowest address (ASC) or the highest (any other order) among
    /// those whose deleted flag equals the argument. For addresses 4, 9 and 2 with 9 deleted and
    /// deleted false, ASC gives 2 and DESC gives 4. No match, or an unknown area, gives a new empty
    /// MemoryArea, never null.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, Order order, bool deleted = false)
    {
        var temp = new MemoryArea();
        // Names are trimmed, quotes doubled, spaces turned into underscores and the result
        // lowercased: " Sales Log " becomes "sales_log". A null app or mem throws here, before the
        // try, so the returned task faults and nothing reaches errors.
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {

            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (order == Order.ASC)
                {
                    // FirstOrDefault over an empty sequence yields a default KeyValuePair whose
                    // Value is null; ?. turns that into null and ?? into a fresh MemoryArea.
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => d.Value.memoryArea.address)
                        .Where(m => m.Value.memoryArea.deleted == deleted)
                        .FirstOrDefault().Value?.memoryArea ?? new MemoryArea();
                }
                else
                {
                    // Sorting ascending and taking the last element gives the highest address,
                    // because Where keeps the order set by OrderBy.
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => d.Value.memoryArea.address)
                        .Where(m => m.Value.memoryArea.deleted == deleted)
                        .LastOrDefault()
                        .Value?.memoryArea ?? new MemoryArea();
                }
            }

        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return temp;
    }

    /// <summary>
    /// Finds a record by address in two steps: indexes turns the key "app:mem:add", e.g.
    /// "shop:orders:42", into the record's key, then datas yields the record. The deleted flag is
    /// not checked, so a soft-deleted record is returned as well.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, long add)
    {
        var temp = new MemoryArea();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);
            if (index >= 0)
            {
                if (eeCACHE.indexes.ContainsKey(app + ":" + mem + ":" + add))
                {
                    var k = eeCACHE.indexes[app + ":" + mem + ":" + add];
                    // An indexes entry whose key is no longer in datas leaves temp as the empty
                    // record instead of throwing.
                    if (eeCACHE.cache[app][index].datas.ContainsKey(k))
                    {
                        temp = eeCACHE.cache[app][index].datas[k]?.memoryArea ?? new MemoryArea();
                    }
                }

            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }
        return temp;
    }

    /// <summary>
    /// Looks the record up directly by its key in datas, with no deleted filter, so soft-deleted
    /// records come back too.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, string index)
    {
        var temp = new MemoryArea();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var i = CheckCache(app, mem);
            if (i >= 0)
            {
                if (eeCACHE.cache[app][i].datas.ContainsKey(index))
                {
                    temp = eeCACHE.cache[app][i].datas[index]?.memoryArea ?? new MemoryArea();
                }

            }

        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }
        return temp;
    }

    /// <summary>
    /// Same first-or-last-by-address choice as the ordered overload, limited to records whose
    /// reference equals the argument. Here deleted has no default and must be passed.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, long reference, Order order, bool deleted)
    {
        var temp = new MemoryArea();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);
            if (index >= 0)
            {
                if (order == Order.ASC)
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => d.Value.memoryArea.address)
                        .Where(m => m.Value.memoryArea.deleted == deleted && m.Value.memoryArea.reference == reference)
                        .FirstOrDefault()
                        .Value?.memoryArea ?? new MemoryArea();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => d.Value.memoryArea.address)
                        .Where(m => m.Value.memoryArea.deleted == deleted && m.Value.memoryArea.reference == reference)
                        .LastOrDefault()
                        .Value?.memoryArea ?? new MemoryArea();
                }
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return temp;
    }

    /// <summary>
    /// id is compared with ==, so the match is ordinal and case-sensitive, and a null id matches
    /// only records whose id is null.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, string id, Order order, bool deleted)
    {
        var temp = new MemoryArea();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {

            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (order == Order.ASC)
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => d.Value.memoryArea.address)
                        .Where(m => m.Value.memoryArea.deleted == deleted && m.Value.memoryArea.id == id)
                        .FirstOrDefault()
                        .Value?.memoryArea ?? new MemoryArea();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => d.Value.memoryArea.address)
                        .Where(m => m.Value.memoryArea.deleted == deleted && m.Value.memoryArea.id == id)
                        .LastOrDefault()
                        .Value?.memoryArea ?? new MemoryArea();
                }
            }

        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return temp;
    }

    /// <summary>
    /// Unlike the plain key lookup, this one rejects a deleted record or one whose reference
    /// differs and returns a new empty MemoryArea instead.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, string index, long reference)
    {
        var temp = new MemoryArea();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var i = CheckCache(app, mem);

            if (i >= 0)
            {
                if (eeCACHE.cache[app][i].datas.ContainsKey(index))
                {
                    temp = eeCACHE.cache[app][i].datas[index]?.memoryArea ?? new MemoryArea();
                }
            }

            // Also runs when the key was not found; temp is then already empty, so either branch
            // gives an empty record.
            if (temp.reference != reference || temp.deleted)
            {
                return new MemoryArea();
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }
        return temp;
    }

    /// <summary>
    /// The record stored under the key must carry this id and must not be deleted; otherwise an
    /// empty record is returned.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, string index, string id)
    {
        var temp = new MemoryArea();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var i = CheckCache(app, mem);

            if (i >= 0)
            {
                if (eeCACHE.cache[app][i].datas.ContainsKey(index))
                {
                    temp = eeCACHE.cache[app][i].datas[index]?.memoryArea ?? new MemoryArea();
                }
            }

            if (temp.id != id || temp.deleted)
            {
                return new MemoryArea();
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }
        return temp;
    }

    /// <summary>
    /// All three conditions must hold: the key is present, id and reference are equal, and the
    /// record is not deleted. For a record under "k1" with id "u7" and reference 3, asking for
    /// ("k1", "u7", 3) returns it and ("k1", "u7", 4) returns an empty record.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, string index, string id, long reference)
    {
        var temp = new MemoryArea();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var i = CheckCache(app, mem);
            if (i >= 0)
            {
                if (eeCACHE.cache[app][i].datas.ContainsKey(index))
                {
                    temp = eeCACHE.cache[app][i].datas[index]?.memoryArea ?? new MemoryArea();
                }
            }

            if (temp.id != id || temp.reference != reference || temp.deleted)
            {
                return new MemoryArea();
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }
        return temp;
    }    

    /// <summary>
    /// Combines the reference and id filters with the deleted flag, then takes the lowest or
    /// highest matching address as in the other ordered overloads.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, long reference, string id, Order order, bool deleted)
    {
        MemoryArea temp = new();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {

            var index = CheckCache(app, mem);
            if (index >= 0)
            {
                if (order == Order.ASC)
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => d.Value.memoryArea.address)
                        .Where(m => m.Value.memoryArea.deleted == deleted
                                    && m.Value.memoryArea.reference == reference
                                    && m.Value.memoryArea.id == id)
                        .FirstOrDefault()
                        .Value?.memoryArea ?? new MemoryArea();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => d.Value.memoryArea.address)
                        .Where(m => m.Value.memoryArea.deleted == deleted
                                    && m.Value.memoryArea.reference == reference
                                    && m.Value.memoryArea.id == id)
                        .LastOrDefault().Value?.memoryArea ?? new MemoryArea();
                }
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return temp;
    }

    /// <summary>
    /// Matches on a top-level field of the JSON payload compared as text; a payload that is not a
    /// JSON object has no fields. The payload is parsed again for every record on every call.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, string field, string value, Order order, bool deleted)
    {
        var temp = new MemoryArea();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);
            if (index >= 0)
            {
                if (order == Order.ASC)
                {
                    // ToString gives a JSON string's text without quotes and a number's digits, so
                    // {"status":"open"} matches value "open" and {"qty":5} matches "5". A missing
                    // field gives null, which matches only a null value. A payload that fails to
                    // parse throws inside the query, so the whole call ends in the catch and
                    // returns the empty record.
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => d.Value.memoryArea.address)
                        .Where(m => m.Value.memoryArea.deleted == deleted
                                    && (JsonNode.Parse(m.Value.memoryArea.data) as JsonObject)?[field]?.ToString() == value)
                        .FirstOrDefault()
                        .Value?.memoryArea ?? new MemoryArea();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => d.Value.memoryArea.address)
                        .Where(m => m.Value.memoryArea.deleted == deleted
                                    && (JsonNode.Parse(m.Value.memoryArea.data) as JsonObject)?[field]?.ToString() == value)
                        .LastOrDefault()
                        .Value?.memoryArea ?? new MemoryArea();
                }
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return temp;
    }

    /// <summary>
    /// Same JSON field match as the previous overload, checked only on records whose reference
    /// equals the argument and whose deleted flag matches.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, long reference, string field, string value, Order order, bool deleted)
    {
        var temp = new MemoryArea();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);
            if (index >= 0)
            {
                if (order == Order.ASC)
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => d.Value.memoryArea.address)
                        .Where(m => m.Value.memoryArea.deleted == deleted
                                    && m.Value.memoryArea.reference == reference
                                    && (JsonNode.Parse(m.Value.memoryArea.data) as JsonObject)?[field]?.ToString() == value)
                        .FirstOrDefault()
                        .Value?.memoryArea ?? new MemoryArea();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => d.Value.memoryArea.address)
                        .Where(m => m.Value.memoryArea.deleted == deleted
                                    && m.Value.memoryArea.reference == reference
                                    && (JsonNode.Parse(m.Value.memoryArea.data) as JsonObject)?[field]?.ToString() == value)
                        .LastOrDefault()
                        .Value?.memoryArea ?? new MemoryArea();
                }
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }
        return temp;
    }

    /// <summary>
    /// Same JSON field match, limited to records with this id; id and deleted are tested before the
    /// payload is parsed, so records failing them are not parsed.
    /// </summary>
    public async Task<MemoryArea> ReadMem(string app, string mem, string id, string field, string value, Order order, bool deleted)
    {
        var temp = new MemoryArea();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);
            if (index >= 0)
            {
                if (order == Order.ASC)
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => d.Value.memoryArea.address)
                        .Where(m => m.Value.memoryArea.deleted == deleted
                                    && m.Value.memoryArea.id == id
                                    && (JsonNode.Parse(m.Value.memoryArea.data) as JsonObject)?[field]?.ToString() == value)
                        .FirstOrDefault()
                        .Value?.memoryArea ?? new MemoryArea();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => d.Value.memoryArea.address)
                        .Where(m => m.Value.memoryArea.deleted == deleted
                                    && m.Value.memoryArea.id == id
                                    && (JsonNode.Parse(m.Value.memoryArea.data) as JsonObject)?[field]?.ToString() == value)
                        .LastOrDefault()
                        .Value?.memoryArea ?? new MemoryArea();
                }
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return temp;
    }


    /// <summary>
    /// Records are ordered by address in the given order, then paged from 0: page 2 with 10 entries
    /// skips 20 and takes 10. An entries value of 0 or less returns every match and ignores page.
    /// </summary>
    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, Order order, bool deleted, int page,
        int entries)
    {
        var temp = new List<MemoryArea>();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                // page counts from 0. A negative page makes Skip skip nothing, so the first page
                // is returned.
                if (entries > 0)
                {
                    // Negating the address reverses the sort: addresses 3, 7 and 5 become keys -3,
                    // -7 and -5, giving 7, 5, 3. The filter runs before Skip and Take, so pages
                    // count only matching records.
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted)
                        .Skip(page * entries).Take(entries).ToList();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted)
                        .ToList();
                }
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return temp;
    }

    /// <summary>
    /// Pages like the plain overload, keeping only records whose reference equals the argument and
    /// whose deleted flag matches.
    /// </summary>
    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, long reference, Order order,
        bool deleted, int page, int entries)
    {
        var temp = new List<MemoryArea>();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (entries > 0)
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted
                                    && m.reference == reference)
                        .Skip(page * entries).Take(entries).ToList();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted
                                    && m.reference == reference)
                        .ToList();
                }
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return temp;
    }

    /// <summary>
    /// Pages like the plain overload over records with this id; the comparison is ordinal and
    /// case-sensitive.
    /// </summary>
    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, Order order, bool deleted,
        int page, int entries)
    {
        var temp = new List<MemoryArea>();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (entries > 0)
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted
                                    && m.id == id)
                        .Skip(page * entries).Take(entries).ToList();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted
                                    && m.id == id)
                        .ToList();
                }
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return temp;
    }

    /// <summary>
    /// Pages over records that match both id and reference, as well as the deleted flag.
    /// </summary>
    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, long reference, Order order,
        bool deleted, int page, int entries)
    {
        var temp = new List<MemoryArea>();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (entries > 0)
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted
                                    && m.reference == reference
                                    && m.id == id)
                        .Skip(page * entries).Take(entries).ToList();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted
                                    && m.reference == reference
                                    && m.id == id)
                        .ToList();
                }
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }
        return temp;
    }

    /// <summary>
    /// Pages over records whose top-level JSON field equals value as text. Each record's data is
    /// parsed again on every call.
    /// </summary>
    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string field, string value, Order order, bool deleted, int page, int entries)
    {
        var temp = new List<MemoryArea>();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (entries > 0)
                {
                    // One payload that fails to parse throws during ToList, leaving temp as the
                    // empty list for the whole call.
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted && (JsonNode.Parse(m.data) as JsonObject)?[field]?.ToString() == value)
                        .Skip(page * entries).Take(entries).ToList();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted && (JsonNode.Parse(m.data) as JsonObject)?[field]?.ToString() == value)
                        .ToList();
                }
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }
        return temp;
    }

    /// <summary>
    /// Adds an id filter before the JSON field test. Records with another id are not parsed because
    /// &amp;&amp; stops at the first false condition.
    /// </summary>
    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, string field, string value,
        Order order,
        bool deleted, int page, int entries)
    {
        var temp = new List<MemoryArea>();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (entries > 0)
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted && m.id == id && (JsonNode.Parse(m.data) as JsonObject)?[field]?.ToString() == value)
                        .Skip(page * entries).Take(entries).ToList();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted && m.id == id && (JsonNode.Parse(m.data) as JsonObject)?[field]?.ToString() == value)
                        .ToList();
                }
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return temp;
    }

    /// <summary>
    /// Both ends of the date range are inclusive, and if s is later than e nothing matches.
    /// DateTime comparison uses ticks only, so the Kind of s, e and date is not taken into account.
    /// </summary>
    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, DateTime s, DateTime e, Order order,
        bool deleted, int page, int entries)
    {
        var temp = new List<MemoryArea>();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (entries > 0)
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted
                                    && m.date >= s
                                    && m.date <= e)
                        .Skip(page * entries).Take(entries).ToList();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted
                                    && m.date >= s
                                    && m.date <= e)
                        .ToList();
                }
            }
        }
        catch (Exception ex)
        {
            // The catch variable is ex here because e already names the end date.
            errors.Add(ex.Message);
        }
        return temp;
    }

    /// <summary>
    /// Date-range paging limited to records with this reference.
    /// </summary>
    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, long reference, DateTime s, DateTime e,
        Order order,
        bool deleted, int page, int entries)
    {
        var temp = new List<MemoryArea>();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (entries > 0)
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted
                                    && m.reference == reference
                                    && m.date >= s
                                    && m.date <= e)
                        .Skip(page * entries).Take(entries).ToList();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted
                                    && m.reference == reference
                                    && m.date >= s
                                    && m.date <= e)
                        .ToList();
                }
            }
        }
        catch (Exception ex)
        {
            errors.Add(ex.Message);
        }

        return temp;
    }

    /// <summary>
    /// Date-range paging limited to records with this id.
    /// </summary>
    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, DateTime s, DateTime e,
        Order order,
        bool deleted, int page, int entries)
    {
        var temp = new List<MemoryArea>();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (entries > 0)
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted
                                    && m.id == id
                                    && m.date >= s
                                    && m.date <= e)
                        .Skip(page * entries).Take(entries).ToList();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted
                                    && m.id == id
                                    && m.date >= s
                                    && m.date <= e)
                        .ToList();
                }
            }
        }
        catch (Exception ex)
        {
            errors.Add(ex.Message);
        }
        return temp;
    }

    /// <summary>
    /// Date-range paging combined with the JSON field match. The field test comes before the date
    /// test, so every record with the right deleted flag is parsed.
    /// </summary>
    public async Task<List<MemoryArea>> ReadAllMem(string app, string mem, string field, string value, DateTime s, DateTime e,
        Order order, bool deleted, int page, int entries)
    {
        var temp = new List<MemoryArea>();
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (entries > 0)
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted
                                    && (JsonNode.Parse(m.data) as JsonObject)?[field]?.ToString() == value
                                    && m.date >= s
                                    && m.date <= e)
                        .Skip(page * entries).Take(entries).ToList();
                }
                else
                {
                    temp = eeCACHE.cache[app][index].datas
                        .OrderBy(d => order == Order.DESC ? -d.Value.memoryArea.address : d.Value.memoryArea.address)
                        .Select(d => d.Value.memoryArea)
                        .Where(m => m.deleted == deleted
                                    && (JsonNode.Parse(m.data) as JsonObject)?[field]?.ToString() == value
                                    && m.date >= s
                                    && m.date <= e)
                        .ToList();
                }
            }
        }
        catch (Exception ex)
        {
            errors.Add(ex.Message);
        }

        return temp;
    }

    /// <summary>
    /// Replaces the whole payload of the record at the address, stamps modify, then persists.
    /// Returns false when the area, the indexes entry or the record is missing. The new data is not
    /// parsed here, so a string that is not JSON makes later JSON filters on this area end in their
    /// catch.
    /// </summary>
    public async Task<bool> UpdateData(string app, string mem, long add, string data)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (eeCACHE.indexes.ContainsKey(app + ":" + mem + ":" + add))
                {
                    var key = eeCACHE.indexes[app + ":" + mem + ":" + add];
                    if (eeCACHE.cache[app][index].datas.ContainsKey(key))
                    {
                        eeCACHE.cache[app][index].datas[key].memoryArea.data = data;
                        eeCACHE.cache[app][index].datas[key].memoryArea.modify = DateTime.UtcNow;
                        // The write receives the app's full list of areas, not only this one, so
                        // its cost grows with everything stored under the app.
                        eeCACHE.WriteStoredCache(app, eeCACHE.cache[app]);
                        return true;
                    }
                }

            }

        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    /// <summary>
    /// Sets one top-level field of the record's JSON payload to a string and stores the result as
    /// compact JSON.
    /// </summary>
    public async Task<bool> UpdateData(string app, string mem, long add, string field, string value)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (eeCACHE.indexes.ContainsKey(app + ":" + mem + ":" + add))
                {
                    var key = eeCACHE.indexes[app + ":" + mem + ":" + add];
                    if (eeCACHE.cache[app][index].datas.ContainsKey(key))
                    {
                        // Parse throws on invalid JSON, and the indexer throws when the payload is
                        // not an object. Both end in the catch with false and nothing stored.
                        var tempRow = JsonNode.Parse(eeCACHE.cache[app][index].datas[key].memoryArea.data);
                        // Adds the field if it is absent and otherwise replaces it whatever its
                        // earlier type: {"n":1} with field "s" and value "x" becomes
                        // {"n":1,"s":"x"}.
                        tempRow[field] = value;
                        eeCACHE.cache[app][index].datas[key].memoryArea.data = JsonSerializer.Serialize(tempRow);
                        eeCACHE.cache[app][index].datas[key].memoryArea.modify = DateTime.UtcNow;
                        eeCACHE.WriteStoredCache(app, eeCACHE.cache[app]);
                        return true;
                    }
                }

            }

        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    /// <summary>
    /// Same field update; the value is written as a JSON boolean, true or false without quotes.
    /// </summary>
    public async Task<bool> UpdateData(string app, string mem, long add, string field, bool value)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (eeCACHE.indexes.ContainsKey(app + ":" + mem + ":" + add))
                {
                    var key = eeCACHE.indexes[app + ":" + mem + ":" + add];
                    if (eeCACHE.cache[app][index].datas.ContainsKey(key))
                    {
                        var tempRow = JsonNode.Parse(eeCACHE.cache[app][index].datas[key].memoryArea.data);
                        tempRow[field] = value;
                        eeCACHE.cache[app][index].datas[key].memoryArea.data = JsonSerializer.Serialize(tempRow);
                        eeCACHE.cache[app][index].datas[key].memoryArea.modify = DateTime.UtcNow;
                        eeCACHE.WriteStoredCache(app, eeCACHE.cache[app]);
                        return true;
                    }
                }

            }

        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    /// <summary>
    /// Same field update; the value is written as a JSON number, not as quoted text.
    /// </summary>
    public async Task<bool> UpdateData(string app, string mem, long add, string field, decimal value)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (eeCACHE.indexes.ContainsKey(app + ":" + mem + ":" + add))
                {
                    var key = eeCACHE.indexes[app + ":" + mem + ":" + add];
                    if (eeCACHE.cache[app][index].datas.ContainsKey(key))
                    {
                        var tempRow = JsonNode.Parse(eeCACHE.cache[app][index].datas[key].memoryArea.data);
                        tempRow[field] = value;
                        eeCACHE.cache[app][index].datas[key].memoryArea.data = JsonSerializer.Serialize(tempRow);
                        eeCACHE.cache[app][index].datas[key].memoryArea.modify = DateTime.UtcNow;
                        eeCACHE.WriteStoredCache(app, eeCACHE.cache[app]);
                        return true;
                    }
                }

            }

        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    /// <summary>
    /// Reads the field as an int, adds value and writes the sum back: {"hits":4} plus 3 gives
    /// {"hits":7}. A missing field, a string such as "4" or a non-integer number makes the cast
    /// throw, so false is returned and nothing is written.
    /// </summary>
    public async Task<bool> IncreaseDataValue(string app, string mem, long add, string field, int value)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            // One increment at a time reads, adds and stores its own copy of the list, so none is
            // lost when a read reloads the list in between.
            Monitor.Enter(eeCACHE);
            var index = CheckCache(app, mem);
            // Read before the index check; CheckCache has just made sure cache[app] exists, so
            // this does not throw for a new app.
            var list = eeCACHE.cache[app];

            if (index >= 0)
            {
                if (eeCACHE.indexes.ContainsKey(app + ":" + mem + ":" + add))
                {
                    var key = eeCACHE.indexes[app + ":" + mem + ":" + add];
                    if (list[index].datas.ContainsKey(key))
                    {
                        var tempRow = JsonNode.Parse(list[index].datas[key].memoryArea.data);
                        tempRow[field] = (int)tempRow[field] + value;
                        list[index].datas[key].memoryArea.data = JsonSerializer.Serialize(tempRow);
                        list[index].datas[key].memoryArea.modify = DateTime.UtcNow;
                        eeCACHE.WriteStoredCache(app, list);
                        return true;
                    }
                }
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }
        finally
        {
            // Exit runs only when this thread holds the lock, so an exception from Enter itself
            // does not lead to an exit without a matching enter. The lock is on the eeCACHE
            // instance, and of the methods here only the two IncreaseDataValue overloads take it.
            if (Monitor.IsEntered(eeCACHE))
            {
                Monitor.Exit(eeCACHE);
            }
        }

        return false;
    }

    /// <summary>
    /// Same read-add-write as the int overload but in decimal: {"total":1.5} plus 2.25 gives 3.75.
    /// An integer field is read as decimal, so the stored value becomes a decimal number.
    /// </summary>
    public async Task<bool> IncreaseDataValue(string app, string mem, long add, string field, decimal value)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            // One increment at a time reads, adds and stores its own copy of the list, so none is
            // lost when a read reloads the list in between.
            Monitor.Enter(eeCACHE);
            var index = CheckCache(app, mem);
            var list = eeCACHE.cache[app];

            if (index >= 0)
            {
                if (eeCACHE.indexes.ContainsKey(app + ":" + mem + ":" + add))
                {
                    var key = eeCACHE.indexes[app + ":" + mem + ":" + add];
                    if (list[index].datas.ContainsKey(key))
                    {
                        var tempRow = JsonNode.Parse(list[index].datas[key].memoryArea.data);
                        tempRow[field] = (decimal)tempRow[field] + value;
                        list[index].datas[key].memoryArea.data = JsonSerializer.Serialize(tempRow);
                        list[index].datas[key].memoryArea.modify = DateTime.UtcNow;
                        eeCACHE.WriteStoredCache(app, list);
                        return true;
                    }
                }
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }
        finally
        {
            // Releases the lock on every exit path, including the early return true inside the
            // try.
            if (Monitor.IsEntered(eeCACHE))
            {
                Monitor.Exit(eeCACHE);
            }
        }

        return false;
    }

    /// <summary>
    /// Changes only id and modify. indexes is keyed by address, so lookups by address still find
    /// the record, and reads that filter by id see the new value at once.
    /// </summary>
    public async Task<bool> UpdateID(string app, string mem, long add, string id)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                if (eeCACHE.indexes.ContainsKey(app + ":" + mem + ":" + add))
                {
                    var key = eeCACHE.indexes[app + ":" + mem + ":" + add];
                    if (eeCACHE.cache[app][index].datas.ContainsKey(key))
                    {
                        eeCACHE.cache[app][index].datas[key].memoryArea.id = id;
                        eeCACHE.cache[app][index].datas[key].memoryArea.modify = DateTime.UtcNow;
                        eeCACHE.WriteStoredCache(app, eeCACHE.cache[app]);
                        return true;
                    }
                }

            }

        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    /// <summary>
    /// Moves the record at the address from its old index to the new one, in datas and in indexes.
    /// An index already used in the area is refused.
    /// </summary>
    public async Task<bool> UpdateIndex(string app, string mem, long add, string index)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var memIndex = CheckCache(app, mem);
            if (memIndex >= 0)
            {
                // The three checks run in order and stop at the first failure: no indexes entry,
                // the new key already in datas (this includes the record's current key), or the
                // old key already removed. Each of these gives false with nothing changed.
                if (eeCACHE.indexes.TryGetValue(app + ":" + mem + ":" + add, out var key)
                    && !eeCACHE.cache[app][memIndex].datas.ContainsKey(index)
                    && eeCACHE.cache[app][memIndex].datas.TryRemove(key, out var record))
                {
                    record.memoryArea.index = index;
                    record.memoryArea.modify = DateTime.UtcNow;
                    // The record goes back under the new key before indexes is repointed. Moving
                    // address 12 from "a" to "b" leaves datas["b"] holding the record and
                    // indexes["app:mem:12"] set to "b".
                    eeCACHE.cache[app][memIndex].datas[index] = record;
                    eeCACHE.indexes[app + ":" + mem + ":" + add] = index;
                    eeCACHE.WriteStoredCache(app, eeCACHE.cache[app]);
                    return true;
                }

            }

        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    /// <summary>
    /// Replaces the data of every record whose top-level field equals value.
    /// </summary>
    public async Task<bool> UpdateAllData(string app, string mem, string data, string field, string value)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                // Where is evaluated lazily inside the loop, so a payload that fails to parse
                // stops the loop there. Records already visited keep their new data, nothing is
                // written, and false is returned. All matches receive the same data string.
                foreach (var m in eeCACHE.cache[app][index].datas.Values.Where(d => (JsonNode.Parse(d.memoryArea.data) as JsonObject)?[field]?.ToString() == value))
                {
                    m.memoryArea.data = data;
                    m.memoryArea.modify = DateTime.UtcNow;
                }

                // Persists and returns true even when no record matched, so true means only that
                // the area exists.
                eeCACHE.WriteStoredCache(app, eeCACHE.cache[app]);
                return true;
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    /// <summary>
    /// Soft-deletes every record of the area through SetDeleted. The records stay in datas and
    /// indexes and still count in GetMemCount.
    /// </summary>
    public async Task<bool> DeleteData(string app, string mem)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        return SetDeleted(app, mem, null, true);
    }

    /// <summary>
    /// Soft-deletes the record at the address. SetDeleted finds it by scanning for the address, not
    /// through indexes.
    /// </summary>
    public async Task<bool> DeleteData(string app, string mem, long add)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        return SetDeleted(app, mem, add, true);
    }

    public async Task<bool> DeleteData(string app, string mem, string field, string value)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();


        return false;
    }

    /// <summary>
    /// Clears the deleted flag on every record of the area and resets their delete date to the
    /// fixed value SetDeleted uses.
    /// </summary>
    public async Task<bool> RestoreData(string app, string mem)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        return SetDeleted(app, mem, null, false);
    }

    /// <summary>
    /// Restores the single record at the address. Returns false if no record in the area carries
    /// it.
    /// </summary>
    public async Task<bool> RestoreData(string app, string mem, long add)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        return SetDeleted(app, mem, add, false);
    }

    /// <summary>
    /// Removes all records for good, unlike DeleteData, and the area itself stays in cache[app],
    /// now empty.
    /// </summary>
    public async Task<bool> EraseData(string app, string mem)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                // indexes entries are dropped first because their keys are built from the
                // addresses in datas, which are gone after Clear.
                foreach (var m in eeCACHE.cache[app][index].datas)
                {
                    eeCACHE.indexes.TryRemove(app + ":" + mem + ":" + m.Value.memoryArea.address, out var v);
                }

                eeCACHE.cache[app][index].datas.Clear();
                eeCACHE.WriteStoredCache(app, eeCACHE.cache[app]);

                return true;
            }

        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    public async Task<bool> EraseData(string app, string mem, long add)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);

            // indexes is the only route from an address to its key here, so a record without an
            // indexes entry cannot be erased by address. The call returns true once the indexes
            // entry is removed, even if datas no longer held the key.
            if (index >= 0 && eeCACHE.indexes.TryRemove(app + ":" + mem + ":" + add, out var key))
            {
                eeCACHE.cache[app][index].datas.TryRemove(key, out var v);
                eeCACHE.WriteStoredCache(app, eeCACHE.cache[app]);
                return true;
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    public async Task<bool> EraseData(string app, string mem, string field, string value)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

        return false;
    }


    /// <summary>
    /// Counts every record, deleted ones included. A result of 0 also stands for an unknown area or
    /// an error.
    /// </summary>
    public async Task<long> GetMemCount(string app, string mem)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                return eeCACHE.cache[app][index].datas.Count();
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return 0;
    }

    /// <summary>
    /// Counts records with this id, deleted ones included; ids are compared ordinally.
    /// </summary>
    public async Task<long> GetMemCount(string app, string mem, string id)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                return eeCACHE.cache[app][index].datas.Count(d => d.Value.memoryArea.id == id);
            }

        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return 0;
    }

    /// <summary>
    /// Returns the size in bytes of the area: the UTF-8 length of its records' data.
    /// </summary>
    public async Task<long> GetMemSize(string app, string mem)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                // Sums as long, measuring each record's data in UTF-8 bytes: {"a":"é"} counts 10,
                // since it has nine characters and é takes two bytes. Field names, addresses and
                // the other record fields are not counted. A null payload throws and the call
                // returns 0.
                return eeCACHE.cache[app][index].datas.Sum(d => (long)Encoding.UTF8.GetByteCount(d.Value.memoryArea.data));
            }

        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return 0;
    }
    #endregion

    #region << maintenance >>

    /// <summary>
    /// Returns a copy as an array. Nothing in this class removes entries, so the list only grows
    /// over the instance's life.
    /// </summary>
    public string[] GetErrors()
    {
        return errors.ToArray();
    }

    /// <summary>
    /// Returns the highest address in the area. An empty area ends as 0 through the catch.
    /// </summary>
    public async Task<long> GetLastInsertID(string app, string mem)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                // Deleted records count too: addresses 3, 9 and 5 give 9 even if 9 is
                // soft-deleted.
                return eeCACHE.cache[app][index].datas.Max(d => d.Value.memoryArea.address);
            }

        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return 0;
    }

    public async Task<bool> CreateIndex(string app, string mem, string index)
    {
        return false;
    }

    /// <summary>
    /// Lists the mem name of each area under the app, in the order the list holds them.
    /// </summary>
    public async Task<string[]> MemoryList(string app)
    {
        app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
        try
        {
            // Called with an empty mem for its effects, not its result: it runs the sync and makes
            // sure cache[app] exists, so the next line does not throw for a new app.
            CheckCache(app, "");

            return eeCACHE.cache[app].Select(c => c.mem).ToArray();
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return Array.Empty<string>();
    }

    #endregion

    #region << more >>

    /// <summary>
    /// Sets (delete) or clears (restore) the deleted flag and the delete date of the record at the
    /// address, or of every record of the area when add is null. False when the area or the
    /// address is unknown.
    /// </summary>
    private bool SetDeleted(string app, string mem, long? add, bool deleted)
    {
        try
        {
            var index = CheckCache(app, mem);

            if (index >= 0)
            {
                // ToList fixes the matches before the loop, so the Count below tells whether the
                // address matched any record. With add null every record passes, whether visible
                // or already deleted.
                var areas = eeCACHE.cache[app][index].datas.Values.Select(d => d.memoryArea).Where(m => add == null || m.address == add).ToList();

                foreach (var m in areas)
                {
                    m.deleted = deleted;
                    // Deleting stamps the current UTC time; restoring puts back a fixed epoch
                    // value instead of a delete date.
                    m.delete = deleted ? DateTime.UtcNow : new DateTime(1970, 1, 1);
                }

                eeCACHE.WriteStoredCache(app, eeCACHE.cache[app]);
                // For the whole area the result is true even if the area is empty; for one address
                // it is true only when a record carried that address. The write happens in both
                // cases.
                return add == null || areas.Count > 0;
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return false;
    }

    /// <summary>
    /// Resolves the app and mem, already normalised by the caller, to a position in cache[app], or -1 when the area is
    /// unknown or eeCACHE is null. It calls SyncStoredCache before every lookup and creates an
    /// empty list for a new app, so even a read can add an entry to cache.
    /// </summary>
    private int CheckCache(string app, string mem)
    {
        try
        {
            if (eeCACHE != null)
            {
                // The sync runs on every call before the lookup, so the position returned below
                // reflects the cache as SyncStoredCache leaves it.
                eeCACHE.SyncStoredCache(app, mem);

                if (!eeCACHE.cache.ContainsKey(app))
                {
                    // TryAdd leaves in place any entry that another caller added between the check
                    // and this call.
                    eeCACHE.cache.TryAdd(app, new());
                }

                // FindIndex returns -1 when no area has this mem, and every caller treats that as
                // an unknown area. Names are compared exactly.
                return eeCACHE.cache[app].FindIndex(c => c.mem == mem);
            }

        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        return -1;
    }

    #endregion
}
