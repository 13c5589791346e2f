using System.Text;
using System.Text.Json.Nodes;
using evleDor;
using Xunit;

namespace evleDor.Tests;

/// <summary>
/// Builds an Application the way a user does, for the servers that tests/services.sh starts. The
/// addresses and credentials come from the same environment variables as that script's defaults.
/// </summary>
public static class Backends
{
    static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

    static string User => Env("EVLEDOR_USER", "evledor");

    static string Password => Env("EVLEDOR_PASSWORD", "evledor");

    public static Config Config(ServerType type) => new Config
    {
        type = type,
        server = type switch
        {
            ServerType.MySQL => "127.0.0.1:" + Env("EVLEDOR_MYSQL_PORT", "13306"),
            ServerType.PostgreSQL => "127.0.0.1:" + Env("EVLEDOR_PG_PORT", "15432"),
            ServerType.Ftp => "127.0.0.1:" + Env("EVLEDOR_FTP_PORT", "2121"),
            _ => ""
        },
        username = User,
        password = Password
    };

    /// <summary>
    /// An Application on the backend; eeCACHE always gets its own eeCACHE, a SQL backend one only when cached.
    /// </summary>
    public static Application App(ServerType type, bool cached = false, int clusterSize = 100000)
    {
        var config = Config(type);
        config.clusterSize = clusterSize;
        return new Application(config, type == ServerType.eeCACHE || cached ? new eeCACHE() : null);
    }

    /// <summary>
    /// An application name no other test or run uses, since every backend keeps its data.
    /// </summary>
    public static string NewName(string prefix = "t") => prefix + "_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// The backends the jobs run on here, by name; "+cache" hands an eeCACHE to a SQL backend.
    /// </summary>
    public static TheoryData<string> AllBackends => new() { "eeCACHE", "MySQL", "PostgreSQL", "Ftp", "MySQL+cache", "PostgreSQL+cache" };

    /// <summary>
    /// The backends that store JSON, so that JSON field jobs apply (Ftp stores Base64 bytes).
    /// </summary>
    public static TheoryData<string> JsonBackends => new() { "eeCACHE", "MySQL", "PostgreSQL", "MySQL+cache", "PostgreSQL+cache" };

    /// <summary>
    /// The backends that keep clustered records in cluster memories (eeCACHE stores them in place).
    /// </summary>
    public static TheoryData<string> ClusterBackends => new() { "MySQL", "PostgreSQL", "Ftp", "MySQL+cache", "PostgreSQL+cache" };

    public static TheoryData<string> SqlBackends => new() { "MySQL", "PostgreSQL", "MySQL+cache", "PostgreSQL+cache" };

    public static ServerType Type(string backend) => Enum.Parse<ServerType>(backend.Split('+')[0]);

    public static Application App(string backend, int clusterSize = 100000) => App(Type(backend), backend.EndsWith("+cache"), clusterSize);

    /// <summary>
    /// The payload for a JSON text: UTF-8 bytes for Ftp, the text itself elsewhere.
    /// </summary>
    public static object Payload(string backend, string json) => Type(backend) == ServerType.Ftp ? Encoding.UTF8.GetBytes(json) : json;

    /// <summary>
    /// The JSON of a record's data, decoded from Base64 for Ftp.
    /// </summary>
    public static JsonNode Json(string backend, MemoryArea area)
        => JsonNode.Parse(Type(backend) == ServerType.Ftp ? Encoding.UTF8.GetString(Convert.FromBase64String(area.data)) : area.data)!;
}
