using System;

namespace DataEngineer.Core;

/// <summary>Result of validating this install against the license server.</summary>
public sealed class LicenseStatus {
    /// <summary>
    /// Describes a validation result only; the properties are init-only, so a status object cannot
    /// change after construction.
    /// </summary>
    public bool Ok { get; init; }
    /// <summary>True when the install is activated but the server reports it as not valid.</summary>
    public bool BoundMismatch { get; init; }
    /// <summary>Human-readable problem shown to the user when Ok is false.</summary>
    public string? Error { get; init; }

    public string? Company { get; init; }
    public int SeatsUsed { get; init; }
    public int SeatsMax { get; init; }
    /// <summary>
    /// Both dates are nullable, so a missing start or expiry stays distinct from a real date.
    /// </summary>
    public DateTime? StartsAt { get; init; }
    public DateTime? ExpiresAt { get; init; }
}
