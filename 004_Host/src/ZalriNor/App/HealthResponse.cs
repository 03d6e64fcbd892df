/*
 * A JSON health reply with status, name and version, each written under a fixed lowercase property
 * name.
 */
using System;
using System.Reflection;
using System.Text.Json.Serialization;

namespace ZalriNor.App
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    internal sealed record HealthResponse(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("version")] string Version);
}
