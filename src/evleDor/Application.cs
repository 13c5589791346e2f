using System;
using System.Threading.Tasks;

namespace evleDor;

/// <summary>
/// This is the main class that controls the evleDor memory.
/// </summary>
public class Application : IDisposable
{
    /// <summary>
    /// Reference to a Core class that handles all the data management
    /// </summary>
    readonly Core core;

    /// <summary>
    /// Creates a new instanceof the Application class
    /// </summary>
    /// <param name="config">Sets the default configuration of the memory.</param>
    /// <param name="cache">Sets an intance to a class that handles cache.</param>
    public Application(Config config, IeeCACHE cache = null)
    {
        core = new Core(config, cache);
    }

    /// <summary>
    /// Terminates the instance of the class.
    /// </summary>
    ~Application() => Dispose();

    /// <summary>
    /// Implementation for the IDisposable.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Writes data into memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="data">An object containing the data to be wrote in memory.</param>
    /// <param name="reference">An optional argument to store a reference of the data being wrote. This can be used to track one or several entities into the dataset.</param>
    /// <param name="clusterized">Specifies if the memory will be splitted into several files.</param>
    /// <returns>Returns a Memory class containing the all the information about the current state of the entity in the dataset.</returns>
    public async Task<Memory> WriteData(string application, string memory, object data, long reference = 0, bool clusterized = false)
        => await core.WriteData(application, memory, Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), reference, DateTime.UtcNow, data, clusterized);

    /// <summary>
    /// Writes data into memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="id">An ID to be stored engaged with the data. This id can be used to store different versions of the same entity into the dataset.</param>
    /// <param name="data">An object containing the data to be wrote in memory.</param>
    /// <param name="reference">An optional argument to store a reference of the data being wrote. This can be used to track one or several entities into the dataset.</param>
    /// <param name="clusterized">Specifies if the memory will be splitted into several files.</param>
    /// <returns>Returns a Memory class containing the all the information about the current state of the entity in the dataset.</returns>
    public async Task<Memory> WriteData(string application, string memory, string id, object data, long reference = 0, bool clusterized = false)
        => await core.WriteData(application, memory, id, Guid.NewGuid().ToString(), reference, DateTime.UtcNow, data, clusterized);

    /// <summary>
    /// Writes data into memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="date">The date of when the entity was captured.</param>
    /// <param name="data">An object containing the data to be wrote in memory.</param>
    /// <param name="reference">An optional argument to store a reference of the data being wrote. This can be used to track one or several entities into the dataset.</param>
    /// <param name="clusterized">Specifies if the memory will be splitted into several files.</param>
    /// <returns>Returns a Memory class containing the all the information about the current state of the entity in the dataset.</returns>
    public async Task<Memory> WriteData(string application, string memory, DateTime date, object data, long reference = 0, bool clusterized = false)
        => await core.WriteData(application, memory, Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), reference, date, data, clusterized);

    /// <summary>
    /// Writes data into memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="id">An ID to be stored engaged with the data. This id can be used to store different versions of the same entity into the dataset.</param>
    /// <param name="date">The date of when the entity was captured.</param>
    /// <param name="data">An object containing the data to be wrote in memory.</param>
    /// <param name="reference">An optional argument to store a reference of the data being wrote. This can be used to track one or several entities into the dataset.</param>
    /// <param name="clusterized">Specifies if the memory will be splitted into several files.</param>
    /// <returns>Returns a Memory class containing the all the information about the current state of the entity in the dataset.</returns>
    public async Task<Memory> WriteData(string application, string memory, string id, DateTime date, object data, long reference = 0, bool clusterized = false)
        => await core.WriteData(application, memory, id, Guid.NewGuid().ToString(), reference, date, data, clusterized);

    /// <summary>
    /// Writes data into memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="id">An ID to be stored engaged with the data. This id can be used to store different versions of the same entity into the dataset.</param>
    /// <param name="index">The index of the entry on the database</param>
    /// <param name="data">An object containing the data to be wrote in memory.</param>
    /// <param name="reference">An optional argument to store a reference of the data being wrote. This can be used to track one or several entities into the dataset.</param>
    /// <param name="clusterized">Specifies if the memory will be splitted into several files.</param>
    /// <returns>Returns a Memory class containing the all the information about the current state of the entity in the dataset.</returns>
    public async Task<Memory> WriteData(string application, string memory, string id, string index, object data, long reference = 0, bool clusterized = false)
        => await core.WriteData(application, memory, id, index, reference, DateTime.UtcNow, data, clusterized);

    /// <summary>
    /// Writes data into memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="id">An ID to be stored engaged with the data. This id can be used to store different versions of the same entity into the dataset.</param>
    /// <param name="index">The index of the entry on the database</param>
    /// <param name="date">The date of when the entity was captured.</param>
    /// <param name="data">An object containing the data to be wrote in memory.</param>
    /// <param name="reference">An optional argument to store a reference of the data being wrote. This can be used to track one or several entities into the dataset.</param>
    /// <param name="clusterized">Specifies if the memory will be splitted into several files.</param>
    /// <returns>Returns a Memory class containing the all the information about the current state of the entity in the dataset.</returns>
    public async Task<Memory> WriteData(string application, string memory, string id, string index, DateTime date, object data, long reference = 0, bool clusterized = false)
        => await core.WriteData(application, memory, id, index, reference, date, data, clusterized);

    /// <summary>
    /// Reads data from memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <returns>Returns a memory class containing all entities that matches the search criteria.</returns>
    public async Task<Memory> ReadData(string application, string memory, Order order = Order.DESC, bool deleted = false)
        => await core.ReadData(application, memory, order, deleted);

    /// <summary>
    /// Reads data from memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="address">The address on the memory of the entry searched.</param>
    /// <returns>Returns a memory class containing all entities that matches the search criteria.</returns>
    public async Task<Memory> ReadData(string application, string memory, long address)
        => await core.ReadData(application, memory, address);

    /// <summary>
    /// Reads data from memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="index">The index entity being searched.</param>
    /// <returns>Returns a memory class containing the requested entity.</returns>
    public async Task<Memory> ReadIndexData(string application, string memory, string index)
        => await core.ReadData(application, memory, index);

    /// <summary>
    /// Reads data from memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="id">The of the data being searched.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <returns>Returns a memory class containing all entities that matches the search criteria.</returns>
    public async Task<Memory> ReadData(string application, string memory, string id, Order order = Order.DESC, bool deleted = false)
        => await core.ReadData(application, memory, id, order, deleted);

    /// <summary>
    /// Reads data from memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="index">The index entity being searched.</param>
    /// <param name="id">The of the data being searched.</param>
    /// <returns>Returns a memory class containing the requested entity.</returns>
    public async Task<Memory> ReadData(string application, string memory, string index, string id)
        => await core.ReadData(application, memory, index, id);

    /// <summary>
    /// Reads data from memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="field">The name of the data structure between the entities.</param>
    /// <param name="value">The value of the data structure between the entities.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <returns>Returns a memory class containing all entities that matches the search criteria.</returns>
    public async Task<Memory> ReadData(string application, string memory, string field, string value, Order order = Order.DESC, bool deleted = false)
        => await core.ReadData(application, memory, field, value, order, deleted);

    /// <summary>
    /// Reads data from memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="reference">An optional argument to store a reference of the data being wrote. This can be used to track one or several entities into the dataset.</param>
    /// <param name="field">The name of the data structure between the entities.</param>
    /// <param name="value">The value of the data structure between the entities.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <returns>Returns a memory class containing all entities that matches the search criteria.</returns>
    public async Task<Memory> ReadData(string application, string memory, long reference, string field, string value, Order order = Order.DESC, bool deleted = false)
        => await core.ReadData(application, memory, reference, field, value, order, deleted);
        
    /// <summary>
    /// Reads data from memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="id">The of the data being searched.</param>
    /// <param name="field">The name of the data structure between the entities.</param>
    /// <param name="value">The value of the data structure between the entities.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <returns>Returns a memory class containing all entities that matches the search criteria.</returns>
    public async Task<Memory> ReadData(string application, string memory, string id, string field, string value, Order order = Order.DESC, bool deleted = false)
        => await core.ReadData(application, memory, id, field, value, order, deleted);

    /// <summary>
    /// Reads data from memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="reference">An optional argument to store a reference of the data being wrote. This can be used to track one or several entities into the dataset.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <returns>Returns a memory class containing all entities that matches the search criteria.</returns>
    public async Task<Memory> ReadRefData(string application, string memory, long reference, Order order = Order.DESC, bool deleted = false)
        => await core.ReadData(application, memory, reference, order, deleted);

    /// <summary>
    /// Reads data from memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="reference">An optional argument to store a reference of the data being wrote. This can be used to track one or several entities into the dataset.</param>
    /// <param name="index">The index entity being searched.</param>
    /// <returns>Returns a memory class containing the requested entity.</returns>
    public async Task<Memory> ReadRefData(string application, string memory, long reference, string index)
        => await core.ReadData(application, memory, index, reference);

    /// <summary>
    /// Reads data from memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="reference">An optional argument to store a reference of the data being wrote. This can be used to track one or several entities into the dataset.</param>
    /// <param name="id">The of the data being searched.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <returns>Returns a memory class containing all entities that matches the search criteria.</returns>
    public async Task<Memory> ReadRefData(string application, string memory, long reference, string id, Order order = Order.DESC, bool deleted = false)
        => await core.ReadData(application, memory, reference, id, order, deleted);

    /// <summary>
    /// Reads data from memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="reference">An optional argument to store a reference of the data being wrote. This can be used to track one or several entities into the dataset.</param>
    /// <param name="index">The index entity being searched.</param>
    /// <param name="id">The of the data being searched.</param>
    /// <returns>Returns a memory class containing the requested entity.</returns>
    public async Task<Memory> ReadRefData(string application, string memory, long reference, string index, string id)
        => await core.ReadData(application, memory, index, id, reference);

    /// <summary>
    /// Reads data from memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <param name="page">Defines the page of the results being exported.</param>
    /// <param name="entries">Defines the max numbers of entries per result.</param>
    /// <returns>Returns a Memory class that will contain all entries of the search.</returns>
    public async Task<Memory> ReadAllData(string application, string memory, Order order = Order.ASC, bool deleted = false, int page = 0, int entries = 0)
        => await core.ReadAllData(application, memory, order, deleted, page, entries);
            
    /// <summary>
    /// Reads data from memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="reference">An optional argument to store a reference of the data being wrote. This can be used to track one or several entities into the dataset.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <param name="page">Defines the page of the results being exported.</param>
    /// <param name="entries">Defines the max numbers of entries per result.</param>
    /// <returns>Returns a Memory class that will contain all entries of the search.</returns>
    public async Task<Memory> ReadAllData(string application, string memory, long reference, Order order = Order.ASC, bool deleted = false, int page = 0, int entries = 0)
        => await core.ReadAllData(application, memory, reference, order, deleted, page, entries);

    /// <summary>
    /// Reads data from memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="id">The of the data being searched.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <param name="page">Defines the page of the results being exported.</param>
    /// <param name="entries">Defines the max numbers of entries per result.</param>
    /// <returns>Returns a Memory class that will contain all entries of the search.</returns>
    public async Task<Memory> ReadAllData(string application, string memory, string id, Order order = Order.ASC, bool deleted = false, int page = 0, int entries = 0)
        => await core.ReadAllData(application, memory, id, order, deleted, page, entries);

    /// <summary>
    /// Reads data from memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="id">The of the data being searched.</param>
    /// <param name="reference">An optional argument to store a reference of the data being wrote. This can be used to track one or several entities into the dataset.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <param name="page">Defines the page of the results being exported.</param>
    /// <param name="entries">Defines the max numbers of entries per result.</param>
    /// <returns>Returns a Memory class that will contain all entries of the search.</returns>
    public async Task<Memory> ReadAllData(string application, string memory, string id, long reference, Order order = Order.ASC, bool deleted = false, int page = 0, int entries = 0)
        => await core.ReadAllData(application, memory, id, reference, order, deleted, page, entries);

    /// <summary>
    /// Reads data from memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="field">The name of the data structure between the entities.</param>
    /// <param name="value">The value of the data structure between the entities.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <param name="page">Defines the page of the results being exported.</param>
    /// <param name="entries">Defines the max numbers of entries per result.</param>
    /// <returns>Returns a Memory class that will contain all entries of the search.</returns>
    public async Task<Memory> ReadAllData(string application, string memory, string field, string value, Order order = Order.ASC, bool deleted = false, int page = 0, int entries = 0)
        => await core.ReadAllData(application, memory, field, value, order, deleted, page, entries);

    /// <summary>
    /// Reads data from memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="id">The of the data being searched.</param>
    /// <param name="field">The name of the data structure between the entities.</param>
    /// <param name="value">The value of the data structure between the entities.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <param name="page">Defines the page of the results being exported.</param>
    /// <param name="entries">Defines the max numbers of entries per result.</param>
    /// <returns>Returns a Memory class that will contain all entries of the search.</returns>
    public async Task<Memory> ReadAllData(string application, string memory, string id, string field, string value, Order order = Order.ASC, bool deleted = false, int page = 0, int entries = 0)
        => await core.ReadAllData(application, memory, id, field, value, order, deleted, page, entries);

    /// <summary>
    /// Reads data from memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="start">The lower limit of the date reference for the search.</param>
    /// <param name="end">The higher limit of the date reference for the search.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <param name="page">Defines the page of the results being exported.</param>
    /// <param name="entries">Defines the max numbers of entries per result.</param>
    /// <returns>Returns a Memory class that will contain all entries of the search.</returns>
    public async Task<Memory> ReadAllData(string application, string memory, DateTime start, DateTime end, Order order = Order.ASC, bool deleted = false, int page = 0, int entries = 0)
        => await core.ReadAllData(application, memory, start, end, order, deleted, page, entries);

    /// <summary>
    /// Reads data from memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="reference">An optional argument to store a reference of the data being wrote. This can be used to track one or several entities into the dataset.</param>
    /// <param name="start">The lower limit of the date reference for the search.</param>
    /// <param name="end">The higher limit of the date reference for the search.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <param name="page">Defines the page of the results being exported.</param>
    /// <param name="entries">Defines the max numbers of entries per result.</param>
    /// <returns>Returns a Memory class that will contain all entries of the search.</returns>
    public async Task<Memory> ReadAllData(string application, string memory, long reference, DateTime start, DateTime end, Order order = Order.ASC, bool deleted = false, int page = 0, int entries = 0)
        => await core.ReadAllData(application, memory, reference, start, end, order, deleted, page, entries);

    /// <summary>
    /// Reads data from memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="id">The of the data being searched.</param>
    /// <param name="start">The lower limit of the date reference for the search.</param>
    /// <param name="end">The higher limit of the date reference for the search.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <param name="page">Defines the page of the results being exported.</param>
    /// <param name="entries">Defines the max numbers of entries per result.</param>
    /// <returns>Returns a Memory class that will contain all entries of the search.</returns>
    public async Task<Memory> ReadAllData(string application, string memory, string id, DateTime start, DateTime end, Order order = Order.ASC, bool deleted = false, int page = 0, int entries = 0)
        => await core.ReadAllData(application, memory, id, start, end, order, deleted, page, entries);

    /// <summary>
    /// Reads data from memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="field">The name of the data structure between the entities.</param>
    /// <param name="value">The value of the data structure between the entities.</param>
    /// <param name="start">The lower limit of the date reference for the search.</param>
    /// <param name="end">The higher limit of the date reference for the search.</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="deleted">Specifies if a deleted entry can be included in the result.</param>
    /// <param name="page">Defines the page of the results being exported.</param>
    /// <param name="entries">Defines the max numbers of entries per result.</param>
    /// <returns>Returns a Memory class that will contain all entries of the search.</returns>
    public async Task<Memory> ReadAllData(string application, string memory, string field, string value, DateTime start, DateTime end, Order order = Order.ASC, bool deleted = false, int page = 0, int entries = 0)
        => await core.ReadAllData(application, memory, field, value, start, end, order, deleted, page, entries);

    /// <summary>
    /// Updates data from an entry of the memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="address">The address of the entry wanted to be updated</param>
    /// <param name="data">The whole object is required to update the data of the entry when the update is full objects</param>
    /// <param name="clusterized">Specifies if the memory will be splitted into several files.</param>
    /// <returns>Returns a memory class containing the updated entity.</returns>
    public async Task<Memory> UpdateData(string application, string memory, long address, object data, bool clusterized = false)
        => await core.UpdateData(application, memory, address, data, clusterized);

    /// <summary>
    /// Updates value from an entry of the memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="address">The address of the entry id wanted to be updated</param>
    /// <param name="field">The name of the data structure between the entities.</param>
    /// <param name="value">The new value of the entity state</param>
    /// <param name="clusterized">Specifies if the memory will be splitted into several files.</param>
    /// <returns>Returns a memory class containing the updated entity.</returns>
    public async Task<Memory> UpdateValue(string application, string memory, long address, string field, bool value, bool clusterized = false)
        => await core.UpdateData(application, memory, address, field, value, clusterized);

    /// <summary>
    /// Updates value from an entry of the memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="address">The address of the entry wanted to be updated</param>
    /// <param name="field">The name of the data structure between the entities.</param>
    /// <param name="value">The new value of the entity state</param>
    /// <param name="clusterized">Specifies if the memory will be splitted into several files.</param>
    /// <returns>Returns a memory class containing the updated entity.</returns>
    public async Task<Memory> UpdateValue(string application, string memory, long address, string field, string value, bool clusterized = false)
        => await core.UpdateData(application, memory, address, field, value, clusterized);

    /// <summary>
    /// Updates value from an entry of the memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="address">The address of the entry wanted to be updated</param>
    /// <param name="field">The name of the data structure between the entities.</param>
    /// <param name="value">The new value of the entity state</param>
    /// <param name="clusterized">Specifies if the memory will be splitted into several files.</param>
    /// <returns>Returns a memory class containing the updated entity.</returns>
    public async Task<Memory> UpdateValue(string application, string memory, long address, string field, decimal value, bool clusterized = false)
        => await core.UpdateData(application, memory, address, field, value, clusterized);

    /// <summary>
    /// Updates data from an entry of the memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="field">The name of the data structure between the entities.</param>
    /// <param name="value">The value of the entity wanted to be updated</param>
    /// <param name="data">The whole object is required to update the data of the entry when the update is full objects</param>
    /// <param name="order">Defines the order that the item will be outputted as the result for the search.</param>
    /// <param name="clusterized">Specifies if the memory will be splitted into several files.</param>
    /// <returns>Returns a memory class containing the updated entity.</returns>
    public async Task<Memory> UpdateData(string application, string memory, string field, string value, object data, Order order = Order.DESC, bool clusterized = false)
        => await core.UpdateData(application, memory, field, value, data, order, clusterized);

    /// <summary>
    /// Updates data from an entry of the memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="address">The address of the entry id wanted to be updated</param>
    /// <param name="id">Defines the new id of the entry. You cannot update an id into an address that already an id.</param>
    /// <returns>Returns a memory class containing the updated entity.</returns>
    public async Task<Memory> UpdateID(string application, string memory, long address, string id)
        => await core.UpdateID(application, memory, address, id);

    /// <summary>
    /// Updates data index from an entry of the memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="address">The address of the entry index wanted to be updated</param>
    /// <param name="index">Defines the new index of the entry. You cannot update an index into an address that already an id.</param>
    /// <returns>Returns a memory class containing the updated entity.</returns>
    public async Task<Memory> UpdateIndex(string application, string memory, long address, string index)
        => await core.UpdateIndex(application, memory, address, index);

    /// <summary>
    /// Increases (or decreases) an entry address value into the memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="address">The address of the entry id wanted to be updated.</param>
    /// <param name="field">The name of the data structure between the entities.</param>
    /// <param name="value">The value that the field will increase (in case the value is negative, will decrease) </param>
    /// <param name="clusterized">Specifies if the memory will be splitted into several files.</param>
    /// <returns>Returns a memory class containing the updated entity.</returns>
    public async Task<Memory> IncreaseDataValue(string application, string memory, long address, string field, int value, bool clusterized = false)
        => await core.IncreaseDataValue(application, memory, address, field, value, clusterized);

    /// <summary>
    /// Increases (or decreases) an entry address value into the memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="address">The address of the entry id wanted to be updated</param>
    /// <param name="field">The name of the data structure between the entities.</param>
    /// <param name="value">The value that the field will increase (in case the value is negative, will decrease) </param>
    /// <param name="clusterized">Specifies if the memory will be splitted into several files.</param>
    /// <returns>Returns a memory class containing the updated entity.</returns>
    public async Task<Memory> IncreaseDataValue(string application, string memory, long address, string field, decimal value, bool clusterized = false)
        => await core.IncreaseDataValue(application, memory, address, field, value, clusterized);

    /// <summary>
    /// Deletes ALL entries from a memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <returns>Returns a memory class that describes the state of the dataset after being deleted.</returns>
    public async Task<Memory> DeleteData(string application, string memory)
        => await core.DeleteData(application, memory);

    /// <summary>
    /// Deletes one entry from the memory according to the address specified.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="address">The address of the entry id wanted to be deleted</param>
    /// <returns>Returns a memory class that describes the state of the data address that was deleted.</returns>
    public async Task<Memory> DeleteData(string application, string memory, long address)
        => await core.DeleteData(application, memory, address);

    /// <summary>
    /// Restores ALL deleted entries from a memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <returns>Returns a memory class that describes the state of the dataset after being restored.</returns>
    public async Task<Memory> RestoreData(string application, string memory)
        => await core.RestoreData(application, memory);

    /// <summary>
    /// Restores one entry from the memory according to the address specified.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="address">The address of the entry id wanted to be restored</param>
    /// <returns>Returns a memory class that describes the state of the data address that was deleted.</returns>
    public async Task<Memory> RestoreData(string application, string memory, long address)
        => await core.RestoreData(application, memory, address);

    /// <summary>
    /// Erases ALL deleted entries from a memory
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <returns>Returns a memory class that describes the state of the dataset after being erased.</returns>
    public async Task<Memory> EraseData(string application, string memory)
        => await core.EraseData(application, memory);

    /// <summary>
    /// Erases one entry from the memory according to the address specified.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="address">The address of the entry id wanted to be erased</param>
    /// <returns>Returns a memory class that describes the state of the data address that was erased.</returns>
    public async Task<Memory> EraseData(string application, string memory, long address)
        => await core.EraseData(application, memory, address);

    /// <summary>
    /// Counts the quantities of entries in the memory, regardless of the status of the entries.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <returns>Returns a long indicating the amount of entries on the memory.</returns>
    public async Task<long> MemoryCount(string application, string memory)
        => await core.MemoryCount(application, memory);

    /// <summary>
    /// Counts the quantities of entries filtering by an ID
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <param name="id">The of the data being searched.</param>
    /// <returns>Returns a long indicating the amount of entries with the given id.</returns>
    public async Task<long> MemoryCount(string application, string memory, string id)
        => await Task.Run(() => core.MemoryCount(application, memory, id));

    /// <summary>
    /// Gets the size (in bytes) of the memory.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <param name="memory">The name of the dataset into the data will be stored.</param>
    /// <returns>Returns a long value that shows the space of disk (in bytes) that the memory is using.</returns>
    public async Task<long> MemorySize(string application, string memory)
        => await core.MemorySize(application, memory);

    /// <summary>
    /// Lists all memories of a determined application.
    /// </summary>
    /// <param name="application">The name of the application into the data will be stored.</param>
    /// <returns>Returns a string[] containing the names of all different memories that are saved on disk.</returns>
    public async Task<string[]> MemoryList(string application)
        => await core.MemoryList(application);
}
