using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client;

/// <summary>
/// The hub's JSON, the same on both ends.
/// </summary>
public static class HubJson
{
    /// <summary>
    /// Reference cycles are left out; fields are included, so that a (created, updated) tuple crosses.
    /// </summary>
    public static void Configure(JsonSerializerOptions options)
    {
        options.ReferenceHandler = ReferenceHandler.IgnoreCycles;
        options.IncludeFields = true;
    }
}
