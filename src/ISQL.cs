using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace evleDor.Engines
{
    public interface ISQLEngine
    {
        Task<bool> CheckDBExist(string appName);
        Task<bool> DeleteData(string app, string mem, long add);
        Task<bool> DeleteData(string app, string mem);
        Task<bool> DeleteData(string app, string mem, string field, string value);
        Task<bool> EraseData(string app, string mem, long add);
        Task<bool> EraseData(string app, string mem);
        Task<bool> EraseData(string app, string mem, string field, string value);
        Task<bool> IncreaseDataValue(string app, string mem, long add, string field, int value);
        Task<bool> IncreaseDataValue(string app, string mem, long add, string field, decimal value);
        Task<bool> UpdateAllData(string app, string mem, string data, string field, string value);
        Task<bool> UpdateData(string app, string mem, long add, string data);
        Task<bool> UpdateData(string app, string mem, long add, string field, string value);
        Task<bool> UpdateData(string app, string mem, long add, string field, bool value);
        Task<bool> UpdateData(string app, string mem, long add, string field, decimal value);
        Task<bool> UpdateID(string app, string mem, long add, string id);
        Task<bool> UpdateIndex(string app, string mem, long add, string index);
        Task<bool> CloseConnection();
        Task<bool> CreateApplication(string name);
        Task<bool> CreateIndex(string app, string mem, string index);
        Task<bool> CreateMemory(string appName, string memName);
        Task<bool> RestoreData(string app, string mem);
        Task<bool> RestoreData(string app, string mem, long add);
        Task<bool> CheckMemExist(string appName, string memName);
        Task<MemoryArea> ReadMem(string app, string mem, string index);
        Task<MemoryArea> ReadMem(string app, string mem, string id, string field, string value, Order order, bool deleted);
        Task<MemoryArea> ReadMem(string app, string mem, string id, Order order, bool deleted);
        Task<MemoryArea> ReadMem(string app, string mem, long reference, string field, string value, Order order, bool deleted);
        Task<MemoryArea> ReadMem(string app, string mem, long reference, string id, Order order, bool deleted);
        Task<MemoryArea> ReadMem(string app, string mem, long reference, Order order, bool deleted);
        Task<MemoryArea> ReadMem(string app, string mem, long add);
        Task<MemoryArea> ReadMem(string app, string mem, string field, string value, Order order, bool deleted);
        Task<MemoryArea> ReadMem(string app, string mem, string index, string id, long reference);
        Task<MemoryArea> ReadMem(string app, string mem, string index, string id);
        Task<MemoryArea> ReadMem(string app, string mem, string index, long reference);
        Task<MemoryArea> ReadMem(string app, string mem, Order order, bool deleted = false);
        Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, string field, string value, Order order, bool deleted, int page, int entries);
        Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, long reference, Order order, bool deleted, int page, int entries);
        Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, DateTime s, DateTime e, Order order, bool deleted, int page, int entries);
        Task<List<MemoryArea>> ReadAllMem(string app, string mem, string id, Order order, bool deleted, int page, int entries);
        Task<List<MemoryArea>> ReadAllMem(string app, string mem, long reference, DateTime s, DateTime e, Order order, bool deleted, int page, int entries);
        Task<List<MemoryArea>> ReadAllMem(string app, string mem, long reference, Order order, bool deleted, int page, int entries);
        Task<List<MemoryArea>> ReadAllMem(string app, string mem, string field, string value, DateTime s, DateTime e, Order order, bool deleted, int page, int entries);
        Task<List<MemoryArea>> ReadAllMem(string app, string mem, string field, string value, Order order, bool deleted, int page, int entries);
        Task<List<MemoryArea>> ReadAllMem(string app, string mem, DateTime s, DateTime e, Order order, bool deleted, int page, int entries);
        Task<List<MemoryArea>> ReadAllMem(string app, string mem, Order order, bool deleted, int page, int entries);
        Task<long> GetLastInsertID(string app, string mem);
        Task<long> GetMemCount(string app, string mem);
        Task<long> GetMemCount(string app, string mem, string id);
        Task<long> GetMemSize(string app, string mem);
        Task<(bool, long)> InsertData(string app, string mem, string id, string index, long reference, DateTime date, string data);
        string[] GetErrors();
        Task<string[]> MemoryList(string app);
    }
}
