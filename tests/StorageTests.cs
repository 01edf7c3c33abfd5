/*
 * Tests the storage endpoints of the shared host: base64 image uploads, multipart file uploads,
 * the proxy and the download. Each upload is checked twice, through the URL the answer returns and
 * through the file on disk. SaveRoot and the file name taken from that URL tie the two together.
 * The proxy and download requests point back at the host's own sub-site page, so they need nothing
 * outside the test run.
 */
using System.Net.Http.Json;
using System.Text;

namespace CALNELIA.AppCore.Tests;

[Collection("host")]
public class StorageTests(HostFixture host)
{
    private const string Api = "mk/api/open/static/";
    /// <summary>
    /// Saved files are read back from the uploads folder under the test binaries' directory.
    /// </summary>
    private static readonly string SaveRoot = Path.Combine(AppContext.BaseDirectory, "uploads");

    [Fact]
    public async Task Base64ImagesAreSavedAndServedBackOtherDataRefused()
    {
        var client = host.CreateClient();
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D];
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10, 0x4A, 0x46, 0x49, 0x46];
        var named = $"storage-{Guid.NewGuid():N}.jpg";
        // Three uploads are made: plain base64, a data URL with its prefix, and a client file name
        // that is kept whole. ext is the expected end of the returned URL.
        foreach (var (query, body, bytes, ext) in new[]
        {
            ("", Convert.ToBase64String(png), png, ".png"),
            ("", "data:image/png;base64," + Convert.ToBase64String(png), png, ".png"),
            ("?clientFileName=" + named, Convert.ToBase64String(jpeg), jpeg, named),
        })
        {
            var url = await UrlAsync(await client.PostAsJsonAsync(Api + "base64image/upload" + query, body));
            Assert.EndsWith(ext, url);
            // The saved file's name is the last segment of the URL, and its bytes must equal the
            // decoded input.
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(SaveRoot, Path.GetFileName(url))));
            Assert.Equal(bytes, await client.GetByteArrayAsync(url));
        }
        var text = Convert.ToBase64String(Encoding.UTF8.GetBytes("plain text"));
        // Base64 of text that is not an image is refused with a message instead of a URL.
        var refused = await HostFixture.ReadJsonAsync(await client.PostAsJsonAsync(Api + "base64image/upload", text));
        Assert.Equal("上传图片不合法！", (string)refused["msg"]);
    }

    [Fact]
    public async Task FilesAreSavedUnderARandomOrTheirOwnNameDisallowedExtensionsRefused()
    {
        var client = host.CreateClient();
        var name = $"storage-{Guid.NewGuid():N}.TXT";
        var random = await UrlAsync(await UploadAsync(client, name, null));
        // Without isRandomFileName the name is replaced. Only the extension is kept, with its case
        // as sent.
        Assert.NotEqual("/uploads/" + name, random);
        Assert.EndsWith(".TXT", random);
        // Own name: only the file name is kept, nothing is written outside the storage folder.
        var own = await UrlAsync(await UploadAsync(client, "../" + name, "0"));
        Assert.Equal("/uploads/" + name, own);
        Assert.True(File.Exists(Path.Combine(SaveRoot, name)));
        Assert.Equal("storage file", await client.GetStringAsync(own));
        // Both an extension outside the allowed ones and no extension at all are refused.
        foreach (var disallowed in new[] { "run.exe", "noextension" })
        {
            var refused = await HostFixture.ReadJsonAsync(await UploadAsync(client, disallowed, "0"));
            Assert.Equal("上传文件不合法！", (string)refused["msg"]);
        }
        // A refused upload leaves no file behind under the name that was sent.
        Assert.False(File.Exists(Path.Combine(SaveRoot, "run.exe")));
    }

    [Fact]
    public async Task ProxyStreamsTheContentAtTheUrl()
    {
        var client = host.CreateClient();
        var page = new Uri(client.BaseAddress, "site/index.html");
        var proxied = await client.GetStringAsync(Api + "proxy?path=" + Uri.EscapeDataString(page.ToString()));
        Assert.Equal(await client.GetStringAsync(page), proxied);
        // Only the hosts in ProxyAllowedHosts (the example lists 127.0.0.1): the same page by another name is refused.
        var other = new UriBuilder(page) { Host = "localhost" }.Uri;
        Assert.False((await client.GetAsync(Api + "proxy?path=" + Uri.EscapeDataString(other.ToString()))).IsSuccessStatusCode);
    }

    [Fact]
    public async Task DownloadAnswersAnAttachmentNamedAfterThePath()
    {
        var client = host.CreateClient();
        var response = await client.GetAsync(Api + "download?path=" + Uri.EscapeDataString(new Uri(client.BaseAddress, "site/index.html").ToString()));
        Assert.Equal("attachment", response.Content.Headers.ContentDisposition.DispositionType);
        Assert.Equal("index.html", response.Content.Headers.ContentDisposition.FileName);
        Assert.Contains("Example sub-site", await response.Content.ReadAsStringAsync());
        // A path without a file name gets a random one.
        var unnamed = await client.GetAsync(Api + "download?path=" + Uri.EscapeDataString(new Uri(client.BaseAddress, "site/").ToString()));
        Assert.EndsWith(".unkwon", unnamed.Content.Headers.ContentDisposition.FileName);
        // The same page under the host name localhost is refused, as it is for the proxy.
        var other = new UriBuilder(new Uri(client.BaseAddress, "site/index.html")) { Host = "localhost" }.Uri;
        Assert.False((await client.GetAsync(Api + "download?path=" + Uri.EscapeDataString(other.ToString()))).IsSuccessStatusCode);
    }

    /// <summary>
    /// A null isRandomFileName leaves the field out of the form, so the server applies its default.
    /// The tests send 0 to keep the client's name.
    /// </summary>
    private static Task<HttpResponseMessage> UploadAsync(HttpClient client, string fileName, string isRandomFileName)
    {
        var form = new MultipartFormDataContent { { new StringContent("storage file"), "file", fileName } };
        if (isRandomFileName != null) form.Add(new StringContent(isRandomFileName), "isRandomFileName");
        return client.PostAsync(Api + "file/upload", form);
    }

    /// <summary>
    /// Fails the test unless the answer's code is 200, then returns data.url, for example
    /// /uploads/name.TXT.
    /// </summary>
    private static async Task<string> UrlAsync(HttpResponseMessage response)
    {
        var json = await HostFixture.ReadJsonAsync(response);
        Assert.Equal(200, (int)json["code"]);
        return (string)json["data"]["url"];
    }
}
