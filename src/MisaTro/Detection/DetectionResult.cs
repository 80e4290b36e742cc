/*
 * Immutable record pairing a verdict and MD5 hex string with optional details.
 */
using System.Collections.Generic;

namespace MisaTro.Detection;

public sealed record DetectionResult(
    Verdict Verdict,
    string Md5Hex,
    string? Family = null,
    bool BloomHit = false,
    IReadOnlyList<string>? Sources = null);
