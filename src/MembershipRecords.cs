/*
 * What MembershipClient keeps (the installation's identity) and reads from the licensing server
 * (the entitlement); property names match the server's JSON fields.
 */
namespace OaPlatform.Desktop;

public sealed record MembershipCredentials(string InstallationKey, string? LicenseKey, string? SessionToken);

public sealed record MembershipEntitlement(bool Active, DateTimeOffset ExpiresAt, DateTimeOffset ServerNow, int MaxDevices, string[] Features);
