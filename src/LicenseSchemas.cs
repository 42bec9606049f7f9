using System.Text.Json.Serialization;

namespace QUAVARIO;

/// <summary>
/// Stored purchase identification: the purchase email and the license key.
/// </summary>
public sealed record LicenseCredentials(string Email, string Key);

/// <summary>
/// Reply of the license validation endpoint. <c>Valid</c> reflects the validator's verdict.
/// </summary>
public sealed record LicenseReply(
    bool Valid,
    string Expires,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? CheckedAt,
    string Message,
    [property: JsonPropertyName("customer-email")] string CustomerEmail
);

/// <summary>
/// Locally cached license confirmation.
/// </summary>
public sealed record LicenseCache(LicenseCredentials Credentials, DateTimeOffset ConfirmedAt, DateTimeOffset ExpiresAt, DateTimeOffset LastSeen);

/// <summary>
/// Outcome of a license check. <c>Message</c> is the status string for display; <c>Offline</c> is true when the
/// verdict came from the cached value rather than a live check.
/// </summary>
public sealed record LicenseState(bool Valid, string Message, bool Offline = false);
