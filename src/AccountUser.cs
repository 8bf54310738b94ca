/*
 * Positional record for an account user; equality compares all three strings.
 */
using System.Net.Http.Json;

namespace OaPlatform.Desktop;

public sealed record AccountUser(string Id, string Email, string DisplayName);
