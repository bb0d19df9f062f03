/*
 * Positional record holding the persisted license state; LocalLicenseStorage writes it as indented
 * JSON and replaces it when EnrollIdem is empty.
 */
using System.Text.Json.Serialization;

namespace CyroTo.Core.Licensing;

public sealed record LicenseRecord(
    string  EnrollIdem,
    string? Jws,
    string? Jti,
    long    Seq,
    long    LastCheckinUtc,
    bool    Suppressed   = false,
    string? MetaHash     = null,
    bool    ServerSuspended = false,
    string? LostTier     = null,
    string? LostStatus   = null,
    long?   LostUntil    = null);
