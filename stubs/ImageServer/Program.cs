// Stand-in for the image server behind ImageSource.ManifestUrl. It serves one image file and the
// description of it, computed from the file itself:
//   dotnet run --project stubs/ImageServer -- --image FILE --urls http://127.0.0.1:5080
// GET /jalrovex-pi.json gives url, sha256, size and date; GET /<file name> gives the file, with
// byte ranges.
using System.Security.Cryptography;

ImageServer.Create(args).Run();

/// <summary>Сервер образа: описание и сам файл.</summary>
public static class ImageServer
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        var image = Path.GetFullPath(app.Configuration["image"] ?? throw new ArgumentException("Нужен --image FILE"));
        var name = Path.GetFileName(image);
        app.MapGet("/jalrovex-pi.json", (HttpRequest req) =>
        {
            var file = new FileInfo(image);
            using var fs = file.OpenRead();
            return Results.Json(new
            {
                url = $"{req.Scheme}://{req.Host}/{Uri.EscapeDataString(name)}",
                sha256 = Convert.ToHexStringLower(SHA256.HashData(fs)),
                size = file.Length,
                date = file.LastWriteTimeUtc.ToString("yyyy-MM-dd"),
            });
        });
        app.MapGet("/" + name, () => Results.File(image, "application/octet-stream", enableRangeProcessing: true));
        return app;
    }
}
