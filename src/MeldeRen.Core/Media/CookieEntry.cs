using System.Text.Json.Serialization;

namespace MeldeRen.Core.Media;

/// <summary>Una cookie tal como la da la API de cookies del navegador.</summary>
public sealed record CookieEntry
{
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("value")] public string Value { get; init; } = "";
    [JsonPropertyName("domain")] public string Domain { get; init; } = "";
    [JsonPropertyName("hostOnly")] public bool HostOnly { get; init; }
    [JsonPropertyName("httpOnly")] public bool HttpOnly { get; init; }
    [JsonPropertyName("secure")] public bool Secure { get; init; }
    [JsonPropertyName("path")] public string? Path { get; init; }
    /// <summary>Segundos desde 1970; 0 para las de sesión.</summary>
    [JsonPropertyName("expirationDate")] public double ExpirationDate { get; init; }
}
