/*
 * Tests the request pipeline on the shared host: request-sign verification, the log line written
 * for each request and the endpoint filter that guards a sub-site. Verification is on only inside
 * WithVerificationAsync. It sets the shared MkAppOptions flag and clears it again in finally, so
 * other tests run with verification off. Sign builds the client's signature from the current
 * AppKey. Warnings captures warning logs from the MKRequestVerification category, so a test can
 * check the reason for a refusal.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using CALNELIA.AppCore.Example.Controllers;
using Furion;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CALNELIA.AppCore.Tests;

/// <summary>Guards the /guarded sub-site (see HostFixture): its SPA fallback needs the X-Site-Key header.</summary>
public class SubSiteKeyFilter : IEndpointFilter
{
    /// <summary>
    /// The filter checks only that X-Site-Key is present. Without the header the endpoint answers
    /// 401 and next is never called.
    /// </summary>
    public ValueTask<object> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next) =>
        context.HttpContext.Request.Headers.ContainsKey("X-Site-Key") ? next(context) : ValueTask.FromResult<object>(Results.StatusCode(401));
}

[Collection("host")]
public class PipelineTests(HostFixture host)
{
    private static readonly string Proxy = "mk/api/open/static/proxy?path=";

    [Fact]
    public async Task SignedRequestsPassAndUnsignedOnlyWhenVerificationIsOff()
    {
        var client = host.CreateClient();
        var page = new Uri(client.BaseAddress, "site/index.html").ToString();
        // With verification still off, the unsigned proxy call succeeds.
        Assert.Contains("Example sub-site", await client.GetStringAsync(Proxy + Uri.EscapeDataString(page)));
        await WithVerificationAsync(async () =>
        {
            // Query parameters, sign as a parameter.
            var ts = Now();
            // The signed fields are the query's own path and timestamp. The sign parameter itself
            // is not part of the signed text.
            var sign = Sign(new() { ["path"] = page, ["timestamp"] = ts });
            Assert.Contains("Example sub-site", await client.GetStringAsync($"{Proxy}{Uri.EscapeDataString(page)}&timestamp={ts}&sign={sign}"));

            // JSON body, sign and client id in headers; the action still binds the body.
            var request = new HttpRequestMessage(HttpMethod.Post, "api/account/signin") { Content = JsonContent.Create(new { account = "pipeline", id = 7, timestamp = ts }) };
            request.Headers.Add("Mk-Request-Client-Id", "web");
            // The header name enters the signed text in lower case, next to the body fields. The
            // id is signed as the text 7, not as a number.
            request.Headers.Add("Mk-Request-Sign", Sign(new() { ["account"] = "pipeline", ["id"] = "7", ["timestamp"] = ts, ["mk-request-client-id"] = "web" }));
            Assert.True((await client.SendAsync(request)).Headers.Contains("access-token"));

            // A JSON array body has no fields to sign: the signed query passes, and the action answers its binding error.
            var array = await client.PostAsync($"api/account/signin?timestamp={ts}&sign={Sign(new() { ["timestamp"] = ts })}", JsonContent.Create(new[] { 1 }));
            // BadRequest here comes from binding the array to the action. It shows that the sign
            // check let the request through rather than refusing it.
            Assert.Equal(HttpStatusCode.BadRequest, array.StatusCode);

            // Form fields of a multipart upload, sign as a field.
            var form = new MultipartFormDataContent
            {
                { new StringContent(ts), "timestamp" },
                { new StringContent(Sign(new() { ["timestamp"] = ts })), "sign" },
                { new StringContent("signed"), "file", "signed.txt" },
            };
            var uploaded = await HostFixture.ReadJsonAsync(await client.PostAsync("mk/api/open/static/file/upload", form));
            // The timestamp and sign arrive as multipart fields beside the file, and the upload
            // answers with code 200.
            Assert.Equal(200, (int)uploaded["code"]);
        });
    }

    [Fact]
    public async Task WrongStaleOrMissingSignsAreRefusedWithAWarning()
    {
        var warnings = new Warnings();
        host.Services.GetRequiredService<ILoggerFactory>().AddProvider(warnings);
        var client = host.CreateClient();
        var ts = Now();
        // The timestamp is a minute older than the allowed window. RequestSignExpiresIn is scaled
        // from seconds to milliseconds, so with 300 seconds the timestamp lies 360000 ms in the
        // past.
        var stale = (long.Parse(ts) - (App.GetOptions<MkAppOptions>().RequestSignExpiresIn + 60) * 1000L).ToString();
        await WithVerificationAsync(async () =>
        {
            // There are three refusals: a sign made over path y while x is requested, a correct
            // sign on a stale timestamp, and no sign at all. Each case must log its own reason.
            foreach (var (query, reason) in new[]
            {
                ($"&timestamp={ts}&sign={Sign(new() { ["path"] = "y", ["timestamp"] = ts })}", "签名错误"),
                ($"&timestamp={stale}&sign={Sign(new() { ["path"] = "x", ["timestamp"] = stale })}", "签名超时"),
                ("", "无签名参数"),
            })
            {
                // The lines are cleared for each case, so a reason logged by an earlier case
                // cannot satisfy this one.
                warnings.Lines.Clear();
                var answer = await HostFixture.ReadJsonAsync(await client.GetAsync($"{Proxy}x{query}"));
                Assert.Equal(403, (int)answer["code"]);
                Assert.Equal("拒绝访问", (string)answer["msg"]);
                Assert.Contains(warnings.Lines, line => line.Contains(reason));
            }
        });
    }

    [Fact]
    public async Task EachActionCallIsLoggedToTheInformationFile()
    {
        var client = await host.SignedInClientAsync();
        // A random id makes the path unique, so a log line from an earlier request cannot match
        // it.
        var path = $"/dv/Product/{Random.Shared.NextInt64(1, long.MaxValue)}";
        await client.GetAsync(path);
        string Logged() => string.Concat(Directory.GetFiles("logs/information", "*.log", SearchOption.AllDirectories).Select(file =>
        {
            // FileShare.ReadWrite lets the files be read while the logger may still have them open
            // for writing.
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }));
        // Polls for up to about five seconds until the line shows up, then asserts the full line
        // with its request prefix.
        for (var i = 0; i < 50 && !Logged().Contains($"GET {path} 200"); i++) await Task.Delay(100);
        Assert.Contains($"[request] GET {path} 200", Logged());
    }

    [Fact]
    public async Task SubSiteAuthFilterRunsOnTheSpaFallback()
    {
        var client = host.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("guarded/some/route")).StatusCode);
        var request = new HttpRequestMessage(HttpMethod.Get, "guarded/some/route");
        request.Headers.Add("X-Site-Key", "1");
        Assert.Contains("Example sub-site", await (await client.SendAsync(request)).Content.ReadAsStringAsync());
    }

    [Fact]
    public void AMissingOrWrongAuthFilterStopsTheStart()
    {
        // Each call builds a new pipeline on the host's services and must throw. The test then
        // compares the exception's message.
        Exception Start(string filter) => Assert.ThrowsAny<Exception>(() => new ApplicationBuilder(host.Services).UseStaticSubSite(
            new StaticSubSiteSettings { BasePath = "/x", ResourcePath = "site", SpaFileName = "index.html", AuthFilterName = filter }));
        Assert.Equal("未找到授权过滤器 NoSuchFilter", Start("NoSuchFilter").Message);
        // ExampleUser is a type that exists but does not implement IEndpointFilter, so it gets a
        // message different from the unknown name.
        Assert.Equal("过滤器必须实现 IEndpointFilter", Start(nameof(ExampleUser)).Message);
    }

    private static async Task WithVerificationAsync(Func<Task> body)
    {
        var options = App.GetOptions<MkAppOptions>();
        try
        {
            // The flag lives on the shared options object, so any test running at the same time
            // also sees verification switched on.
            options.UseRequestVerification = true;
            await body();
        }
        finally
        {
            options.UseRequestVerification = false;
        }
    }

    /// <summary>
    /// Unix time in milliseconds, as text, the same unit the stale timestamp is computed in.
    /// </summary>
    private static string Now() => DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString();

    /// <summary>The client's sign: MD5 of Base64("k=v&..." in ordinal key order) + "#" + AppKey.</summary>
    private static string Sign(Dictionary<string, string> values)
    {
        // Pairs are sorted by ordinal key, so path and timestamp give "path=p&timestamp=1". That
        // text is then Base64-encoded and joined to the AppKey with "#".
        var text = string.Join("&", values.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}={p.Value}"));
        var signed = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "#" + App.GetOptions<MkAppOptions>().AppKey;
        // The result is the lower-case hex of the 16-byte MD5 hash, 32 characters long.
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(signed))).ToLowerInvariant();
    }

    private sealed class Warnings : ILoggerProvider, ILogger
    {
        public readonly ConcurrentQueue<string> Lines = new();
        /// <summary>
        /// Only the verification category gets this logger; every other category gets a logger that
        /// discards everything.
        /// </summary>
        public ILogger CreateLogger(string category) => category == "MKRequestVerification" ? this : NullLogger.Instance;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception error, Func<TState, Exception, string> format)
        {
            // Only warnings are kept, as formatted message text for the assertions to search.
            if (level == LogLevel.Warning) Lines.Enqueue(format(state, error));
        }
        public bool IsEnabled(LogLevel level) => true;
        public IDisposable BeginScope<TState>(TState state) => null;
        public void Dispose() { }
    }
}
