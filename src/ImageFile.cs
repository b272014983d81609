using System.Text.Json.Serialization;

namespace GarbeVan;

/// <summary>
/// Участок файла на диске: путь, смещение и длина.
/// Сам образ в память не читается.
/// </summary>
public sealed record ImageFile(string Path, long Offset, long Length)
{
    /// <summary>Открывает чтение с начала этих байтов; читается не больше Length байтов.</summary>
    public Stream Open()
    {
        var fs = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        // Reading starts at Offset; the caller must give an offset within the file.
        fs.Seek(Offset, SeekOrigin.Begin);
        // The SubStream owns the FileStream and closes it when it is disposed.
        return new SubStream(fs, Length);
    }
}

/// <summary>
/// Поток только для чтения, который видит не больше отведённых ему байтов внутреннего потока.
/// </summary>
public sealed class SubStream(Stream inner, long length) : Stream
{
    private long _pos;
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => length;
    public override long Position { get => _pos; set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    public override int Read(Span<byte> buffer)
    {
        var left = length - _pos;
        if (left <= 0) return 0;
        // The request is trimmed to the bytes left, so a read never goes past Length even when the
        // file holds more data.
        if (buffer.Length > left) buffer = buffer[..(int)left];
        var n = inner.Read(buffer);
        // Short reads from the inner stream only advance the position by what was actually read;
        // end of file before Length simply ends the stream early.
        _pos += n;
        return n;
    }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
}

/// <summary>
/// Описание образа для записи: ссылка, контрольные суммы, размеры и дата.
/// </summary>
public sealed class ImageInfo
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("image_sha256")] public string ImageSha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("image_size")] public long ImageSize { get; set; }
    [JsonPropertyName("date")] public string Date { get; set; } = "";
}
