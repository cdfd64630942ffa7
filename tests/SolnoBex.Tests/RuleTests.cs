/*
 * Checks Downloads.Fetch, AppFolder.CarryOldFolder and the ProductLanguage lookups. The Fetch
 * tests download from an in-memory handler that serves one byte array at one address, so no
 * network is used. They then compare the saved file and its SHA-256 with the source bytes. Each
 * test works in a fresh temporary folder.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Sydeza.Core;
using SYVIREN.Product;
using Xunit;

namespace SolnoBex.Tests;

/// <summary>The rules under the jobs in the plain .NET parts: Downloads, AppFolder, ProductLanguage.</summary>
public class RuleTests
{
    /// <summary>Serves bytes at one address, with Range support, and refuses every other address.</summary>
    sealed class Server(byte[] bytes, string address) : HttpMessageHandler
    {
        /// <summary>
        /// Each request is logged as its URI and range text, refused ones too; the lock keeps the
        /// list whole if requests overlap.
        /// </summary>
        internal readonly List<string> Requests = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Only the first range of a Range header is honoured.
            var range = request.Headers.Range?.Ranges.First();
            lock (Requests) Requests.Add(request.RequestUri + " " + range);
            if (request.RequestUri!.ToString() != address) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
            // With no range the whole array is served; an open range such as "bytes=1000-" on 4096
            // bytes has no To, so it runs to the last byte: from 1000, to 4095, 3096 bytes.
            long from = range?.From ?? 0, to = range?.To ?? bytes.Length - 1;
            var content = new ByteArrayContent(bytes, (int)from, (int)(to - from + 1));
            // A plain request gets 200 with the whole body, and a ranged one gets 206 with
            // Content-Range.
            if (range is null) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
            content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, bytes.Length);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = content });
        }
    }

    /// <summary>
    /// Each call makes a new uniquely named temp folder, so tests never share files.
    /// </summary>
    static string Folder() => Directory.CreateTempSubdirectory("solnobex-rules-").FullName;

    [Fact]
    public async Task FetchMovesToTheNextAddressAfterAFailure()
    {
        var bytes = RandomNumberGenerator.GetBytes(4096);
        var server = new Server(bytes, "https://second.test/file");
        var path = Path.Combine(Folder(), "file.bin");
        var result = await Downloads.Fetch(new HttpClient(server), ["https://first.test/file", "https://second.test/file"], path,
            bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)), CancellationToken.None);
        Assert.True(result.Success, result.Message);
        // The first address answers 503, so two attempts are counted, and Requests[0] shows it was
        // tried first.
        Assert.Equal(2, result.Attempts);
        Assert.StartsWith("https://first.test/file", server.Requests[0]);
        Assert.Equal(bytes, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task FetchJoinsPiecesForLargeFiles()
    {
        // Going 12345 bytes past PiecesFrom makes Fetch split the file into pieces.
        var bytes = RandomNumberGenerator.GetBytes((int)Downloads.PiecesFrom + 12345);
        var server = new Server(bytes, "https://host.test/big");
        var path = Path.Combine(Folder(), "big.bin");
        var result = await Downloads.Fetch(new HttpClient(server), ["https://host.test/big"], path,
            bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)), CancellationToken.None);
        Assert.True(result.Success, result.Message);
        Assert.Equal(bytes, File.ReadAllBytes(path));
        // One request per piece, by ceiling division: with 10 bytes and pieces of 4, (10 + 3) / 4
        // = 3.
        Assert.Equal((bytes.Length + Downloads.PieceSizeFor(bytes.Length) - 1) / Downloads.PieceSizeFor(bytes.Length), server.Requests.Count);
        // The pieces' working folder must be gone once they are joined.
        Assert.False(Directory.Exists(path + ".part.pieces"));
    }

    [Fact]
    public void CarryOldFolderMovesOrMergesWithoutOverwriting()
    {
        var home = Folder();
        // XDG_DATA_HOME points the app folders into the temp home; the variable is set for the
        // whole process and is not restored.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        string was = Path.Combine(home, "Sydeza"), now = Path.Combine(home, "SYVIREN");
        Directory.CreateDirectory(Path.Combine(was, "notes"));
        File.WriteAllText(Path.Combine(was, "notes", "a.md"), "old note");
        AppFolder.CarryOldFolder();
        Assert.Equal("old note", File.ReadAllText(Path.Combine(now, "notes", "a.md")));
        Assert.False(Directory.Exists(was));
        Assert.Equal(now, AppFolder.Local);

        // In the second round the old folder comes back with a clashing settings.json. The newer
        // copy stays, b.txt is carried over, and the old folder is renamed with ".old" and
        // reported in the log.
        Directory.CreateDirectory(was);
        File.WriteAllText(Path.Combine(was, "settings.json"), "{\"old\":true}");
        File.WriteAllText(Path.Combine(was, "b.txt"), "only old");
        File.WriteAllText(Path.Combine(now, "settings.json"), "{\"new\":true}");
        var log = new List<string>();
        AppFolder.CarryOldFolder(log.Add);
        Assert.Equal("{\"new\":true}", File.ReadAllText(Path.Combine(now, "settings.json")));
        Assert.Equal("only old", File.ReadAllText(Path.Combine(now, "b.txt")));
        Assert.False(Directory.Exists(was));
        Assert.True(File.Exists(Path.Combine(was + ".old", "b.txt")));
        Assert.Contains(log, line => line.Contains("is kept as"));
    }

    /// <summary>
    /// The region picks the Chinese script, pt_BR gives plain "pt", and an unknown code falls back
    /// to "en"; both "_" and "-" separators are accepted.
    /// </summary>
    [Theory]
    [InlineData("zh_TW", "zh-Hant")]
    [InlineData("zh-SG", "zh-Hans")]
    [InlineData("pt_BR", "pt")]
    [InlineData("xx-YY", "en")]
    public void ResolvePicksTheLanguageByRegion(string code, string language) => Assert.Equal(language, ProductLanguage.Resolve(code));

    [Fact]
    public void TextTranslatesAndFallsBackToTheKey()
    {
        Assert.Equal("Installieren", ProductLanguage.Text("Install", "de"));
        Assert.Equal("Install", ProductLanguage.Text("Install", "en"));
        // Text with no translation comes back as the key itself.
        Assert.Equal("No such text", ProductLanguage.Text("No such text", "ja"));
    }
}
