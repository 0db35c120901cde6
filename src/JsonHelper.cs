using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace EImza;

/// <summary>
/// Serializes the WebSocket replies with camelCase names, e.g. {"event":"sign-result","data":{"err":null,...}}.
/// </summary>
public static class JsonHelper
{
    private static readonly JsonSerializerSettings Settings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    public static string Serialize(object value) => JsonConvert.SerializeObject(value, Settings);
}
