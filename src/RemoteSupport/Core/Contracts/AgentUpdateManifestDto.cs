/*
 * Describes an agent update manifest read from JSON: the target version, SHA-256 hash, byte size
 * and download URL, with an optional signature and key id.
 */
using System.Text.Json.Serialization;

namespace RemoteSupport.Core.Contracts;

public sealed record AgentUpdateManifestDto(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("sizeBytes")] long SizeBytes,
    [property: JsonPropertyName("downloadUrl")] string DownloadUrl,
    [property: JsonPropertyName("signature")] string? Signature = null,
    [property: JsonPropertyName("keyId")] string? KeyId = null);
