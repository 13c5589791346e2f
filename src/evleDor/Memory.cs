/*
 * Keeps named groups of memory records for each app in concurrent dictionaries, and mirrors each
 * app's groups into a memory-mapped file under the common application data folder so other
 * processes see the same records. AddMemoryArea normalises the app and group names, takes the
 * app's lock, reloads the stored copy, picks an address, registers it in indexes under
 * "app:mem:address" and writes the whole app back. Locking has two levels: a per-app monitor
 * shared by every instance in the process, then a byte-range lock on a lock file shared across
 * processes. Nested calls on one thread reuse the outer lock. ClearCache drops records older than
 * expiration seconds and rewrites each app's stored copy.
 */
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Text.Json;

namespace evleDor
{
    /// <summary>
    /// A plain result shape holding a name, a list of areas, errors and a success flag; nothing in
    /// this file fills or reads it.
    /// </summary>
    public class Memory
    {
        public string name { get; set; } = "";

        public DateTime date { get; set; } = DateTime.UtcNow;

        public List<MemoryArea> area { get; set; } = new List<MemoryArea>();

        public long time { get; set; }

        public string[] errors { get; set; } = Array.Empty<string>();

        public bool result { get; set; }
    }

    public class MemoryArea
    {
        public long address { get; set; }

        /// <summary>
        /// Unset dates default to 1970-01-01 rather than DateTime.MinValue.
        /// </summary>
        public DateTime date { get; set; } = new DateTime(1970, 1, 1);

        public string data { get; set; } = "";

        public DateTime create { get; set; } = new DateTime(1970, 1, 1);

        public DateTime modify { get; set; } = new DateTime(1970, 1, 1);

        public DateTime delete { get; set; } = new DateTime(1970, 1, 1);

        public string id { get; set; }

        /// <summary>
        /// The key of the record inside its group's dictionary; AddMemoryArea refuses a second
        /// record with the same index in the same group.
        /// </summary>
        public string index { get; set; }

        public long reference { get; set; } = 0;

        public bool deleted { get; set; } = false;
    }

    /// <summary>
    /// Wraps a record with the UTC time it was added, which ClearCache compares against expiration.
    /// </summary>
    public class MemoryCache
    {
        public DateTime registration { get; set; } = DateTime.UtcNow;
        public MemoryArea memoryArea { get; set; } = new MemoryArea();
    }

    /// <summary>
    /// One group of one app: the group name and its records keyed by index, serialised as a whole
    /// into the app's stored JSON.
    /// </summary>
    public record cacheMemory(string mem, ConcurrentDictionary<string, MemoryCache> datas);

    public class eeCACHE : IeeCACHE, IDisposable
    {
        public eeCACHE()
        {
            Directory.CreateDirectory(basePath);
        }

        /// <summary>
        /// The finalizer runs the same Dispose, so the mapped files and lock streams are closed
        /// even if Dispose is never called.
        /// </summary>
        ~eeCACHE()
        {
            Dispose();
        }

        public void Dispose()
        {
            foreach (var mmf in _store.Values)
            {
                mmf.Dispose();
            }

            foreach (var lck in _locks.Values)
            {
                lck.Dispose();
            }
        }

        /// <summary>
        /// Seconds a record stays before ClearCache removes it.
        /// </summary>
        public int expiration { get; set; } = 300;

        /// <summary>
        /// Maximum number of groups written per app; WriteStoredCache keeps only the last ones in
        /// the list.
        /// </summary>
        public int size { get; set; } = 100;

        /// <summary>
        /// Size in bytes of each mapped file and of the read buffer, including the 4-byte length
        /// prefix.
        /// </summary>
        public int capacity { get; set; } = 1048576;

        /// <summary>
        /// Maps "app:mem:address" to a record index, so one address in a group can belong to only
        /// one record.
        /// </summary>
        public ConcurrentDictionary<string, string> indexes { get; set; } = new ConcurrentDictionary<string, string>();

        private readonly string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "evleDor");

        private readonly ConcurrentDictionary<string, FileStream> _locks = new ConcurrentDictionary<string, FileStream>();

        /// <summary>
        /// Static, so every instance in the process contends on the same per-app monitor, while the
        /// lock streams and mapped files are per instance.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> _gates = new ConcurrentDictionary<string, object>();

        private readonly ConcurrentDictionary<string, MemoryMappedFile> _store = new ConcurrentDictionary<string, MemoryMappedFile>();

        private ConcurrentDictionary<string, List<cacheMemory>> _cache = new ConcurrentDictionary<string, List<cacheMemory>>();

        public ConcurrentDictionary<string, List<cacheMemory>> cache
        {
            get { return _cache; }
            // Assigning a new dictionary immediately prunes expired records from it and rewrites
            // each app's stored copy.
            set
            {
                _cache = value; ClearCache();
            }
        }

        public bool AddMemoryArea(string app, string mem, MemoryArea memArea)
        {
            FileStream? held = null;
            try
            {
                if (string.IsNullOrEmpty(app) || string.IsNullOrEmpty(mem))
                {
                    return false;
                }

                // Names are trimmed, single quotes doubled, spaces turned into underscores and
                // lowercased, so " My App " becomes "my_app" and names the files my_app.cache and
                // my_app.cache.lock.
                app = app.Trim().Replace($"'", $"''").Replace(" ", "_").ToLower();

                mem = mem.Trim().Replace($"'", $"''").Replace(" ", "_").ToLower();

                // The lock is held from the read of the stored copies to the write, so another
                // thread or process cannot pick the same address in between.
                held = AcquireLock(app);

                // Replaces this instance's list for the app with the stored one when the stored
                // one is non-empty, so records added by other processes count when the next
                // address is chosen.
                SyncStoredCache(app, mem);

                if (!cache.ContainsKey(app))
                {
                    cache.TryAdd(app, new List<cacheMemory>());
                }

                var memIndex = cache[app].FindIndex(c => c.mem == mem);

                if (memIndex < 0)
                {
                    cache[app].Add(new cacheMemory(mem, new ConcurrentDictionary<string, MemoryCache>()));

                    memIndex = cache[app].FindIndex(c => c.mem == mem);

                    // The first record of a new group gets address 1 when none was given.
                    if (memArea.address == 0)
                    {
                        memArea.address = 1;
                    }

                    // A taken address makes the call fail rather than move the record to another
                    // address.
                    if (!indexes.TryAdd($"{app}:{mem}:{memArea.address}", memArea.index))
                    {
                        return false;
                    }

                    if (!cache[app][memIndex].datas.TryAdd(memArea.index, new MemoryCache { registration = DateTime.UtcNow, memoryArea = memArea }))
                    {
                        return false;
                    }

                    WriteStoredCache(app, cache[app]);

                    return true;
                }
                else
                {
                    if (cache[app][memIndex].datas.ContainsKey(memArea.index))
                    {
                        return false;
                    }

                    // Finds the record with the highest address in the group; it is null for an
                    // empty group.
                    var lastMem = cache[app][memIndex].datas.OrderBy(d => d.Value.memoryArea.address).LastOrDefault().Value;

                    if (memArea.address == 0)
                    {
                        if (lastMem == null || lastMem.memoryArea == null || lastMem.memoryArea.address == 0)
                        {
                            memArea.address = 1;
                        }
                        else
                        {
                            // A record added without an address follows the highest one: with
                            // addresses 1, 2 and 5 in use, the new record gets 6.
                            memArea.address = lastMem.memoryArea.address + 1;
                        }
                    }

                    if (!indexes.TryAdd($"{app}:{mem}:{memArea.address}", memArea.index))
                    {
                        return false;
                    }

                    if (!cache[app][memIndex].datas.TryAdd(memArea.index, new MemoryCache { registration = DateTime.UtcNow, memoryArea = memArea }))
                    {
                        return false;
                    }

                    WriteStoredCache(app, cache[app]);

                    return true;
                }
            }
            catch
            {
                // A record that could not be added or stored leaves its address free.
                indexes.TryRemove(new KeyValuePair<string, string>($"{app}:{mem}:{memArea.address}", memArea.index));
                return false;
            }
            finally
            {
                ReleaseLock(app, held);
            }
        }

        public void ClearCache()
        {
            try
            {
                if (_cache == null)
                {
                    return;
                }

                // One timestamp is used for the whole pass, so every record is judged against the
                // same moment.
                var date = DateTime.UtcNow;

                foreach (var app in _cache)
                {
                    foreach (var memCache in app.Value)
                    {
                        foreach (var memoryCache in memCache.datas.Values)
                        {
                            var memIndex = _cache[app.Key].FindIndex(c => c.mem == memCache.mem);

                            // A record survives while registration plus expiration is at or after
                            // now: registered at 12:00:00 with 300 seconds, it stays through
                            // 12:05:00 and is removed after that.
                            if (!(memoryCache.registration.AddSeconds(expiration) >= date))
                            {
                                if (_cache[app.Key][memIndex].datas.TryRemove(memoryCache.memoryArea.index, out MemoryCache? _))
                                {
                                    // The address entry is only freed when this pass actually
                                    // removed the record.
                                    indexes.TryRemove($"{app.Key}:{memCache.mem}:{memoryCache.memoryArea.address}", out string? _);
                                }
                            }
                        }
                    }

                    // Each app is written back after its pass; an exception from one write ends
                    // the loop, and later apps are neither pruned nor written.
                    WriteStoredCache(app.Key, cache[app.Key]);
                }
            }
            catch
            {
            }
        }

        public void SyncStoredCache(string app, string mem)
        {
            // When called from AddMemoryArea this thread already holds the gate, so this returns
            // null and the finally below releases nothing, leaving the outer lock in place.
            var held = AcquireLock(app);
            try
            {
                var stored = ReadStoredCache(app);

                if (stored.Count > 0)
                {
                    cache[app] = stored;

                    foreach (var cachedMem in cache[app])
                    {
                        foreach (var cachedArea in cachedMem.datas)
                        {
                            // Existing index entries are kept; TryAdd only fills in addresses that
                            // are not yet registered.
                            indexes.TryAdd($"{app}:{cachedMem.mem}:{cachedArea.Value.memoryArea.address}", cachedArea.Key);
                        }
                    }
                }
            }
            finally
            {
                ReleaseLock(app, held);
            }
        }

        public void WriteStoredCache(string app, List<cacheMemory> datas)
        {
            // Trimming affects only what is written, not the list the caller passed in.
            if (datas.Count > size)
            {
                datas = datas.TakeLast(size).ToList();
            }

            var json = JsonSerializer.Serialize(datas);

            var bytes = Encoding.UTF8.GetBytes(json);

            // A payload larger than capacity is not written: the previously stored contents stay
            // as they were, and the caller gets the error.
            if (bytes.Length > capacity)
            {
                throw new InvalidOperationException($"The cache of {app} is larger than its capacity of {capacity} bytes.");
            }

            var held = AcquireLock(app);

            try
            {
                // The view spans the 4-byte length and the payload; bytes from an older, longer
                // payload stay in the file, but the length prefix keeps them from being read.
                using var store = GetStoredMemory(app).CreateViewAccessor(0, 4 + bytes.Length);

                // Stored layout: a 32-bit byte count at offset 0, then UTF-8 JSON from offset 4.
                store.Write(0, bytes.Length);

                store.WriteArray(4, bytes, 0, bytes.Length);
            }
            finally
            {
                ReleaseLock(app, held);
            }
        }

        private List<cacheMemory> ReadStoredCache(string app)
        {
            try
            {
                using var store = GetStoredMemory(app).CreateViewAccessor();

                var bytes = new byte[capacity];

                var length = store.ReadInt32(0);

                // A count of zero marks a new, still-empty file; a count that would run past the
                // mapped size is treated the same way, so with capacity 1048576 the largest
                // payload read is 1048572 bytes.
                if (length <= 0 || length > capacity - 4)
                {
                    return new List<cacheMemory>();
                }

                var readLength = store.ReadArray(4, bytes, 0, length);

                // Trailing NUL characters are dropped before parsing.
                var json = Encoding.UTF8.GetString(bytes, 0, readLength).TrimEnd('\0');

                if (string.IsNullOrWhiteSpace(json))
                {
                    return new List<cacheMemory>();
                }

                return JsonSerializer.Deserialize<List<cacheMemory>>(json) ?? new List<cacheMemory>();
            }
            catch (Exception ex)
            {
                // A stored copy that cannot be read is not taken for an empty one, which the next
                // write would put in its place.
                throw new IOException($"The stored cache of {app} cannot be read: {ex.Message}", ex);
            }
        }

        private MemoryMappedFile GetStoredMemory(string app)
        {
            return _store.GetOrAdd(app, id =>
            {
                // FileShare.ReadWrite lets other processes open the same file, so they share the
                // mapping.
                var stream = new FileStream(
                    Path.Combine(basePath, id + ".cache"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);

                // Mapping with capacity grows a smaller file to that size, and passing false hands
                // the stream to the mapped file, so disposing the mapping closes the file.
                return MemoryMappedFile.CreateFromFile(stream, null, capacity,
                    MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
            });
        }

        /// <summary>
        /// Takes the app's gate, shared by the threads of this process, and then the lock file,
        /// shared with other processes. A thread that holds the gate already gets null, and the
        /// call that took it releases it.
        /// </summary>
        private FileStream AcquireLock(string app)
        {
            var gate = _gates.GetOrAdd(app, _ => new object());
            // Monitor is re-entrant, but the check stops a nested call from taking the file lock a
            // second time.
            if (Monitor.IsEntered(gate))
            {
                return null;
            }

            try
            {
                Monitor.Enter(gate);

                var @lock = _locks.GetOrAdd(app, id =>
                {
                    return new FileStream(
                        Path.Combine(basePath, id + ".cache.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                });

                // Locking the first byte of a separate lock file serialises writers across
                // processes; Lock throws while another process holds the region, and is tried
                // again until that process lets it go.
                while (true)
                {
                    try
                    {
                        @lock.Lock(0, 1);

                        return @lock;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(1);
                    }
                }
            }
            catch
            {
                // If opening or locking the file throws anything other than the retried
                // IOException, the gate is let go and null is returned, so the caller then
                // proceeds without either lock.
                if (Monitor.IsEntered(gate))
                {
                    Monitor.Exit(gate);
                }
            }

            return null;
        }

        /// <summary>
        /// Releases what AcquireLock took. Null means that call took nothing (an outer call holds the
        /// lock, or it could not be had), so nothing is released.
        /// </summary>
        private void ReleaseLock(string app, FileStream? held)
        {
            if (held == null)
            {
                return;
            }

            try
            {
                held.Unlock(0, 1);
            }
            finally
            {
                // The gate is exited in finally, so it is released even if Unlock throws.
                Monitor.Exit(_gates[app]);
            }
        }
    }
}
