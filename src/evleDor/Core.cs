/*
 * Routes record reads and writes to one storage backend chosen by config.type, and keeps a shared
 * cache in step with it. Each backend operation builds a fresh engine through SetEngine, makes its
 * calls and then closes the connection. Most operations return a Memory with a result flag,
 * records, error strings and elapsed milliseconds. In clustered mode a memory holds a "{}" anchor
 * row per record, and the payload sits in a cluster memory "{mem}§c_N", found from the anchor
 * address and config.clusterSize. Single-record reads try the cache first, and successful reads
 * and changes are written back through UpdateCache. Failures are caught and reported as error
 * strings or default values.
 */
using evleDor.Engines;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace evleDor
{
    /// <summary>
    /// Holds only the configuration and the shared cache. Engines are created inside each call and
    /// closed at its end, so no backend connection is kept on the instance between calls.
    /// </summary>
    public class Core
    {
        /// <summary>
        /// Backend settings used by every call. type picks the engine in SetEngine and the payload
        /// encoding, and clusterSize fixes how many anchor addresses share one cluster memory.
        /// Every cluster number is recomputed from an address and never stored, so changing
        /// clusterSize for existing data would send anchors to other cluster memories.
        /// </summary>
        Config config;
        /// <summary>
        /// Cache shared with the eeCACHE engine and with the cache lookups below. Every use checks
        /// both it and its cache dictionary for null, so Core also works with no cache and then
        /// goes straight to the backend.
        /// </summary>
        private readonly IeeCACHE _eeCache;

        /// <summary>
        /// Keeps both references as given. Nothing is opened here, and a null cache is accepted
        /// because each use tests for it.
        /// </summary>
        public Core(Config c, IeeCACHE eeCache)
        {
            config = c;
            _eeCache = eeCache;
        }

        /// <summary>
        /// Returns a new engine for the configured type and hands the eeCACHE engine the shared
        /// cache. A type that matches none of the five checks gives null, and the callers then skip
        /// their backend step and return only what they set themselves.
        /// </summary>
        private ISQLEngine SetEngine(Config config)
        {
            ISQLEngine? engine = null;
            if (config.type == ServerType.eeCACHE) engine = new eeCacheEngine(config, _eeCache);
            if (config.type == ServerType.MsSQL) engine = new MsSQLEngine(config);
            if (config.type == ServerType.MySQL) engine = new MySQLEngine(config);
            if (config.type == ServerType.PostgreSQL) engine = new PostgreSQLEngine(config);
            if (config.type == ServerType.Ftp) engine = new FtpEngine(config);
            return engine;
        }

        /// <summary>
        /// Makes sure the application exists. It returns true when CheckDBExist already finds it,
        /// and otherwise the result of CreateApplication. Any exception from either call gives
        /// false, so the write paths then skip their retry.
        /// </summary>
        private async Task<bool> InitApplication(ISQLEngine engine, string appName)
        {
            try
            {
                if (!await engine.CheckDBExist(appName)) 
                { 
                    return await engine.CreateApplication(appName); 
                }
                else 
                { 
                    return true; 
                }
            } 
            catch { return false; }
        }

        /// <summary>
        /// Same check-then-create step for one memory of an application. WriteData calls it for the
        /// main memory and for cluster memories, and a thrown exception counts as false.
        /// </summary>
        private async Task<bool> InitMemory(ISQLEngine engine, string appName, string memName)
        {
            try
            {
                if (!await engine.CheckMemExist(appName, memName)) 
                { 
                    return await engine.CreateMemory(appName, memName); 
                }
                else 
                { 
                    return true; 
                }
            } 
            catch { return false; }
        }

        /// <summary>
        /// Inserts one record and returns it as the single area of the result. A null id and a null
        /// index each get a fresh GUID string, and clusterized has no effect when the backend is
        /// eeCACHE. The insert is tried first, and the application and memories are created only
        /// after it fails, so the common case costs one insert, or two when clustered. A positive
        /// address from the backend makes the final result true.
        /// </summary>
        public async Task<Memory> WriteData(string app, string mem, string? id, string? index, long reference, DateTime date, object data, bool clusterized)
        {
            // Start time for memory.time, which covers the whole call including the cache work.
            DateTime dt = DateTime.UtcNow;
            // The name is set at once, so a failed write still reports which memory it was for.
            Memory memory = new Memory() { name = mem };
            MemoryArea memArea = new MemoryArea();
            // Each absent key gets its own new GUID, so a record written with neither id nor index
            // carries two unrelated values.
            if (id == null) { id = Guid.NewGuid().ToString(); }
            if (index == null) { index = Guid.NewGuid().ToString(); }

            try
            {
                string normalizedData = "";
                // Picks the stored text. FTP payloads must be byte arrays and are kept as Base64,
                // and every other backend gets normalized JSON. A payload that is not a byte[]
                // fails the FTP cast, and text NormalizeJSON rejects makes it throw. Either way
                // the write ends in the generic error before any insert.
                switch (config.type)
                {
                    case ServerType.eeCACHE:
                    case ServerType.MsSQL:
                    case ServerType.MySQL:
                    case ServerType.PostgreSQL:
                    // default shares the JSON branch, so any other type value still gets
                    // normalized JSON here, although SetEngine gives no engine for it.
                    default:
                        normalizedData = NormalizeJSON(data);
                        break;
                    case ServerType.Ftp:
                        normalizedData = Convert.ToBase64String((byte[])data);
                        break;
                }
                // First creation time. It is taken again after the inserts, so create and modify
                // on the returned area reflect when the backend finished.
                DateTime create = DateTime.UtcNow;
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    // Clustered write. A "{}" anchor goes into mem to claim an address, and the
                    // real payload then goes into the cluster memory that address maps to. The
                    // anchor must come first because the cluster number depends on its address.
                    if (clusterized && config.type != ServerType.eeCACHE)
                    {
                        // Fresh objects at the start of each branch, so neither branch sees values
                        // set earlier.
                        memory = new Memory() { name = mem };
                        memArea = new MemoryArea();
                        (memory.result, memArea.address) =
                            await engine.InsertData(app, mem, id, index, reference, date, "{}"); // Compact data and save to anchor memory
                        // A failed first insert is taken to mean the structures do not exist yet.
                        // The application, the anchor memory and cluster memory 0 are created, and
                        // the anchor insert is retried once. Only cluster 0 is prepared here; a
                        // later cluster is created when its first payload insert fails below.
                        if (!memory.result)
                        {
                            if (await InitApplication(engine, app))
                            {
                                if (await InitMemory(engine, app, mem))
                                {
                                    if (await InitMemory(engine, app, mem + "§c_0"))
                                    {
                                        (memory.result, memArea.address) =
                                            await engine.InsertData(app, mem, id, index, reference, date, "{}"); // Compact data and save to anchor memory
                                    }
                                }
                            }
                        }
                        // Stamped again after the anchor insert and its retry, before the payload
                        // insert.
                        create = DateTime.UtcNow;
                        // Errors so far. They are taken again if the payload insert finally fails
                        // and the anchor is erased.
                        memory.errors = engine.GetErrors();
                        // A positive address means the anchor row exists. Without one there is
                        // nothing to link, so no payload is written and the area keeps the address
                        // the insert gave.
                        if (memArea.address > 0)
                        {
                            // Maps the anchor address to its cluster, with addresses numbered from
                            // 1. With clusterSize 1000, addresses 1 to 1000 give cluster 0, 1001
                            // gives 1 and 2500 gives 2. Reads, updates, deletes and restores
                            // repeat this formula, so all of them must keep it the same.
                            int cluster = Convert.ToInt32((memArea.address - 1) / config.clusterSize);
                            // If the insert into the cluster fails, that cluster memory is created
                            // and the insert is tried once more. When the retry fails too, the
                            // anchor is erased and the write fails with no address.
                            if (!(await engine.InsertData(app, $"{mem}§c_{cluster}", id, index, reference, date, normalizedData)).Item1)
                            {
                                // Marked as failed before the retry, so that when InitMemory
                                // returns false the erase branch below still runs.
                                memory.result = false;
                                if (await InitMemory(engine, app, $"{mem}§c_{cluster}"))
                                {
                                    (memory.result, _) = await engine.InsertData(app, $"{mem}§c_{cluster}", id, index, reference, date, normalizedData);
                                }
                                if (!memory.result)
                                {
                                    // Erasing the anchor keeps mem from holding a "{}" row whose
                                    // payload was never stored, which the readers would otherwise
                                    // try to resolve through the cluster.
                                    await engine.EraseData(app, mem, memArea.address);
                                    memArea.address = 0;
                                    memory.errors = engine.GetErrors();
                                }
                            }
                        }
                        // Closed on the clustered path only after both inserts and any cleanup,
                        // since all of them share this engine.
                        await engine.CloseConnection();
                    }
                    else
                    {
                        // Plain write, which eeCACHE also takes even when clusterized is set. The
                        // payload itself goes into mem.
                        memory = new Memory() { name = mem };
                        memArea = new MemoryArea();
                        (memory.result, memArea.address) =
                            await engine.InsertData(app, mem, id, index, reference, date, normalizedData);
                        // On failure the application and memory are created and the insert is
                        // retried once. No cluster memory is involved on this path.
                        if (!memory.result)
                        {
                            if (await InitApplication(engine, app))
                            {
                                if (await InitMemory(engine, app, mem))
                                {
                                    (memory.result, memArea.address) =
                                        await engine.InsertData(app, mem, id, index, reference, date, normalizedData);
                                }
                            }
                        }
                        create = DateTime.UtcNow;
                        memory.errors = engine.GetErrors();
                        await engine.CloseConnection();
                    }
                }
                // After a successful insert the returned area is filled from the values just
                // written, so neither the caller nor the cache needs a read-back.
                if (memory.result)
                {
                    memory.result = config.type == ServerType.Ftp;
                    memArea.id = id;
                    memArea.index = index;
                    memArea.reference = reference;
                    memArea.date = date;
                    memArea.data = normalizedData;
                    // create and modify both get the post-insert time, so a new record starts with
                    // equal creation and modification stamps.
                    memArea.create = create;
                    memArea.modify = create;
                    memArea.deleted = false;
                    memArea.delete = new DateTime(1970, 1, 1);
                    try
                    {
                        // A cache failure does not fail the write. It only adds a "Cache Error" or
                        // "Cache Exception" string next to the backend errors.
                        var updateMemResult = UpdateCache(app, mem, memArea);
                        if (!updateMemResult.Item1)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + updateMemResult.Item2 }).ToArray();
                        }
                    }
                    catch (Exception e)
                    {
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message}).ToArray();
                    }
                }
                // The area is returned even when nothing was stored. In that case its address is
                // not positive and only the fields set so far are filled.
                memory.area = new List<MemoryArea> { memArea };
                // A positive address settles the outcome as success. It overrides the flag set
                // above, and it holds even after cache errors.
                if (memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                {
                    memory.result = true;
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            // Elapsed milliseconds of the whole call, counted from dt, are reported on success and
            // failure alike.
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Reads one record of mem and passes order and deleted on to the cache or the engine.
        /// Ascending reads skip the cache and always go to the backend; other orders return a
        /// cached record when there is one. A backend hit is resolved through ReadCluster and then
        /// cached, and the result flag becomes the outcome of that cache update.
        /// </summary>
        public async Task<Memory> ReadData(string app, string mem, Order order, bool deleted)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                // The cache is used only when it exists and the backend is not eeCACHE. For
                // eeCACHE the engine below is built on this same cache.
                if (_eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE && order != Order.ASC)
                { 
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    MemoryArea memArea = await cache.ReadMem(app, mem, order, deleted);
                    // A positive address is a hit. Anything else falls through to the backend, and
                    // no error is added.
                    if (memArea.address > 0)
                    {
                        // The early return skips the backend read and the cache refresh.
                        // SetCachedMemory sets the elapsed time itself.
                        return SetCachedMemory(cache, memory, memArea, dt);
                    }
                }
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    // For a clustered record this row is the "{}" anchor. ReadCluster swaps it for
                    // the payload row but keeps the anchor's address.
                    MemoryArea? memArea = await engine.ReadMem(app, mem, order, deleted);
                    // On this path the list holds one element even when nothing was found. The
                    // address check below tells the two cases apart.
                    memory.area = new List<MemoryArea> { await ReadCluster(engine, app, mem, memArea) };
                    // Errors are taken from the engine after both reads, so a failed cluster read
                    // shows up here too. They replace the list rather than add to it.
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                // Only a found record is cached. When nothing was found the flag is not set here.
                // For a found record it becomes true only if UpdateCache succeeds, which it does
                // at once for FTP or when no cache is set.
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result) 
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray(); 
                        }
                    }
                    catch (Exception e) 
                    {
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message }).ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the cache lookup, the engine or ReadCluster ends here, and
                // area keeps whatever had been set before it.
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Reads the record at one address, cache first. For a clustered memory this is the anchor
        /// address, and ReadCluster keeps it on the returned payload. The area returned can
        /// therefore be passed straight back to the address-based updates and deletes.
        /// </summary>
        public async Task<Memory> ReadData(string app, string mem, long add)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                // No order is involved, so address reads ask the cache whenever one exists and the
                // backend is not eeCACHE.
                if (_eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE)
                { 
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    // The cache is asked with the anchor address, the same number the backend path
                    // returns.
                    MemoryArea memArea = await cache.ReadMem(app, mem, add);
                    if (memArea.address > 0)
                    { 
                        return SetCachedMemory(cache, memory, memArea, dt);
                    }
                }
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    // Reads mem by address. For a clustered memory that row is the anchor, and its
                    // payload row has a different local address in the cluster memory.
                    MemoryArea? memArea = await engine.ReadMem(app, mem, add);
                    memory.area = new List<MemoryArea> { await ReadCluster(engine, app, mem, memArea) };
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    {
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message }).ToArray(); 
                    }
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Reads a record by its index key, cache first. When an anchor comes back, ReadCluster
        /// looks up the payload by the same index in the cluster memory, since the index is what
        /// links an anchor to its payload row.
        /// </summary>
        public async Task<Memory> ReadData(string app, string mem, string index)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                if (_eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE)
                { 
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    MemoryArea memArea = await cache.ReadMem(app, mem, index);
                    if (memArea.address > 0)
                    { 
                        return SetCachedMemory(cache, memory, memArea, dt);
                    }
                }
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    // Index lookup in mem. The index of the row found is then reused by
                    // ReadCluster for the cluster lookup.
                    MemoryArea? memArea = await engine.ReadMem(app, mem, index);
                    memory.area = new List<MemoryArea> { await ReadCluster(engine, app, mem, memArea) };
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                // Same caching rule as the other single reads: only a record with a positive
                // address is cached, and it is stored under its index.
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message }).ToArray(); 
                    }
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Reads one record by reference, using order and deleted like the order-only read.
        /// Ascending order again goes straight to the backend.
        /// </summary>
        public async Task<Memory> ReadData(string app, string mem, long reference, Order order, bool deleted)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                if (_eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE && order != Order.ASC)
                { 
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    MemoryArea memArea = await cache.ReadMem(app, mem, reference, order, deleted);
                    if (memArea.address > 0)
                    { 
                        return SetCachedMemory(cache, memory, memArea, dt);
                    }
                }
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    // reference, order and deleted reach the engine unchanged. Only the row that
                    // comes back is resolved through the cluster.
                    MemoryArea? memArea = await engine.ReadMem(app, mem, reference, order, deleted);
                    memory.area = new List<MemoryArea> { await ReadCluster(engine, app, mem, memArea) };
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message }).ToArray(); 
                    }
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Reads one record by id, with order and deleted, and skips the cache for ascending order.
        /// The id is matched in mem. A clustered anchor carries the same id as its payload, because
        /// WriteData inserts both with the same id and index.
        /// </summary>
        public async Task<Memory> ReadData(string app, string mem, string id, Order order, bool deleted)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                if (_eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE && order != Order.ASC)
                { 
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    MemoryArea memArea = await cache.ReadMem(app, mem, id, order, deleted);
                    if (memArea.address > 0)
                    { 
                        return SetCachedMemory(cache, memory, memArea, dt);
                    }
                }
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    // When the id matches an anchor row, ReadCluster then finds the payload by
                    // index, not by id.
                    MemoryArea? memArea = await engine.ReadMem(app, mem, id, order, deleted);
                    memory.area = new List<MemoryArea> { await ReadCluster(engine, app, mem, memArea) };
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e)
                    {
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message }).ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message}).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Reads by index and reference together, cache first and with no order check.
        /// </summary>
        public async Task<Memory> ReadData(string app, string mem, string index, long reference)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                if (_eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE) 
                { 
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    MemoryArea memArea = await cache.ReadMem(app, mem, index, reference);
                    if (memArea.address > 0) 
                    { 
                        return SetCachedMemory(cache, memory, memArea, dt);
                    }
                }
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    // The reference only helps find the anchor. The payload lookup in ReadCluster
                    // uses the index alone.
                    MemoryArea? memArea = await engine.ReadMem(app, mem, index, reference);
                    memory.area = new List<MemoryArea> { await ReadCluster(engine, app, mem, memArea) };
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e)
                    {
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message }).ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Reads by index and id together, with the same cache-then-backend flow as the address
        /// read.
        /// </summary>
        public async Task<Memory> ReadData(string app, string mem, string index, string id)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                if (_eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE)
                { 
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    MemoryArea memArea = await cache.ReadMem(app, mem, index, id);
                    if (memArea.address > 0)
                    { 
                        return SetCachedMemory(cache, memory, memArea, dt);
                    }
                }
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    MemoryArea? memArea = await engine.ReadMem(app, mem, index, id);
                    memory.area = new List<MemoryArea> { await ReadCluster(engine, app, mem, memArea) };
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message }).ToArray(); 
                    }
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Reads by index, id and reference together, cache first. All three values go to both the
        /// cache and the engine.
        /// </summary>
        public async Task<Memory> ReadData(string app, string mem, string index, string id, long reference)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                if (_eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE)
                { 
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    MemoryArea memArea = await cache.ReadMem(app, mem, index, id, reference);
                    if (memArea.address > 0)
                    { 
                        return SetCachedMemory(cache, memory, memArea, dt);
                    }
                }
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    // A clustered result carries the payload row's id, index and reference, which
                    // WriteData made equal to the anchor's.
                    MemoryArea? memArea = await engine.ReadMem(app, mem, index, id, reference);
                    memory.area = new List<MemoryArea> { await ReadCluster(engine, app, mem, memArea) };
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message }).ToArray(); 
                    }
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Reads by reference and id, with order and deleted. Ascending order skips the cache.
        /// </summary>
        public async Task<Memory> ReadData(string app, string mem, long reference, string id, Order order, bool deleted)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                if (_eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE && order != Order.ASC)
                { 
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    MemoryArea memArea = await cache.ReadMem(app, mem, reference, id, order, deleted);
                    if (memArea.address > 0)
                    { 
                        return SetCachedMemory(cache, memory, memArea, dt);
                    }
                }
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    MemoryArea? memArea = await engine.ReadMem(app, mem, reference, id, order, deleted);
                    memory.area = new List<MemoryArea> { await ReadCluster(engine, app, mem, memArea) };
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message }).ToArray(); 
                    }
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Reads by a field and value pair, with order and deleted, and skips the cache for
        /// ascending order. The UpdateData overload that takes a field and value uses this read,
        /// with deleted false, to find its target.
        /// </summary>
        public async Task<Memory> ReadData(string app, string mem, string field, string value, Order order, bool deleted)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                if (_eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE && order != Order.ASC)
                { 
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    // How a field is matched inside a payload is up to the cache and the engine.
                    // Core passes field and value through unchanged.
                    MemoryArea memArea = await cache.ReadMem(app, mem, field, value, order, deleted);
                    if (memArea.address > 0)
                    { 
                        return SetCachedMemory(cache, memory, memArea, dt);
                    }
                }
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    MemoryArea? memArea = await engine.ReadMem(app, mem, field, value, order, deleted);
                    memory.area = new List<MemoryArea> { await ReadCluster(engine, app, mem, memArea) };
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message }).ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Reads by reference plus a field and value pair, with order and deleted. It uses the same
        /// ascending-order cache gate as the other ordered reads.
        /// </summary>
        public async Task<Memory> ReadData(string app, string mem, long reference, string field, string value, Order order, bool deleted)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                if (_eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE && order != Order.ASC)
                { 
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    MemoryArea memArea = await cache.ReadMem(app, mem, reference, field, value, order, deleted);
                    if (memArea.address > 0)
                    { 
                        return SetCachedMemory(cache, memory, memArea, dt);
                    }
                }
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    MemoryArea? memArea = await engine.ReadMem(app, mem, reference, field, value, order, deleted);
                    memory.area = new List<MemoryArea> { await ReadCluster(engine, app, mem, memArea) };
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message }).ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Reads by id plus a field and value pair, with order and deleted. All single-record reads
        /// share one flow: an optional cache hit, a backend read, cluster resolution and a cache
        /// refresh.
        /// </summary>
        public async Task<Memory> ReadData(string app, string mem, string id, string field, string value, Order order, bool deleted)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                if (_eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE && order != Order.ASC)
                { 
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    MemoryArea memArea = await cache.ReadMem(app, mem, id, field, value, order, deleted);
                    if (memArea.address > 0)
                    { 
                        return SetCachedMemory(cache, memory, memArea, dt);
                    }
                }
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    MemoryArea? memArea = await engine.ReadMem(app, mem, id, field, value, order, deleted);
                    memory.area = new List<MemoryArea> { await ReadCluster(engine, app, mem, memArea) };
                    // As in every single-record read, the engine's errors replace the list. Cache
                    // errors found afterwards are appended.
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    {
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message }).ToArray(); 
                    }
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Reads one page of records and never uses the cache. When the first row of the page is a
        /// "{}" anchor, the page is treated as clustered. The cluster memories its anchors point to
        /// are read, only payloads that match the page's indexes are kept, and their addresses are
        /// turned back into anchor addresses.
        /// </summary>
        public async Task<Memory> ReadAllData(string app, string mem, Order order, bool deleted, int page, int entries)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    try
                    {
                        // The engine skips page * entries rows: page 2 with 50 entries skips 100.
                        List<MemoryArea>? memArea = await engine.ReadAllMem(app, mem, order, deleted, page, entries);

                        // READ ALL CLUSTERS
                        if (memArea != null && memArea.Count > 0 && memArea[0].data == "{}") // READ CLUSTERS
                        {
                            List<MemoryArea> clustersArea = new List<MemoryArea>();

                            // Distinct clusters, in order of first appearance. With clusterSize
                            // 1000, a page holding addresses 999, 1000 and 1001 gives the clusters
                            // 0 and 1.
                            List<int> clusters = new List<int>();
                            foreach (MemoryArea area in memArea)
                            {
                                int cluster = Convert.ToInt32((area.address - 1) / config.clusterSize);
                                if (!clusters.Any(c => c == cluster))
                                {
                                    clusters.Add(cluster);
                                }
                            }

                            foreach (int cluster in clusters)
                            {
                                // Each cluster memory is read whole, with page 0 so no rows are
                                // skipped, and with the same order and deleted as the page read.
                                List<MemoryArea>? clusterRegisters = await engine.ReadAllMem(app, $"{mem}§c_{cluster}", order, deleted, 0, 0);

                                // A null list from the engine makes this loop throw, and the inner
                                // catch records it as a Core Error.
                                foreach (MemoryArea area in clusterRegisters)
                                {
                                    // Turns a cluster-local address back into an anchor address.
                                    // With clusterSize 1000, local row 5 of cluster 1 becomes
                                    // 1005; this inverts the row number used by the clustered
                                    // updates.
                                    area.address = cluster * config.clusterSize + area.address;
                                    // Rows are matched to the page by index only, so payloads of
                                    // other records in the same cluster are dropped. Each check
                                    // scans the whole page.
                                    if (memArea.Any(a => a.index == area.index))
                                    {
                                        clustersArea.Add(area);
                                    }
                                }
                            }

                            // The list follows cluster order and each cluster's own read order,
                            // not the order of the page.
                            memory.area = clustersArea;
                        }
                        else
                        {
                            // A page that is not clustered, or one that is empty or null, is
                            // returned as the engine gave it.
                            memory.area = memArea;
                        }
                        // READ ALL CLUSTERS .END
                    }
                    catch (Exception ee) { memory.errors = memory.errors.Concat(new string[] { "Core Error: " + ee.Message }).ToArray(); }
                    // Engine errors are appended after any Core Error from the block above. The
                    // connection is closed even when that block threw.
                    memory.errors = memory.errors.Concat(engine.GetErrors()).ToArray();
                    await engine.CloseConnection();
                }
                // Success needs a first record with a positive address. An empty page reports
                // false without adding an error.
                if (memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                {
                    memory.result = true;
                }
            }
            catch (Exception e)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + e.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Same paged read, limited by the s to e range. The range also narrows each whole-cluster
        /// read, and the index match then decides which payloads are returned.
        /// </summary>
        public async Task<Memory> ReadAllData(string app, string mem, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    try
                    {
                        // s and e go to the engine unchanged. The catches below use ee and ex
                        // because e already names the end date here.
                        List<MemoryArea>? memArea = await engine.ReadAllMem(app, mem, s, e, order, deleted, page, entries);
                        // READ ALL CLUSTERS
                        if (memArea != null && memArea.Count > 0 && memArea[0].data == "{}") // READ CLUSTERS
                        {
                            List<MemoryArea> clustersArea = new List<MemoryArea>();

                            List<int> clusters = new List<int>();
                            foreach (MemoryArea area in memArea)
                            {
                                // Same cluster formula as in WriteData: with clusterSize 1000, an
                                // anchor at address 1001 selects cluster 1.
                                int cluster = Convert.ToInt32((area.address - 1) / config.clusterSize);
                                if (!clusters.Any(c => c == cluster))
                                {
                                    clusters.Add(cluster);
                                }
                            }

                            foreach (int cluster in clusters)
                            {
                                // Cluster rows are read with the same range, page 0 and entries 0.
                                // An anchor and its payload carry the same date, because WriteData
                                // inserts both with it.
                                List<MemoryArea>? clusterRegisters = await engine.ReadAllMem(app, $"{mem}§c_{cluster}", s, e, order, deleted, 0, 0);

                                foreach (MemoryArea area in clusterRegisters)
                                {
                                    area.address = cluster * config.clusterSize + area.address;
                                    if (memArea.Any(a => a.index == area.index))
                                    {
                                        clustersArea.Add(area);
                                    }
                                }
                            }

                            memory.area = clustersArea;
                        }
                        else { memory.area = memArea; }
                        // READ ALL CLUSTERS .END
                    }
                    catch (Exception ee) { memory.errors = memory.errors.Concat(new string[] { "Core Error: " + ee.Message }).ToArray(); }
                    memory.errors = memory.errors.Concat(engine.GetErrors()).ToArray();
                    await engine.CloseConnection();
                }
                if (memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0) { memory.result = true; }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message}).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Page of records for one reference. Cluster memories are read with the same reference,
        /// which anchors share with their payloads because WriteData stores it in both.
        /// </summary>
        public async Task<Memory> ReadAllData(string app, string mem, long reference, Order order, bool deleted, int page, int entries)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    try
                    {
                        List<MemoryArea>? memArea =
                            await engine.ReadAllMem(app, mem, reference, order, deleted, page, entries);
                        // READ ALL CLUSTERS
                        if (memArea != null && memArea.Count > 0 && memArea[0].data == "{}") // READ CLUSTERS
                        {
                            List<MemoryArea> clustersArea = new List<MemoryArea>();

                            List<int> clusters = new List<int>();
                            foreach (MemoryArea area in memArea)
                            {
                                int cluster = Convert.ToInt32((area.address - 1) / config.clusterSize);
                                if (!clusters.Any(c => c == cluster))
                                {
                                    clusters.Add(cluster);
                                }
                            }

                            foreach (int cluster in clusters)
                            {
                                // The reference filter also narrows each cluster read, so fewer
                                // rows reach the index match.
                                List<MemoryArea>? clusterRegisters =
                                    await engine.ReadAllMem(app, $"{mem}§c_{cluster}", reference, order, deleted, 0, 0);

                                foreach (MemoryArea area in clusterRegisters)
                                {
                                    area.address = cluster * config.clusterSize + area.address;
                                    if (memArea.Any(a => a.index == area.index))
                                    {
                                        clustersArea.Add(area);
                                    }
                                }
                            }

                            memory.area = clustersArea;
                        }
                        else { memory.area = memArea; }
                        // READ ALL CLUSTERS .END
                    }
                    catch (Exception ee) { memory.errors = memory.errors.Concat(new string[] { "Core Error: " + ee.Message }).ToArray(); }
                    memory.errors = memory.errors.Concat(engine.GetErrors()).ToArray();
                    await engine.CloseConnection();
                }
                if (memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0) 
                { 
                    memory.result = true; 
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Page of records for one id. A clustered page is resolved with the same id filter on each
        /// cluster memory.
        /// </summary>
        public async Task<Memory> ReadAllData(string app, string mem, string id, Order order, bool deleted, int page, int entries)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    try
                    {
                        List<MemoryArea>? memArea =
                            await engine.ReadAllMem(app, mem, id, order, deleted, page, entries);
                        // READ ALL CLUSTERS
                        if (memArea != null && memArea.Count > 0 && memArea[0].data == "{}") // READ CLUSTERS
                        {
                            List<MemoryArea> clustersArea = new List<MemoryArea>();

                            List<int> clusters = new List<int>();
                            foreach (MemoryArea area in memArea)
                            {
                                int cluster = Convert.ToInt32((area.address - 1) / config.clusterSize);
                                if (!clusters.Any(c => c == cluster))
                                {
                                    clusters.Add(cluster);
                                }
                            }

                            foreach (int cluster in clusters)
                            {
                                List<MemoryArea>? clusterRegisters = await engine.ReadAllMem(app, $"{mem}§c_{cluster}", id, order, deleted, 0, 0);

                                foreach (MemoryArea area in clusterRegisters)
                                {
                                    area.address = cluster * config.clusterSize + area.address;
                                    if (memArea.Any(a => a.index == area.index))
                                    {
                                        clustersArea.Add(area);
                                    }
                                }
                            }

                            memory.area = clustersArea;
                        }
                        else { memory.area = memArea; }
                        // READ ALL CLUSTERS .END
                    }
                    catch (Exception ee) { memory.errors = memory.errors.Concat(new string[] { "Core Error: " + ee.Message }).ToArray(); }
                    memory.errors = memory.errors.Concat(engine.GetErrors()).ToArray();
                    await engine.CloseConnection();
                }
                if (memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                {
                    memory.result = true;
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Page of records with both an id and a reference. The clustered branch reads each cluster
        /// memory with id, order and deleted but no reference, so more rows can come back; the
        /// index match against the page still limits the output to the page's records.
        /// </summary>
        public async Task<Memory> ReadAllData(string app, string mem, string id, long reference, Order order, bool deleted, int page, int entries)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    try
                    {
                        List<MemoryArea>? memArea =
                            await engine.ReadAllMem(app, mem, id, reference, order, deleted, page, entries);
                        // READ ALL CLUSTERS
                        if (memArea != null && memArea.Count > 0 && memArea[0].data == "{}") // READ CLUSTERS
                        {
                            List<MemoryArea> clustersArea = new List<MemoryArea>();

                            List<int> clusters = new List<int>();
                            foreach (MemoryArea area in memArea)
                            {
                                int cluster = Convert.ToInt32((area.address - 1) / config.clusterSize);
                                if (!clusters.Any(c => c == cluster))
                                {
                                    clusters.Add(cluster);
                                }
                            }

                            foreach (int cluster in clusters)
                            {
                                // Only the id narrows this cluster read. The reference has already
                                // narrowed the anchors on the page.
                                List<MemoryArea>? clusterRegisters =
                                    await engine.ReadAllMem(app, $"{mem}§c_{cluster}", id, order, deleted, 0, 0);

                                foreach (MemoryArea area in clusterRegisters)
                                {
                                    area.address = cluster * config.clusterSize + area.address;
                                    if (memArea.Any(a => a.index == area.index))
                                    {
                                        clustersArea.Add(area);
                                    }
                                }
                            }

                            memory.area = clustersArea;
                        }
                        else { memory.area = memArea; }
                        // READ ALL CLUSTERS .END
                    }
                    catch (Exception ee) { memory.errors = memory.errors.Concat(new string[] { "Core Error: " + ee.Message }).ToArray(); }
                    memory.errors = memory.errors.Concat(engine.GetErrors()).ToArray();
                    await engine.CloseConnection();
                }
                if (memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0) 
                { 
                    memory.result = true; 
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray(); ;
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Page of records that match a field and value pair. Each cluster memory is read with the
        /// same pair.
        /// </summary>
        public async Task<Memory> ReadAllData(string app, string mem, string field, string value, Order order, bool deleted, int page, int entries)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    try
                    {
                        List<MemoryArea>? memArea =
                            await engine.ReadAllMem(app, mem, field, value, order, deleted, page, entries);
                        // READ ALL CLUSTERS
                        if (memArea != null && memArea.Count > 0 && memArea[0].data == "{}") // READ CLUSTERS
                        {
                            List<MemoryArea> clustersArea = new List<MemoryArea>();

                            List<int> clusters = new List<int>();
                            foreach (MemoryArea area in memArea)
                            {
                                int cluster = Convert.ToInt32((area.address - 1) / config.clusterSize);
                                if (!clusters.Any(c => c == cluster))
                                {
                                    clusters.Add(cluster);
                                }
                            }

                            foreach (int cluster in clusters)
                            {
                                // The pair is applied to the payload rows here, which is where a
                                // clustered record's fields are stored. Matching rows of records
                                // that are not on the page are dropped by the index check.
                                List<MemoryArea>? clusterRegisters =
                                    await engine.ReadAllMem(app, $"{mem}§c_{cluster}", field, value, order, deleted, 0, 0);

                                foreach (MemoryArea area in clusterRegisters)
                                {
                                    area.address = cluster * config.clusterSize + area.address;
                                    if (memArea.Any(a => a.index == area.index))
                                    {
                                        clustersArea.Add(area);
                                    }
                                }
                            }

                            memory.area = clustersArea;
                        }
                        else { memory.area = memArea; }
                        // READ ALL CLUSTERS .END
                    }
                    catch (Exception ee) { memory.errors = memory.errors.Concat(new string[] { "Core Error: " + ee.Message }).ToArray(); }
                    memory.errors = memory.errors.Concat(engine.GetErrors()).ToArray();
                    await engine.CloseConnection();
                }
                if (memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                {
                    memory.result = true;
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Page of records that match an id together with a field and value pair. The same three
        /// filters are applied to each cluster memory.
        /// </summary>
        public async Task<Memory> ReadAllData(string app, string mem, string id, string field, string value, Order order, bool deleted, int page, int entries)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    try
                    {
                        List<MemoryArea>? memArea =
                            await engine.ReadAllMem(app, mem, id, field, value, order, deleted, page, entries);
                        // READ ALL CLUSTERS
                        if (memArea != null && memArea.Count > 0 && memArea[0].data == "{}") // READ CLUSTERS
                        {
                            List<MemoryArea> clustersArea = new List<MemoryArea>();

                            List<int> clusters = new List<int>();
                            foreach (MemoryArea area in memArea)
                            {
                                int cluster = Convert.ToInt32((area.address - 1) / config.clusterSize);
                                if (!clusters.Any(c => c == cluster))
                                {
                                    clusters.Add(cluster);
                                }
                            }

                            foreach (int cluster in clusters)
                            {
                                List<MemoryArea>? clusterRegisters =
                                    await engine.ReadAllMem(app, $"{mem}§c_{cluster}", id, field, value, order, deleted, 0, 0);

                                foreach (MemoryArea area in clusterRegisters)
                                {
                                    area.address = cluster * config.clusterSize + area.address;
                                    if (memArea.Any(a => a.index == area.index))
                                    {
                                        clustersArea.Add(area);
                                    }
                                }
                            }

                            memory.area = clustersArea;
                        }
                        else { memory.area = memArea; }
                        // READ ALL CLUSTERS .END
                    }
                    catch (Exception ee) { memory.errors = memory.errors.Concat(new string[] { "Core Error: " + ee.Message }).ToArray(); }
                    memory.errors = memory.errors.Concat(engine.GetErrors()).ToArray();
                    await engine.CloseConnection();
                }
                if (memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0) 
                { 
                    memory.result = true; 
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Page of records for one reference within the s to e range. The reference and the range
        /// also narrow the cluster reads.
        /// </summary>
        public async Task<Memory> ReadAllData(string app, string mem, long reference, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    try
                    {
                        List<MemoryArea>? memArea =
                            await engine.ReadAllMem(app, mem, reference, s, e, order, deleted, page, entries);
                        // READ ALL CLUSTERS
                        if (memArea != null && memArea.Count > 0 && memArea[0].data == "{}") // READ CLUSTERS
                        {
                            List<MemoryArea> clustersArea = new List<MemoryArea>();

                            List<int> clusters = new List<int>();
                            foreach (MemoryArea area in memArea)
                            {
                                int cluster = Convert.ToInt32((area.address - 1) / config.clusterSize);
                                if (!clusters.Any(c => c == cluster))
                                {
                                    clusters.Add(cluster);
                                }
                            }

                            foreach (int cluster in clusters)
                            {
                                List<MemoryArea>? clusterRegisters = await engine.ReadAllMem(app, $"{mem}§c_{cluster}", reference, s, e, order, deleted, 0, 0);

                                foreach (MemoryArea area in clusterRegisters)
                                {
                                    area.address = cluster * config.clusterSize + area.address;
                                    if (memArea.Any(a => a.index == area.index))
                                    {
                                        clustersArea.Add(area);
                                    }
                                }
                            }

                            memory.area = clustersArea;
                        }
                        else { memory.area = memArea; }
                        // READ ALL CLUSTERS .END
                    }
                    catch (Exception ee) { memory.errors = memory.errors.Concat(new string[] { "Core Error: " + ee.Message }).ToArray(); }
                    memory.errors = memory.errors.Concat(engine.GetErrors()).ToArray();
                    await engine.CloseConnection();
                }
                if (memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0) 
                { 
                    memory.result = true; 
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Page of records for one id within the s to e range. The cluster reads use the same id
        /// and range.
        /// </summary>
        public async Task<Memory> ReadAllData(string app, string mem, string id, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    try
                    {
                        List<MemoryArea>? memArea =
                            await engine.ReadAllMem(app, mem, id, s, e, order, deleted, page, entries);
                        // READ ALL CLUSTERS
                        if (memArea != null && memArea.Count > 0 && memArea[0].data == "{}") // READ CLUSTERS
                        {
                            List<MemoryArea> clustersArea = new List<MemoryArea>();

                            List<int> clusters = new List<int>();
                            foreach (MemoryArea area in memArea)
                            {
                                int cluster = Convert.ToInt32((area.address - 1) / config.clusterSize);
                                if (!clusters.Any(c => c == cluster))
                                {
                                    clusters.Add(cluster);
                                }
                            }

                            foreach (int cluster in clusters)
                            {
                                List<MemoryArea>? clusterRegisters =
                                    await engine.ReadAllMem(app, $"{mem}§c_{cluster}", id, s, e, order, deleted, 0, 0);

                                foreach (MemoryArea area in clusterRegisters)
                                {
                                    area.address = cluster * config.clusterSize + area.address;
                                    if (memArea.Any(a => a.index == area.index))
                                    {
                                        clustersArea.Add(area);
                                    }
                                }
                            }

                            memory.area = clustersArea;
                        }
                        else { memory.area = memArea; }
                        // READ ALL CLUSTERS .END
                    }
                    catch (Exception ee) { memory.errors = memory.errors.Concat(new string[] { "Core Error: " + ee.Message }).ToArray(); }
                    memory.errors = memory.errors.Concat(engine.GetErrors()).ToArray();
                    await engine.CloseConnection();
                }
                if (memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0) { memory.result = true; }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Page of records that match a field and value pair within the s to e range. It uses the
        /// same clustered-page expansion as the other paged reads.
        /// </summary>
        public async Task<Memory> ReadAllData(string app, string mem, string field, string value, DateTime s, DateTime e, Order order, bool deleted, int page, int entries)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine? engine = SetEngine(config);
                if (engine != null)
                {
                    try
                    {
                        List<MemoryArea>? memArea =
                            await engine.ReadAllMem(app, mem, field, value, s, e, order, deleted, page, entries);
                        // READ ALL CLUSTERS
                        if (memArea != null && memArea.Count > 0 && memArea[0].data == "{}") // READ CLUSTERS
                        {
                            List<MemoryArea> clustersArea = new List<MemoryArea>();

                            List<int> clusters = new List<int>();
                            foreach (MemoryArea area in memArea)
                            {
                                int cluster = Convert.ToInt32((area.address - 1) / config.clusterSize);
                                if (!clusters.Any(c => c == cluster))
                                {
                                    clusters.Add(cluster);
                                }
                            }

                            foreach (int cluster in clusters)
                            {
                                List<MemoryArea>? clusterRegisters = await engine.ReadAllMem(app, $"{mem}§c_{cluster}", field, value, s, e, order, deleted, 0, 0);

                                foreach (MemoryArea area in clusterRegisters)
                                {
                                    area.address = cluster * config.clusterSize + area.address;
                                    if (memArea.Any(a => a.index == area.index))
                                    {
                                        clustersArea.Add(area);
                                    }
                                }
                            }

                            memory.area = clustersArea;
                        }
                        else { memory.area = memArea; }
                        // READ ALL CLUSTERS .END
                    }
                    catch (Exception ee) { memory.errors = memory.errors.Concat(new string[] { "Core Error: " + ee.Message }).ToArray(); }
                    memory.errors = memory.errors.Concat(engine.GetErrors()).ToArray();
                    await engine.CloseConnection();
                }
                if (memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0) { memory.result = true; }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message}).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Replaces the whole payload of the record at add. Because the read goes through ReadData,
        /// it may be answered by the cache and it also refreshes the cache. When clusterized is set
        /// and the backend is not eeCACHE, the update goes to the cluster row. This overload does
        /// not check whether the row is an anchor, so clusterized must match the way the record was
        /// written.
        /// </summary>
        public async Task<Memory> UpdateData(string app, string mem, long add, object data, bool clusterized)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                // The current record is read first so its metadata (id, index, dates) carries into
                // the cached copy. A result with an empty area list ends in the generic error.
                MemoryArea memArea = (await ReadData(app, mem, add)).area[0];
                ISQLEngine engine = SetEngine(config);
                // Encoded as in WriteData: Base64 of a byte array for FTP, normalized JSON
                // otherwise. A bad payload throws into the generic error after the read above has
                // already run.
                string normalizedData = config.type == ServerType.Ftp ? Convert.ToBase64String((byte[])data) : NormalizeJSON(data);
                // With no engine the update is skipped. The result is never set, so the final
                // check below turns it false and nothing is cached.
                if (engine != null)
                {
                    if (!clusterized || config.type == ServerType.eeCACHE)
                    {
                        // Plain update at add, in mem itself.
                        memory.result = await engine.UpdateData(app, mem, add, normalizedData);
                    }
                    else
                    {
                        // In clustered mode the payload is updated in the cluster memory, using
                        // the same formula as for writes, at the cluster's own row, numbered from 1
                        // as the reads map it back.
                        int cluster = Convert.ToInt32((add - 1) / config.clusterSize);
                        // With clusterSize 1000, add 2500 targets row 500 of "{mem}§c_2", and add
                        // 1000 targets row 1000 of "{mem}§c_0".
                        memory.result = await engine.UpdateData(app, $"{mem}§c_{cluster}", add - cluster * config.clusterSize, normalizedData);
                    }
                    // The engine's errors become the list. Errors from the earlier read are not
                    // carried over.
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                // The cached copy is the record as read, with the new payload. id, index and the
                // date fields stay as read, so modify is not advanced here.
                memArea.data = normalizedData;
                memory.area = new List<MemoryArea> { memArea };
                // Only a change the backend made to a record the read above found is cached.
                if (memory.result && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray(); 
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message}).ToArray();
                    }
                }
                else { memory.result = false; }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Finds one record by a field and value pair, excluding deleted ones and using the given
        /// order, then replaces its payload at the address found. When nothing matches, no update
        /// is made and the result is false.
        /// </summary>
        public async Task<Memory> UpdateData(string app, string mem, string field, string value, object data, Order order, bool clusterized)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                // The lookup goes through ReadData, so for orders other than ascending the cache
                // can answer it, and the record found is cached again before the update.
                MemoryArea memArea = (await ReadData(app, mem, field, value, order, false)).area[0];
                ISQLEngine engine = SetEngine(config);
                string normalizedData = config.type == ServerType.Ftp ? Convert.ToBase64String((byte[])data) : NormalizeJSON(data);
                // A match is needed. Without a positive address no update is attempted and area is
                // left as it was created.
                if (memArea.address > 0)
                {
                    if (engine != null)
                    {
                        if (!clusterized || config.type == ServerType.eeCACHE)
                        {
                            // The update goes to the address found in mem. For a clustered record
                            // that is the anchor address, which ReadCluster keeps.
                            memory.result = await engine.UpdateData(app, mem, memArea.address, normalizedData);
                        }
                        else
                        {
                            int cluster = Convert.ToInt32((memArea.address - 1) / config.clusterSize);
                            // The address found is the anchor address, so the cluster row is
                            // worked out exactly as in the address-based update.
                            memory.result = await engine.UpdateData(app, $"{mem}§c_{cluster}", memArea.address - cluster * config.clusterSize, normalizedData);
                        }
                        memory.errors = engine.GetErrors();
                        await engine.CloseConnection();
                    }
                    memArea.data = normalizedData;
                    memory.area = new List<MemoryArea> { memArea };
                }
                if (memory.result && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                {
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message}).ToArray(); 
                    }
                }
                else { memory.result = false; }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message}).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Sets one field of the record at add to a string value. The record is then read back, so
        /// the cache gets what the backend now stores instead of a copy patched in memory.
        /// </summary>
        public async Task<Memory> UpdateData(string app, string mem, long add, string field, string value, bool clusterized)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            MemoryArea memArea = new MemoryArea();
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    if (!clusterized || config.type == ServerType.eeCACHE)
                    {
                        // Plain field update in mem.
                        memory.result = await engine.UpdateData(app, mem, add, field, value);
                    }
                    else
                    {
                        int cluster = Convert.ToInt32((add - 1) / config.clusterSize);
                        // In clustered mode a field update goes to the payload row, since the
                        // anchor holds only "{}". With clusterSize 1000, add 1 is row 1 of
                        // "{mem}§c_0".
                        memory.result = await engine.UpdateData(app, $"{mem}§c_{cluster}", add - cluster * config.clusterSize, field, value);
                    }
                    if (memory.result)
                    {
                        // The record is read back by address to refresh the cache, through
                        // ReadCluster so that a clustered record brings its payload.
                        memArea = await ReadCluster(engine, app, mem, await engine.ReadMem(app, mem, add));
                        memory.area = new List<MemoryArea> { memArea };
                    }
                    // Errors from both the update and the read-back, which share this connection.
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                // A failed update leaves area unset, which leads to the false result below without
                // touching the cache. Otherwise the flag becomes the outcome of the cache update.
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                {
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message}).ToArray(); 
                    }
                }
                else { memory.result = false; }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message}).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Boolean form of the single-field update. It has the same routing to mem or the cluster
        /// row, the same read-back and the same cache refresh.
        /// </summary>
        public async Task<Memory> UpdateData(string app, string mem, long add, string field, bool value, bool clusterized)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            MemoryArea memArea = new MemoryArea();
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    if (!clusterized || config.type == ServerType.eeCACHE)
                    {
                        memory.result = await engine.UpdateData(app, mem, add, field, value);
                    }
                    else
                    {
                        int cluster = Convert.ToInt32((add - 1) / config.clusterSize);
                        // Cluster row as in the string form: add minus cluster times clusterSize.
                        memory.result = await engine.UpdateData(app, $"{mem}§c_{cluster}", add - cluster * config.clusterSize, field, value);
                    }
                    if (memory.result)
                    {
                        // The read-back uses this engine before CloseConnection. It goes to mem by
                        // the anchor address even when the update went to the cluster row.
                        memArea = await ReadCluster(engine, app, mem, await engine.ReadMem(app, mem, add));
                        memory.area = new List<MemoryArea> { memArea };
                    }
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                {
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message}).ToArray(); 
                    }
                }
                else { memory.result = false; }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message}).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Decimal form of the single-field update. The value reaches the engine as a decimal, and
        /// the cache gets the record as the read-back returns it.
        /// </summary>
        public async Task<Memory> UpdateData(string app, string mem, long add, string field, decimal value, bool clusterized)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            MemoryArea memArea = new MemoryArea();
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    if (!clusterized || config.type == ServerType.eeCACHE)
                    {
                        memory.result = await engine.UpdateData(app, mem, add, field, value);
                    }
                    else
                    {
                        int cluster = Convert.ToInt32((add - 1) / config.clusterSize);
                        memory.result = await engine.UpdateData(app, $"{mem}§c_{cluster}", add - cluster * config.clusterSize, field, value);
                    }
                    if (memory.result)
                    {
                        memArea = await ReadCluster(engine, app, mem, await engine.ReadMem(app, mem, add));
                        memory.area = new List<MemoryArea> { memArea };
                    }
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                {
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message}).ToArray();
                    }
                }
                else { memory.result = false; }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message}).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Adds an integer to one field of the record at add, in mem or in its cluster row, then
        /// reads the record back. The addition happens in the engine. Core sees the new value only
        /// through the read-back, so the cache holds the engine's result.
        /// </summary>
        public async Task<Memory> IncreaseDataValue(string app, string mem, long add, string field, int value, bool clusterized)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            MemoryArea memArea = new MemoryArea();
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    if (!clusterized || config.type == ServerType.eeCACHE)
                    {
                        memory.result = await engine.IncreaseDataValue(app, mem, add, field, value);
                    }
                    else
                    {
                        int cluster = Convert.ToInt32((add - 1) / config.clusterSize);
                        // With clusterSize 1000, add 1001 increments row 1 of "{mem}§c_1".
                        memory.result = await engine.IncreaseDataValue(app, $"{mem}§c_{cluster}", add - cluster * config.clusterSize, field, value);
                    }
                    if (memory.result)
                    {
                        memArea = await ReadCluster(engine, app, mem, await engine.ReadMem(app, mem, add));
                        memory.area = new List<MemoryArea> { memArea };
                    }
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                {
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message}).ToArray();
                    }
                }
                else { memory.result = false; }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message}).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Decimal form of the increase, with the same routing, read-back and cache refresh as the
        /// integer form.
        /// </summary>
        public async Task<Memory> IncreaseDataValue(string app, string mem, long add, string field, decimal value, bool clusterized)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            MemoryArea memArea = new MemoryArea();
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    if (!clusterized || config.type == ServerType.eeCACHE) {
                        memory.result = await engine.IncreaseDataValue(app, mem, add, field, value);
                    }
                    else
                    {
                        int cluster = Convert.ToInt32((add - 1) / config.clusterSize);
                        memory.result = await engine.IncreaseDataValue(app, $"{mem}§c_{cluster}", add - cluster * config.clusterSize, field, value);
                    }
                    if (memory.result)
                    {
                        memArea = await ReadCluster(engine, app, mem, await engine.ReadMem(app, mem, add));
                        memory.area = new List<MemoryArea> { memArea };
                    }
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                {
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e)
                    {
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message }).ToArray();
                    }
                }
                else { memory.result = false; }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Changes the id of the record at add. This method takes no clusterized flag: whether a
        /// payload row exists is decided by reading the row at add.
        /// </summary>
        public async Task<Memory> UpdateID(string app, string mem, long add, string id)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            MemoryArea memArea = new MemoryArea();
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    // The id and index updates reach a clustered record's payload row as well.
                    memory.result = await OnCluster(engine, app, mem, add, (m, a) => engine.UpdateID(app, m, a, id));
                    // The record is read again only after every row involved has been updated, so
                    // the cached copy carries the new id.
                    if (memory.result) {
                        memArea = await ReadCluster(engine, app, mem, await engine.ReadMem(app, mem, add));
                        memory.area = new List<MemoryArea> { memArea };
                    }
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message}).ToArray();
                    }
                }
                else { memory.result = false; }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message}).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Changes the index of the record at add. The anchor and its payload row must change
        /// together, because ReadCluster finds the payload by the anchor's index.
        /// </summary>
        public async Task<Memory> UpdateIndex(string app, string mem, long add, string index)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            MemoryArea memArea = new MemoryArea();
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    memory.result = await OnCluster(engine, app, mem, add, (m, a) => engine.UpdateIndex(app, m, a, index));
                    if (memory.result)
                    {
                        // After the read-back the record has a new index. UpdateCache drops the
                        // entry still cached under the old index for this address and stores the
                        // record under the new one.
                        memArea = await ReadCluster(engine, app, mem, await engine.ReadMem(app, mem, add));
                        memory.area = new List<MemoryArea> { memArea };
                    }
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory != null && memory.area != null && memory.area.Count > 0 && memory.area[0].address > 0)
                { 
                    try
                    {
                        (memory.result, var cacheError) = UpdateCache(app, mem, memory.area[0]);
                        if (!memory.result)
                        {
                            memory.errors = memory.errors.Concat(new string[] { "Cache Error: " + cacheError }).ToArray();
                        }
                    }
                    catch (Exception e) 
                    { 
                        memory.errors = memory.errors.Concat(new string[] { "Cache Exception: " + e.Message }).ToArray();
                    }
                }
                else { memory.result = false; }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message}).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Gives every record whose field equals value the same new payload. The change runs on mem
        /// only, with no cluster handling, and the cache is updated in one bulk call through
        /// eeCacheEngine instead of entry by entry.
        /// </summary>
        public async Task<Memory> UpdateAllData(string app, string mem, string field, string value, object data)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            MemoryArea memArea = new MemoryArea();
            try
            {
                ISQLEngine engine = SetEngine(config);
                string normalizedData = config.type == ServerType.Ftp ? Convert.ToBase64String((byte[])data) : NormalizeJSON(data);
                if (engine != null)
                {
                    // Every record whose field equals value gets the same payload.
                    memory.result = await engine.UpdateAllData(app, mem, normalizedData, field, value);
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                // area carries only the new payload. No address or keys are set, since many
                // records may have changed.
                memArea.data = normalizedData;
                memory.area = new List<MemoryArea> { memArea };
                // The cache is changed only after the backend reports success, and only when a
                // cache exists for a backend other than eeCACHE. An exception from this step goes
                // to the generic error, and the result stays true.
                if (memory.result && _eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE)
                {
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    await cache.UpdateAllData(app, mem, normalizedData, field, value);
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message}).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Deletes the whole of mem through OnClusters, so its cluster memories get the same call.
        /// The cache is told to delete only when every one of those backend calls succeeded.
        /// </summary>
        public async Task<Memory> DeleteData(string app, string mem)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    memory.result = await OnClusters(engine, app, mem, m => engine.DeleteData(app, m));
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                // The backend's result stands; with a cache, its copies follow the change.
                if (memory.result && _eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE)
                {
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    await cache.DeleteData(app, mem);
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Deletes the record at add, and OnCluster also deletes its payload row when the row is an
        /// anchor. The cached entry is removed only after both succeed.
        /// </summary>
        public async Task<Memory> DeleteData(string app, string mem, long add)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    memory.result = await OnCluster(engine, app, mem, add, (m, a) => engine.DeleteData(app, m, a));
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory.result && _eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE)
                {
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    await cache.DeleteData(app, mem, add);
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Restores the whole of mem and each of its cluster memories, then the cached copies when
        /// all of that succeeded.
        /// </summary>
        public async Task<Memory> RestoreData(string app, string mem)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    memory.result = await OnClusters(engine, app, mem, m => engine.RestoreData(app, m));
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory.result && _eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE)
                {
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    await cache.RestoreData(app, mem);
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Restores the record at add and, when it is an anchor, its payload row. The cache follows
        /// only on success.
        /// </summary>
        public async Task<Memory> RestoreData(string app, string mem, long add)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    memory.result = await OnCluster(engine, app, mem, add, (m, a) => engine.RestoreData(app, m, a));
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory.result && _eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE)
                {
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    await cache.RestoreData(app, mem, add);
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Erases mem and every cluster memory the engine lists for it, then drops the cached
        /// memory when all of those calls succeeded.
        /// </summary>
        public async Task<Memory> EraseData(string app, string mem)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    memory.result = await OnClusters(engine, app, mem, m => engine.EraseData(app, m));
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory.result && _eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE)
                {
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    await cache.EraseData(app, mem);
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Erases the record at add and, for an anchor, its payload row. If the anchor erase fails,
        /// the payload row is not touched. If the payload erase fails, the result is false and the
        /// cached entry is kept.
        /// </summary>
        public async Task<Memory> EraseData(string app, string mem, long add)
        {
            DateTime dt = DateTime.UtcNow;
            Memory memory = new Memory() { name = mem };
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    memory.result = await OnCluster(engine, app, mem, add, (m, a) => engine.EraseData(app, m, a));
                    memory.errors = engine.GetErrors();
                    await engine.CloseConnection();
                }
                if (memory.result && _eeCache != null && _eeCache.cache != null && config.type != ServerType.eeCACHE)
                {
                    eeCacheEngine cache = new eeCacheEngine(config, _eeCache);
                    await cache.EraseData(app, mem, add);
                }
            }
            catch (Exception ex)
            {
                memory.errors = memory.errors.Concat(new string[] { "Generic Error: " + ex.Message }).ToArray();
            }
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Creates an index on mem only; cluster memories get none here. Any exception gives false,
        /// and no error text is returned.
        /// </summary>
        public async Task<bool> CreateIndex(string app, string mem, string index)
        {
            bool ok = false;
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    ok = await engine.CreateIndex(app, mem, index);
                    await engine.CloseConnection();
                }
            } catch { }
            return ok;
        }

        /// <summary>
        /// Row count of mem as the engine reports it; cluster memories are not added in. Any
        /// failure, or no engine at all, gives 0.
        /// </summary>
        public async Task<long> MemoryCount(string app, string mem)
        {
            long size = 0;
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    size = await engine.GetMemCount(app, mem);
                    await engine.CloseConnection();
                }
            } catch { }
            return size;
        }

        /// <summary>
        /// Count of rows in mem for one id. A failure also gives 0, so 0 does not tell an empty
        /// result apart from an error.
        /// </summary>
        public async Task<long> MemoryCount(string app, string mem, string id)
        {
            long size = 0;
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    size = await engine.GetMemCount(app, mem, id);
                    await engine.CloseConnection();
                }
            } catch { }
            return size;
        }

        /// <summary>
        /// Size of mem from the engine, without its cluster memories. It is 0 when anything fails.
        /// </summary>
        public async Task<long> MemorySize(string app, string mem)
        {
            long size = 0;
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    size = await engine.GetMemSize(app, mem);
                    await engine.CloseConnection();
                }
            } catch { }
            return size; 
        }

        /// <summary>
        /// Names of the application's memories as the engine lists them. OnClusters relies on
        /// cluster memories appearing here as the normalized name followed by "§c_N". An empty
        /// array comes back on failure.
        /// </summary>
        public async Task<string[]> MemoryList(string app)
        {
            string[] list = new string[] { };
            try
            {
                ISQLEngine engine = SetEngine(config);
                if (engine != null)
                {
                    list = await engine.MemoryList(app);
                    await engine.CloseConnection();
                }
            } catch { }
            return list;
        }

        /// <summary>
        /// Builds the result from a cache hit. The cached area is returned as found, the cache
        /// engine's errors replace the list, and the result is true even when errors were logged.
        /// </summary>
        private Memory SetCachedMemory(eeCacheEngine cache, Memory memory, MemoryArea area, DateTime dt)
        {
            memory.area = new List<MemoryArea> { area };
            memory.errors = cache.GetErrors();
            memory.result = true;
            memory.time = (long)(DateTime.UtcNow - dt).TotalMilliseconds;
            return memory;
        }

        /// <summary>
        /// Stores or refreshes one record in the shared cache and returns whether that worked, with
        /// an error message. The reads and updates turn a false into a "Cache Error" entry.
        /// </summary>
        private (bool, string) UpdateCache(string app, string mem, MemoryArea memArea)
        {
            string error = "";
            try
            {
                // No cache, an eeCACHE backend or an FTP backend counts as success without storing
                // anything. This is why FTP reads report success for every record they find.
                if (_eeCache == null || _eeCache.cache == null || config.type == ServerType.eeCACHE || config.type == ServerType.Ftp)
                {
                    return (true, error); 
                }
                // App and memory names are normalized the same way as cache keys: trimmed, quotes
                // doubled, spaces turned into underscores, and lowercased. For example, "My App"
                // becomes "my_app". AddMemoryArea normalizes the names itself, so it gets them as given.
                var (givenApp, givenMem) = (app, mem);
                app = app.Trim().Replace("'", "''").Replace(" ", "_").ToLower();
                mem = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower();

                // The stored copies are read first, so a record another cache instance stored
                // is replaced rather than added again.
                _eeCache.SyncStoredCache(app, mem);
                // The application bucket is made on first use. TryAdd returns false if another
                // caller added it between the check and the add.
                if (!_eeCache.cache.ContainsKey(app))
                {
                    _eeCache.cache.TryAdd(app, new List<cacheMemory>());
                }
                // Memory entries are matched by normalized name, so "Orders" and " orders " share
                // one entry.
                int memIndex = _eeCache.cache[app].FindIndex(c => c.mem == mem);
                if (memIndex >= 0)
                {
                    // A record already cached under the same index is overwritten, and its
                    // registration time is reset. One address has one cached entry: an entry
                    // left under its old index is dropped and the address points at the new one.
                    var datas = _eeCache.cache[app][memIndex].datas;
                    // For example, when the record at address 42 moves from index "a" to "b", the
                    // entry under "a" is removed, "b" gets the record, and indexes maps
                    // "app:mem:42" to "b". The matches are copied to a list first, so no entry is
                    // removed while the query is still reading the dictionary.
                    foreach (var old in datas.Where(d => d.Value.memoryArea.address == memArea.address && d.Key != memArea.index).ToList())
                    {
                        datas.TryRemove(old.Key, out _);
                    }
                    datas[memArea.index] = new MemoryCache()
                    {
                        registration = DateTime.UtcNow,
                        memoryArea = memArea
                    };
                    // The address map is keyed by the normalized app and memory names and the
                    // address, and it is set after the data entry, so it points to an index whose
                    // entry was just stored.
                    _eeCache.indexes[$"{app}:{mem}:{memArea.address}"] = memArea.index;
                }
                else
                {
                    // A memory seen for the first time goes through AddMemoryArea, and a false
                    // from it becomes the "Unable Add Memory Area" error.
                    if (!_eeCache.AddMemoryArea(givenApp, givenMem, memArea)) { return (false, "Unable Add Memory Area"); }
                }
                // ClearCache runs after every successful store, whether the record was overwritten
                // or added.
                _eeCache.ClearCache();
                return (true, error);
            } catch (Exception e) { error = e.Message; }
            return (false, error);
        }

        /// <summary>
        /// Turns the payload into JSON text. A string must parse as a JSON object. Other values are
        /// serialized, and anything that is neither an object nor an array is wrapped, so 5 becomes
        /// {"data":5}. A payload that gives no JSON throws, so the caller fails with that error.
        /// </summary>
        private string NormalizeJSON(object? data)
        {
            string json = "";
            try
            {
                // Text must hold a JSON object. "[1,2]" or "5" given as a string fails in
                // AsObject, even though an array given as a non-string value is accepted below.
                if (data is string)
                {
                    var d = System.Text.Json.Nodes.JsonNode.Parse(data.ToString()!)!.AsObject();
                    // Serializing the parsed object again gives compact text, so {"a" : 1} written
                    // with spaces is stored as {"a":1}.
                    json = System.Text.Json.JsonSerializer.Serialize(d);
                    return json;
                }
                // Values that are not strings are serialized by their runtime type. A null payload
                // becomes "null", which is then wrapped as {"data":null}.
                json = System.Text.Json.JsonSerializer.Serialize(data);
                // Object text and array text are kept as they are: a list of 1 and 2 stays [1,2],
                // while true becomes {"data":true}. A string value never reaches this point.
                if (!json.StartsWith("{") || !json.EndsWith("}"))
                { 
                    if (!json.StartsWith("[") || !json.EndsWith("]"))
                    {
                        json = System.Text.Json.JsonSerializer.Serialize(new { data });
                    }
                }
            } catch (Exception e) { throw new ArgumentException("The data is not JSON: " + e.Message); }
            return json;
        }

        /// <summary>
        /// Turns an anchor into its payload row. When data is exactly "{}", the payload is looked
        /// up by the anchor's index in the cluster memory its address maps to; address 1500 with
        /// clusterSize 1000 reads "{mem}§c_1". Any other row comes back unchanged. Any row holding
        /// exactly "{}" is treated as an anchor, however it was written.
        /// </summary>
        private async Task<MemoryArea> ReadCluster (ISQLEngine engine, string app, string mem, MemoryArea area)
        {
            if (area.data == "{}") // READ CLUSTER
            { 
                long address = area.address;
                int cluster = Convert.ToInt32((area.address - 1) / config.clusterSize);
                area = await engine.ReadMem(app, $"{mem}§c_{cluster}", area.index);
                // The cluster row's local address is replaced by the anchor address, so callers
                // see an address they can pass back to the reads, updates and deletes on mem.
                area.address = address;
            }
            return area;
        }

        /// <summary>
        /// Runs an engine call on the record at add and, when that anchor row holds "{}", on its
        /// cluster row too: "{mem}§c_{cluster}" at add - cluster * clusterSize, as in the
        /// clustered updates. The anchor is read first, because an erase removes it.
        /// </summary>
        private async Task<bool> OnCluster(ISQLEngine engine, string app, string mem, long add, Func<string, long, Task<bool>> call)
        {
            // eeCACHE is never treated as clustered, as in the write paths, so no read is made for
            // it. For other backends the row at add decides.
            bool clustered = config.type != ServerType.eeCACHE && (await engine.ReadMem(app, mem, add)).data == "{}";
            // A failed call on the anchor stops here and leaves the payload row as it was.
            if (!await call(mem, add)) { return false; }
            if (!clustered) { return true; }
            // With clusterSize 1000 and add 2500, the second call gets "{mem}§c_2" and row 500.
            int cluster = Convert.ToInt32((add - 1) / config.clusterSize);
            return await call($"{mem}§c_{cluster}", add - cluster * config.clusterSize);
        }

        /// <summary>
        /// Runs an engine call on the whole memory and then on each of its cluster memories, which
        /// the engine lists under the normalized name as "{mem}§c_N".
        /// </summary>
        private async Task<bool> OnClusters(ISQLEngine engine, string app, string mem, Func<string, Task<bool>> call)
        {
            // A failure on the main memory stops before any cluster memory is touched.
            if (!await call(mem)) { return false; }
            // Built with the same normalization as the cache keys, because the listed names are
            // compared in that form; "My Mem" gives the prefix "my_mem§c_".
            string prefix = mem.Trim().Replace("'", "''").Replace(" ", "_").ToLower() + "§c_";
            bool result = true;
            foreach (string name in (await engine.MemoryList(app)).Where(n => n.StartsWith(prefix)))
            {
                // The call gets the caller's mem name with the listed suffix, so "my_mem§c_3"
                // becomes "My Mem§c_3". The call is made before it is combined with result, so
                // later clusters still run after one fails, and any failure makes the total false.
                result = await call(mem + "§c_" + name[prefix.Length..]) && result;
            }
            return result;
        }
    }
}
