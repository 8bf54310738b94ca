/*
 * Keeps a per-installation identity in local storage and uses it to talk to a licensing server
 * over HTTP. The identity is used either anonymously with a license key or, when account mode is
 * on, with a bearer session token. Every public operation first takes a one-slot semaphore, so
 * credentials, the cached entitlement and the check stopwatch change one call at a time; the
 * private helpers assume the caller already holds it. Credentials are loaded lazily, created on
 * first use, and saved back after each sign-in, sign-out or transfer notice.
 */
using System.Diagnostics; using System.IO; using System.Net.Http; using System.Net.Http.Headers; using System.Net.Http.Json; using System.Security.Cryptography; using System.Text.Json; namespace OaPlatform.Desktop;
/// <summary>
/// Registers when a display name is given and logs in otherwise; it saves the new token to storage
/// before memory, then clears the cached entitlement and stopwatch so the next check goes to the
/// server. AccountSuccessAsync maps server error codes to Thai messages and clears the session on
/// sign_in_required. It uses a generic message when the body lacks a JSON error field. Logout
/// clears the local account even when the server call throws or answers 401. In account mode each
/// notice creates a fresh basic bill and hands its undisposed response to the caller.
/// </summary>
public sealed class MembershipClient { private readonly bool requireUserAccount; private DateTimeOffset accountSessionExpiresAt; public async Task AuthenticateAsync(string email,string password,string? displayName=null){if(string.IsNullOrWhiteSpace(email)||string.IsNullOrEmpty(password))throw new ArgumentException("กรุณากรอกอีเมลและรหัสผ่าน");await gate.WaitAsync();try{var identity=Credentials();using var response=await http.PostAsJsonAsync(displayName is null?"api/auth/login":"api/auth/register",new{email=email.Trim(),password,displayName,identity.InstallationKey});await AccountSuccessAsync(response);var session=await response.Content.ReadFromJsonAsync<AccountSession>()??throw new InvalidDataException();if(string.IsNullOrWhiteSpace(session.SessionToken))throw new InvalidDataException("เข้าสู่ระบบไม่สำเร็จ กรุณาลองใหม่");var updated=identity with{SessionToken=session.SessionToken};storage.Save(updated);credentials=updated;User=session.User;accountSessionExpiresAt=session.SessionExpiresAt;Entitlement=null;checkedAt.Reset();}finally{gate.Release();}} private async Task<bool> CheckAccountAsync(){var identity=Credentials();if(identity.SessionToken is null){User=null;Entitlement=null;return false;}using(var meRequest=AccountRequest(HttpMethod.Get,"api/auth/me")){using var me=await http.SendAsync(meRequest);if(me.StatusCode==System.Net.HttpStatusCode.Unauthorized){ClearAccount();return false;}await AccountSuccessAsync(me);var session=await me.Content.ReadFromJsonAsync<AccountSession>()??throw new InvalidDataException();User=session.User;accountSessionExpiresAt=session.SessionExpiresAt;using var request=AccountRequest(HttpMethod.Post,"api/user/entitlement",new{identity.InstallationKey});using var response=await http.SendAsync(request);await AccountSuccessAsync(response);var result=await response.Content.ReadFromJsonAsync<MembershipEntitlement>();Entitlement=result;checkedAt.Restart();return Active;}} public async Task<UserBill> CreateBillAsync(){await gate.WaitAsync();try{return await CreateAccountBillAsync();}finally{gate.Release();}} private async Task<UserBill> CreateAccountBillAsync(){var identity=Credentials();using var request=AccountRequest(HttpMethod.Post,"api/user/bills",new{identity.InstallationKey,planId="basic"});using var response=await http.SendAsync(request);await AccountSuccessAsync(response);var bill=(await response.Content.ReadFromJsonAsync<BillResult>())?.Bill;if(bill is null)throw new InvalidDataException();return bill;} private async Task<HttpResponseMessage> NotifyAccountAsync(string? reference){var bill=await CreateAccountBillAsync();using var request=AccountRequest(HttpMethod.Post,$"api/user/bills/{bill.Id}/notify",new{reference});var response=await http.SendAsync(request);try{await AccountSuccessAsync(response);return response;}catch{response.Dispose();throw;}} public async Task<UserBill[]> ListBillsAsync(){await gate.WaitAsync();try{using var request=AccountRequest(HttpMethod.Get,"api/user/bills");using var response=await http.SendAsync(request);await AccountSuccessAsync(response);return(await response.Content.ReadFromJsonAsync<BillsResult>())?.Bills??Array.Empty<UserBill>();}finally{gate.Release();}} public async Task LogoutAsync(){await gate.WaitAsync();try{if(Credentials().SessionToken is not null){using var request=AccountRequest(HttpMethod.Post,"api/auth/logout",new{});using var response=await http.SendAsync(request);if(response.StatusCode!=System.Net.HttpStatusCode.Unauthorized)await AccountSuccessAsync(response);}}finally{try{ClearAccount();}finally{gate.Release();}}} private HttpRequestMessage AccountRequest(HttpMethod method,string path,object? body=null){var token=Credentials().SessionToken??throw new InvalidOperationException("กรุณาเข้าสู่ระบบก่อน");var request=new HttpRequestMessage(method,path);request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);if(body is not null)request.Content=JsonContent.Create(body);return request;} private void ClearAccount(){User=null;accountSessionExpiresAt=default;Entitlement=null;checkedAt.Reset();var updated=Credentials() with{SessionToken=null};credentials=updated;storage.Save(updated);} private async Task AccountSuccessAsync(HttpResponseMessage response){if(response.IsSuccessStatusCode)return;string? code=null;try{var error=await response.Content.ReadFromJsonAsync<JsonElement>();code=error.GetProperty("error").GetString();}catch(Exception ex)when(ex is JsonException or InvalidOperationException or KeyNotFoundException){} if(code=="sign_in_required")ClearAccount();throw new InvalidOperationException(code switch{"invalid_credentials"=>"อีเมลหรือรหัสผ่านไม่ถูกต้อง","email_in_use"=>"อีเมลนี้สมัครแล้ว กรุณาเข้าสู่ระบบ","installation_in_use"=>"เครื่องนี้ผูกกับบัญชีอื่นแล้ว กรุณาใช้บัญชีเดิมหรือติดต่อผู้ดูแล","invalid_password"=>"รหัสผ่านต้องมีอย่างน้อย 12 ตัวอักษร และไม่เกิน 128 ไบต์","invalid_email"=>"กรุณาตรวจอีเมล","invalid_name"=>"กรุณากรอกชื่อไม่เกิน 80 ตัวอักษร","rate_limited"=>"ลองหลายครั้งเกินไป กรุณารอสักครู่","sign_in_required"=>"กรุณาเข้าสู่ระบบอีกครั้ง","invalid_reference"=>"เลขอ้างอิงต้องไม่เกิน 70 ตัวอักษร",_=>"เชื่อมต่อระบบบัญชีไม่ได้ กรุณาลองใหม่หรือติดต่อผู้ดูแล"});}
 /// <summary>
 /// The default client refuses redirects and gives up after 12 seconds. A supplied HttpClient needs
 /// its own base address, because every request path here is relative.
 /// </summary>
 public MembershipClient(HttpClient? http=null,IMembershipStorage? storage=null,bool requireUserAccount=false){this.http=http??new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){BaseAddress=new Uri(Environment.GetEnvironmentVariable("OA_LICENSING_URL")??"https://licensing.example/"),Timeout=TimeSpan.FromSeconds(12)};this.storage=storage??new ProtectedMembershipStorage();this.requireUserAccount=requireUserAccount;}
 /// <summary>
 /// The gate lets one operation run at a time. checkedAt measures the time since the last
 /// successful entitlement result and is reset whenever that result is dropped.
 /// </summary>
 private readonly HttpClient http;private readonly IMembershipStorage storage;private readonly SemaphoreSlim gate=new(1,1);private readonly Stopwatch checkedAt=new();
 /// <summary>
 /// Stays null until Credentials() first runs, so members that must tolerate that, such as
 /// SignedIn, read it with a null check.
 /// </summary>
 private MembershipCredentials credentials=default!;
 /// <summary>
 /// A session counts as signed in only with a user, a stored token and a server expiry later than
 /// the local UTC clock.
 /// </summary>
 public AccountUser? User{get;private set;}public bool SignedIn=>User is not null&&credentials?.SessionToken is not null&&accountSessionExpiresAt>DateTimeOffset.UtcNow;
 /// <summary>
 /// With empty storage it creates a key from 32 random bytes. Base64 gives 44 characters ending in
 /// one '='; trimming that and swapping '+' and '/' leaves a 43-character URL-safe key. The key is
 /// saved at once so it stays the same across runs.
 /// </summary>
 private MembershipCredentials Credentials(){if(credentials is not null)return credentials;credentials=storage.Load()!;if(credentials is null){credentials=new(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+','-').Replace('/','_'),null,null);storage.Save(credentials);}return credentials;}
 /// <summary>
 /// Reuses a positive result for 60 seconds unless forced; a cached false always leads to a new
 /// request. Without account mode it sends the stored license key as the bearer token. Any
 /// exception drops the cached entitlement and rethrows.
 /// </summary>
 public async Task<bool> CheckAsync(bool force=false){await gate.WaitAsync();try{if(!force&&Active&&checkedAt.Elapsed<TimeSpan.FromSeconds(60))return true;if(requireUserAccount)return await CheckAccountAsync();var key=Credentials().LicenseKey;if(key is null){Entitlement=null;return false;}using var request=new HttpRequestMessage(HttpMethod.Post,"api/licenses/verify");request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",key);using var response=await http.SendAsync(request);response.EnsureSuccessStatusCode();var result=await response.Content.ReadFromJsonAsync<MembershipEntitlement>();Entitlement=result??throw new InvalidDataException();checkedAt.Restart();return Active;}
 catch{Entitlement=null;checkedAt.Reset();throw;}finally{gate.Release();}}
 /// <summary>
 /// Reports a transfer reference, then stores the returned license key so later key-based checks
 /// use it, and returns the notice id. In account mode the reference is attached to a newly created
 /// bill.
 /// </summary>
 public async Task<string> NotifyAsync(string reference){await gate.WaitAsync();try{var identity=Credentials();HttpResponseMessage sent;if(requireUserAccount)sent=await NotifyAccountAsync(reference);else sent=await http.PostAsJsonAsync("api/transfer-notices",new{identity.InstallationKey,planId="basic",reference});using var response=sent;response.EnsureSuccessStatusCode();var result=await response.Content.ReadFromJsonAsync<Notice>()??throw new InvalidDataException();var updated=identity with{LicenseKey=result.LicenseKey};storage.Save(updated);credentials=updated;Entitlement=result.Entitlement;checkedAt.Restart();return result.NoticeId;}
 catch{Entitlement=null;checkedAt.Reset();throw;}finally{gate.Release();}}
 /// <summary>
 /// Active compares the server's remaining time with the local time elapsed since the check, so the
 /// system clock plays no part: an ExpiresAt 30 days after ServerNow stays active until the
 /// stopwatch passes 30 days. Allows accepts slots from 1 to MaxDevices, so a MaxDevices of 3
 /// permits only slots 1, 2 and 3.
 /// </summary>
 public MembershipEntitlement? Entitlement{get;private set;}public bool Active=>(!requireUserAccount||SignedIn)&&Entitlement is{Active:true}&&checkedAt.IsRunning&&Entitlement.ExpiresAt-Entitlement.ServerNow>checkedAt.Elapsed;public bool Allows(string feature,int slot)=>Active&&slot>=1&&slot<=Entitlement!.MaxDevices&&Entitlement.Features.Contains(feature);
 /// <summary>
 /// These records are read from server JSON with ReadFromJsonAsync's web defaults, so their
 /// property names must match the server's field names, ignoring case.
 /// </summary>
 private sealed record Notice(string NoticeId,string LicenseKey,MembershipEntitlement Entitlement);
 private sealed record AccountSession(AccountUser User,string SessionToken,DateTimeOffset SessionExpiresAt);
 private sealed record BillResult(UserBill Bill);
 private sealed record BillsResult(UserBill[] Bills);
}
