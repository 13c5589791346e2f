// Writes two records, reads them back by address and by a field value, and lists them.
// Usage: dotnet run --project examples/Example -- [eeCACHE|MySQL|PostgreSQL|MsSQL|Ftp] [server] [user] [password]
using System.Text;
using evleDor;

var type = Enum.Parse<ServerType>(args.Length > 0 ? args[0] : "eeCACHE");
var config = new Config
{
    type = type,
    server = args.Length > 1 ? args[1] : "",
    username = args.Length > 2 ? args[2] : "",
    password = args.Length > 3 ? args[3] : ""
};
var app = new Application(config, new eeCACHE());

// The Ftp backend stores byte[] payloads; the others store JSON.
object Payload(string json) => type == ServerType.Ftp ? Encoding.UTF8.GetBytes(json) : json;

void Print(string what, Memory memory)
{
    Console.WriteLine($"{what}: result={memory.result} errors=[{string.Join("; ", memory.errors)}]");
    foreach (var area in memory.area)
    {
        Console.WriteLine($"  address={area.address} id={area.id} index={area.index} data={area.data}");
    }
}

// One application a backend, since the eeCACHE files are kept by application name.
var application = "example_" + type.ToString().ToLower();
var run = Guid.NewGuid().ToString("N")[..8];
var first = await app.WriteData(application, "notes", "note", Payload($"{{\"title\":\"first\",\"run\":\"{run}\"}}"));
var second = await app.WriteData(application, "notes", "note", Payload($"{{\"title\":\"second\",\"run\":\"{run}\"}}"));
Print("write", first);
Print("write", second);
Print("read by address", await app.ReadData(application, "notes", first.area[0].address));
Print("read by field title=second", await app.ReadData(application, "notes", "title", "second", Order.DESC));
Print("list of the two newest", await app.ReadAllData(application, "notes", Order.DESC, false, 0, 2));
