using System.Collections.Concurrent;
using System.Collections.Generic;

namespace evleDor
{
    public interface IeeCACHE
    {
        int expiration { get; set; }
        int capacity { get; set; }
        int size { get; set; }
        ConcurrentDictionary<string, List<cacheMemory>> cache { get; set; }
        ConcurrentDictionary<string, string> indexes { get; set; }
        void SyncStoredCache(string app, string mem);
        void WriteStoredCache(string app, List<cacheMemory> datas);
        bool AddMemoryArea(string app, string mem, MemoryArea memArea);
        void ClearCache();
    }
}
