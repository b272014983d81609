/*
 * Checks that an ImageFile opens as a stream over only its slice of the file.
 */
namespace GarbeVan.Tests;

public class ImageFileTests
{
    [Fact]
    public void Open_ReadsLengthBytesFromOffset()
    {
        var path = Path.GetTempFileName();
        try
        {
            // Byte i holds i mod 256; offset 1000 and length 3000 select bytes 1000 to 3999.
            var data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(path, data);
            using var s = new ImageFile(path, 1000, 3000).Open();
            var read = new MemoryStream();
            s.CopyTo(read);
            Assert.Equal(data[1000..4000], read.ToArray());
        }
        finally { File.Delete(path); }
    }
}
