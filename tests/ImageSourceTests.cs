/*
 * Drives ImageSource.GetInfo and Ensure against a local image server that serves 3,000,000 random
 * bytes and their description. xUnit builds a fresh instance for each test, so every test gets new
 * bytes, a new directory and a new server. Tests arrange the cache by hand, then check the status
 * lines and the bytes read back.
 */
using Microsoft.AspNetCore.Builder;

namespace GarbeVan.Tests;

/// <summary>
/// ImageSource против заглушки сервера образа на 127.0.0.1 и свободном порту; кэш — во временном
/// XDG_DATA_HOME.
/// </summary>
public sealed class ImageSourceTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("garbevan-").FullName;
    private readonly byte[] _image = new byte[3_000_000];
    private readonly List<string> _status = [];
    private WebApplication? _server;

    /// <summary>
    /// This is where Ensure is expected to leave the finished image; a partial download is this
    /// path plus .part.
    /// </summary>
    private string Cached => Path.Combine(ImageSource.CacheDir, "jalrovex-pi.img");

    public Task InitializeAsync()
    {
        Random.Shared.NextBytes(_image);
        Directory.CreateDirectory(Path.Combine(_dir, "data"));
        // This is set before the first GetInfo, so CacheDir falls inside the temporary directory
        // and is deleted with it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
        return Serve(_image);
    }

    public async Task DisposeAsync()
    {
        if (_server != null) await _server.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    private async Task Serve(byte[] data)
    {
        if (_server != null) await _server.DisposeAsync();
        // The served file name makes the file URL end in /jalrovex-pi.img, as
        // GetInfo_ReadsTheDescriptionOfTheServedFile expects.
        var image = Path.Combine(_dir, "jalrovex-pi.img");
        await File.WriteAllBytesAsync(image, data);
        // Port 0 lets the system pick a free port, and the real port is known only after
        // StartAsync, so the manifest URL is set last.
        _server = ImageServer.Create(["--image", image, "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _server.StartAsync();
        Environment.SetEnvironmentVariable("JALROVEX_MANIFEST_URL", _server.Urls.First() + "/jalrovex-pi.json");
    }

    /// <summary>
    /// Progress is ignored; status lines are collected so tests can assert which path Ensure took.
    /// </summary>
    private Task<ImageFile> Ensure(ImageInfo info) => ImageSource.Ensure(info, (_, _, _) => { }, _status.Add, CancellationToken.None);

    private static byte[] Read(ImageFile file)
    {
        using var s = file.Open();
        var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    [Fact]
    public async Task GetInfo_ReadsTheDescriptionOfTheServedFile()
    {
        var info = await ImageSource.GetInfo(CancellationToken.None);
        Assert.Equal(_server!.Urls.First() + "/jalrovex-pi.img", info.Url);
        Assert.Equal(_image.Length, info.Size);
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(_image)), info.Sha256);
    }

    [Fact]
    public async Task GetInfo_RefusesTheDescriptionOfAnEmptyImage()
    {
        await Serve([]);
        var e = await Assert.ThrowsAsync<IOException>(() => ImageSource.GetInfo(CancellationToken.None));
        Assert.Contains("неполное", e.Message);
    }

    [Fact]
    public async Task Ensure_DownloadsIntoTheCacheAndRemovesOtherFiles()
    {
        Directory.CreateDirectory(ImageSource.CacheDir);
        var stray = Path.Combine(ImageSource.CacheDir, "old.img");
        File.WriteAllText(stray, "old");
        var file = await Ensure(await ImageSource.GetInfo(CancellationToken.None));
        Assert.Equal(new ImageFile(Cached, 0, _image.Length), file);
        Assert.Equal(_image, Read(file));
        Assert.False(File.Exists(stray));
    }

    [Fact]
    public async Task Ensure_ResumesAPartialDownloadWithARangeRequest()
    {
        Directory.CreateDirectory(ImageSource.CacheDir);
        // This holds the first 1,000,000 of the 3,000,000 bytes; the rest must come from a range
        // request.
        File.WriteAllBytes(Cached + ".part", _image[..1_000_000]);
        var file = await Ensure(await ImageSource.GetInfo(CancellationToken.None));
        Assert.Contains("Продолжаю скачивание образа", _status);
        Assert.Equal(_image, Read(file));
    }

    [Fact]
    public async Task Ensure_DiscardsAPartialDownloadLongerThanTheImage()
    {
        Directory.CreateDirectory(ImageSource.CacheDir);
        // A partial file 10 bytes longer than the image cannot be resumed, so Ensure starts over.
        File.WriteAllBytes(Cached + ".part", new byte[_image.Length + 10]);
        var file = await Ensure(await ImageSource.GetInfo(CancellationToken.None));
        Assert.Contains("Скачиваю образ", _status);
        Assert.Equal(_image, Read(file));
    }

    [Fact]
    public async Task Ensure_DeletesThePartialDownloadWhenTheChecksumDiffers()
    {
        var info = await ImageSource.GetInfo(CancellationToken.None);
        // Any checksum that differs from the served bytes makes the final check fail.
        info.Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<IOException>(() => Ensure(info));
        Assert.False(File.Exists(Cached + ".part"));
        Assert.False(File.Exists(Cached));
    }

    [Fact]
    public async Task Ensure_ReusesAFinishedImageWithoutTheServer()
    {
        var info = await ImageSource.GetInfo(CancellationToken.None);
        await Ensure(info);
        // With the server stopped, success shows that the finished image was checked locally, and
        // the status list holds only the reuse message.
        await _server!.StopAsync();
        _status.Clear();
        var file = await Ensure(info);
        Assert.Equal(["Образ уже скачан раньше, проверяю его"], _status);
        Assert.Equal(_image, Read(file));
    }
}
