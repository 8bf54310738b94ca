/*
 * Stand-in for the licensing server that MembershipClient talks to: accounts, sessions, bills and
 * transfer notices, all in memory. Being a stand-in it always refuses the licence: every entitlement
 * it returns is inactive, with no features and no devices. Run it with
 * `dotnet run --project stubs/LicensingServer -- --urls http://127.0.0.1:5080`.
 */
using System.Security.Cryptography;
using System.Text;

LicensingStandIn.Create(args).Run();

public static class LicensingStandIn
{
    static readonly TimeSpan SessionLife = TimeSpan.FromDays(7);

    record Account(string Id, string Email, string DisplayName, byte[] Salt, byte[] Hash);
    record Session(string UserId, DateTimeOffset ExpiresAt);
    record Bill(string Id, string BillNumber, decimal Amount, string Currency, string Status,
        DateTimeOffset CreatedAt, string TransactionId, DateTimeOffset? ExpiresAt);
    record AuthBody(string? Email, string? Password, string? DisplayName, string? InstallationKey);
    record PlanBody(string? InstallationKey, string? PlanId, string? Reference);

    /// Builds the server for the URLs in args (`--urls`), 127.0.0.1:5080 when none are given.
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var gate = new object();
        var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase); // by email
        var installations = new Dictionary<string, string>(); // installation key -> user id
        var sessions = new Dictionary<string, Session>();
        var bills = new Dictionary<string, List<(Bill Bill, string InstallationKey)>>(); // by user id
        var licenses = new Dictionary<string, string>(); // installation key -> licence key
        var notices = new List<(string Id, string InstallationKey, string Reference)>();

        static IResult Error(string code, int status) => Results.Json(new { error = code }, statusCode: status);
        static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
        static object Refused() => new { active = false, expiresAt = DateTimeOffset.UtcNow, serverNow = DateTimeOffset.UtcNow, maxDevices = 0, features = Array.Empty<string>() };
        static string? Bearer(HttpRequest request) =>
            request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..].Trim() : null;
        static bool BadReference(string? reference) => string.IsNullOrWhiteSpace(reference) || reference.Length > 70;

        Account? SignedIn(HttpRequest request, out string? token)
        {
            token = Bearer(request);
            if (token is null || !sessions.TryGetValue(token, out var session)) return null;
            if (session.ExpiresAt <= DateTimeOffset.UtcNow) { sessions.Remove(token); return null; }
            return accounts.Values.First(a => a.Id == session.UserId);
        }
        object SessionJson(Account a, string token) =>
            new { user = new { id = a.Id, email = a.Email, displayName = a.DisplayName }, sessionToken = token, sessionExpiresAt = sessions[token].ExpiresAt };
        object Notice(string installationKey, string reference)
        {
            if (!licenses.TryGetValue(installationKey, out var key)) licenses[installationKey] = key = "LK-" + NewToken();
            var id = "N" + (notices.Count + 1).ToString("D6");
            notices.Add((id, installationKey, reference));
            return new { noticeId = id, licenseKey = key, entitlement = Refused() };
        }
        IResult Open(Account a)
        {
            var token = NewToken();
            sessions[token] = new Session(a.Id, DateTimeOffset.UtcNow + SessionLife);
            return Results.Ok(SessionJson(a, token));
        }

        app.MapPost("api/auth/register", (AuthBody body) =>
        {
            var email = body.Email?.Trim() ?? "";
            if (email.Length > 254 || email.IndexOf('@') is < 1 || email.IndexOf('@') == email.Length - 1 || email.Contains(' ')) return Error("invalid_email", 400);
            if (string.IsNullOrWhiteSpace(body.DisplayName) || body.DisplayName.Trim().Length > 80) return Error("invalid_name", 400);
            if (body.Password is not { Length: >= 12 } password || Encoding.UTF8.GetByteCount(password) > 128) return Error("invalid_password", 400);
            if (string.IsNullOrWhiteSpace(body.InstallationKey)) return Error("invalid_installation", 400);
            lock (gate)
            {
                if (accounts.ContainsKey(email)) return Error("email_in_use", 409);
                if (installations.ContainsKey(body.InstallationKey)) return Error("installation_in_use", 409);
                var salt = RandomNumberGenerator.GetBytes(16);
                var account = accounts[email] = new Account(Guid.NewGuid().ToString("N"), email, body.DisplayName.Trim(), salt, Hash(password, salt));
                installations[body.InstallationKey] = account.Id;
                return Open(account);
            }
        });
        app.MapPost("api/auth/login", (AuthBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.InstallationKey)) return Error("invalid_installation", 400);
            lock (gate)
            {
                if (!accounts.TryGetValue(body.Email?.Trim() ?? "", out var account) || body.Password is null
                    || !CryptographicOperations.FixedTimeEquals(Hash(body.Password, account.Salt), account.Hash))
                    return Error("invalid_credentials", 401);
                if (installations.TryGetValue(body.InstallationKey, out var owner) && owner != account.Id) return Error("installation_in_use", 409);
                installations[body.InstallationKey] = account.Id;
                return Open(account);
            }
        });
        app.MapGet("api/auth/me", (HttpRequest request) =>
        {
            lock (gate) return SignedIn(request, out var token) is { } a ? Results.Ok(SessionJson(a, token!)) : Error("sign_in_required", 401);
        });
        app.MapPost("api/auth/logout", (HttpRequest request) =>
        {
            lock (gate)
            {
                if (SignedIn(request, out var token) is null) return Error("sign_in_required", 401);
                sessions.Remove(token!);
                return Results.NoContent();
            }
        });
        app.MapPost("api/user/entitlement", (HttpRequest request) =>
        {
            lock (gate) return SignedIn(request, out _) is null ? Error("sign_in_required", 401) : Results.Ok(Refused());
        });
        app.MapGet("api/user/bills", (HttpRequest request) =>
        {
            lock (gate)
            {
                if (SignedIn(request, out _) is not { } a) return Error("sign_in_required", 401);
                return Results.Ok(new { bills = bills.GetValueOrDefault(a.Id)?.Select(b => b.Bill).ToArray() ?? [] });
            }
        });
        app.MapPost("api/user/bills", (HttpRequest request, PlanBody body) =>
        {
            lock (gate)
            {
                if (SignedIn(request, out _) is not { } a) return Error("sign_in_required", 401);
                if (body.PlanId != "basic") return Error("invalid_plan", 400);
                if (string.IsNullOrWhiteSpace(body.InstallationKey)) return Error("invalid_installation", 400);
                var number = bills.Values.Sum(list => list.Count) + 1;
                var now = DateTimeOffset.UtcNow;
                var bill = new Bill(Guid.NewGuid().ToString("N"), $"B{number:D6}", 990m, "THB", "awaiting_payment", now, $"TX{now:yyyyMMdd}{number:D6}", now.AddDays(3));
                (bills.TryGetValue(a.Id, out var list) ? list : bills[a.Id] = []).Add((bill, body.InstallationKey));
                return Results.Ok(new { bill });
            }
        });
        app.MapPost("api/user/bills/{id}/notify", (HttpRequest request, string id, PlanBody body) =>
        {
            lock (gate)
            {
                if (SignedIn(request, out _) is not { } a) return Error("sign_in_required", 401);
                var list = bills.GetValueOrDefault(a.Id) ?? [];
                var index = list.FindIndex(b => b.Bill.Id == id);
                if (index < 0) return Error("bill_not_found", 404);
                if (BadReference(body.Reference)) return Error("invalid_reference", 400);
                list[index] = (list[index].Bill with { Status = "pending_review" }, list[index].InstallationKey);
                return Results.Ok(Notice(list[index].InstallationKey, body.Reference!.Trim()));
            }
        });
        app.MapPost("api/licenses/verify", (HttpRequest request) =>
        {
            lock (gate) return Bearer(request) is { } key && licenses.ContainsValue(key) ? Results.Ok(Refused()) : Error("invalid_license", 401);
        });
        app.MapPost("api/transfer-notices", (PlanBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.InstallationKey)) return Error("invalid_installation", 400);
            if (body.PlanId != "basic") return Error("invalid_plan", 400);
            if (BadReference(body.Reference)) return Error("invalid_reference", 400);
            lock (gate) return Results.Ok(Notice(body.InstallationKey, body.Reference!.Trim()));
        });
        return app;
    }
}
