/*
 * MembershipClient, built as the window builds it, against the licensing server stand-in, started in this
 * process on a free port that OA_LICENSING_URL points it at.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using OaPlatform.Desktop;

namespace OaPlatform.Tests;

public sealed class LicensingServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, so the real address is only known once StartAsync has
    /// bound it.
    /// </summary>
    readonly WebApplication app = LicensingStandIn.Create(["--urls", "http://127.0.0.1:0"]);

    public async Task InitializeAsync()
    {
        await app.StartAsync();
        // The first bound address plus a trailing slash is published process-wide before any test
        // builds a client, so every client in this test class reaches the same server.
        Environment.SetEnvironmentVariable("OA_LICENSING_URL", app.Urls.First() + "/");
    }

    /// <summary>
    /// Disposing the app stops the server, but the environment variable stays set.
    /// </summary>
    public Task DisposeAsync() => app.DisposeAsync().AsTask();
}

/// <summary>
/// Keeps credentials in memory; its public Value field lets a test read what the client saved, or
/// give a second client the same credentials.
/// </summary>
sealed class MemoryStorage : IMembershipStorage
{
    public MembershipCredentials? Value;

    public MembershipCredentials? Load() => Value;

    public void Save(MembershipCredentials value) => Value = value;
}

public class MembershipTests : IClassFixture<LicensingServerFixture>
{
    const string Password = "correct horse 1";

    /// <summary>
    /// Only storage is supplied; the server address the client reaches is the one the fixture put
    /// in OA_LICENSING_URL.
    /// </summary>
    static MembershipClient Client(MemoryStorage storage) => new(storage: storage);

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so every address is new and tests
    /// sharing one server never trip the one-account-per-email rule.
    /// </summary>
    static string NewEmail() => $"u{Guid.NewGuid():N}@example.com";

    /// <summary>
    /// Passing a name makes AuthenticateAsync register a new account, as Register checks. The
    /// storage comes back so callers can inspect or reuse what was saved.
    /// </summary>
    async Task<(MembershipClient Client, MemoryStorage Storage, string Email)> Registered()
    {
        var storage = new MemoryStorage();
        var client = Client(storage);
        var email = NewEmail();
        await client.AuthenticateAsync(email, Password, "Ann");
        return (client, storage, email);
    }

    [Fact]
    public async Task Register()
    {
        var (client, storage, email) = await Registered();
        Assert.True(client.SignedIn);
        Assert.Equal(email, client.User!.Email);
        Assert.NotNull(storage.Value!.SessionToken);
    }

    [Fact]
    public async Task SignIn()
    {
        var (_, storage, email) = await Registered();
        var client = Client(storage);
        // A fresh client reuses the registered storage. Called without a name, AuthenticateAsync
        // signs in, and a wrong password surfaces as an InvalidOperationException carrying a fixed
        // message.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => client.AuthenticateAsync(email, Password + "x"));
        Assert.Equal("อีเมลหรือรหัสผ่านไม่ถูกต้อง", wrong.Message);
        await client.AuthenticateAsync(email, Password);
        Assert.True(client.SignedIn);
    }

    [Fact]
    public async Task SignOut()
    {
        var (client, storage, _) = await Registered();
        await client.LogoutAsync();
        Assert.False(client.SignedIn);
        Assert.Null(storage.Value!.SessionToken);
    }

    [Fact]
    public async Task CreateBasicBill()
    {
        var (client, _, _) = await Registered();
        var bill = await client.CreateBillAsync();
        Assert.Equal(("THB", "awaiting_payment"), (bill.Currency, bill.Status));
        Assert.True(bill.Amount > 0);
    }

    [Fact]
    public async Task ListBillsOfTheSignedInUserOnly()
    {
        var (client, _, _) = await Registered();
        var (other, _, _) = await Registered();
        var bill = await client.CreateBillAsync();
        await other.CreateBillAsync();
        // Both users create a bill, but the list must hold exactly the bill this client created.
        Assert.Equal([bill], await client.ListBillsAsync());
    }

    [Fact]
    public async Task TransferNoticeStoresTheLicenceKey()
    {
        var storage = new MemoryStorage();
        var client = Client(storage);
        // No sign-in happens first, so in the default mode a transfer notice works without an
        // account. It saves a licence key, yet the entitlement stays inactive.
        Assert.NotEmpty(await client.NotifyAsync("REF-1"));
        Assert.NotNull(storage.Value!.LicenseKey);
        Assert.False(client.Entitlement!.Active);
    }

    [Fact]
    public async Task LicenceCheckIsRefused()
    {
        var client = Client(new MemoryStorage());
        await client.NotifyAsync("REF-1");
        // A refused check must leave an entitlement with zero devices and no features, and Allows
        // must then deny each listed feature.
        Assert.False(await client.CheckAsync(force: true));
        Assert.Equal((false, 0, 0), (client.Entitlement!.Active, client.Entitlement.MaxDevices, client.Entitlement.Features.Length));
        foreach (var feature in new[] { "manual", "live_view", "friends_groups", "registration" })
            Assert.False(client.Allows(feature, 1));
    }

    [Fact]
    public async Task TransferNoticeRefusesLongReference()
    {
        var storage = new MemoryStorage();
        // A reference of 71 characters is answered with 400 Bad Request. Storage must still hold
        // credentials afterwards, but with no licence key.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => Client(storage).NotifyAsync(new string('1', 71)));
        Assert.Equal(HttpStatusCode.BadRequest, error.StatusCode);
        Assert.Null(storage.Value!.LicenseKey);
    }

    [Fact]
    public async Task AccountModeNoticeMarksBillForReview()
    {
        var storage = new MemoryStorage();
        // With requireUserAccount the notice is tied to the signed-in user's bill, which must be
        // the only bill and in pending_review. The licence check is still refused, and the user
        // stays signed in.
        var client = new MembershipClient(storage: storage, requireUserAccount: true);
        await client.AuthenticateAsync(NewEmail(), Password, "Ann");
        await client.NotifyAsync("REF-2");
        Assert.Equal("pending_review", Assert.Single(await client.ListBillsAsync()).Status);
        Assert.False(await client.CheckAsync(force: true));
        Assert.True(client.SignedIn);
    }

    [Fact]
    public async Task SignInRequiredClearsTheSession()
    {
        var (client, storage, _) = await Registered();
        // A second client seeded with the same credentials logs out and ends the session. The
        // first client's next call must then fail, clear the token in its own storage and drop its
        // signed-in state.
        await Client(new MemoryStorage { Value = storage.Value }).LogoutAsync();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(client.ListBillsAsync);
        Assert.Equal("กรุณาเข้าสู่ระบบอีกครั้ง", error.Message);
        Assert.Null(storage.Value!.SessionToken);
        Assert.False(client.SignedIn);
    }

    [Fact]
    public async Task OneAccountPerInstallationAndEmail()
    {
        var (client, _, email) = await Registered();
        // The installation is already bound to the first account, so registering a different email
        // is refused. Registering the taken email from fresh storage is refused with a different
        // message.
        var second = await Assert.ThrowsAsync<InvalidOperationException>(() => client.AuthenticateAsync(NewEmail(), Password, "Bob"));
        Assert.Equal("เครื่องนี้ผูกกับบัญชีอื่นแล้ว กรุณาใช้บัญชีเดิมหรือติดต่อผู้ดูแล", second.Message);
        var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => Client(new MemoryStorage()).AuthenticateAsync(email, Password, "Bob"));
        Assert.Equal("อีเมลนี้สมัครแล้ว กรุณาเข้าสู่ระบบ", taken.Message);
    }

    /// <summary>
    /// Validation rows: "12345678901" has 11 characters, one short of 12. The Thai password is long
    /// enough in characters, but at three UTF-8 bytes per Thai character it goes over 128 bytes and
    /// gets the same message. The name row is longer than 80 characters.
    /// </summary>
    [Theory]
    [InlineData("x@example.com", "12345678901", "Ann", "รหัสผ่านต้องมีอย่างน้อย 12 ตัวอักษร และไม่เกิน 128 ไบต์")]
    [InlineData("x@example.com", "กกกกกกกกกกกกกกกกกกกกกกกกกกกกกกกกกกกกกกกกกกก", "Ann", "รหัสผ่านต้องมีอย่างน้อย 12 ตัวอักษร และไม่เกิน 128 ไบต์")]
    [InlineData("no-at-sign", Password, "Ann", "กรุณาตรวจอีเมล")]
    [InlineData("x@example.com", Password, "nnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnnn", "กรุณากรอกชื่อไม่เกิน 80 ตัวอักษร")]
    public async Task RegisterRejectsBadInput(string email, string password, string name, string message)
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Client(new MemoryStorage()).AuthenticateAsync(email, password, name));
        Assert.Equal(message, error.Message);
    }
}
