/*
 * Checks the size text and the one-line text of CardDisk.
 */
namespace GarbeVan.Tests;

public class CardDiskTests
{
    /// <summary>
    /// 999,999,999 bytes is 999.999 million, which rounds to "1000 МБ"; 1,500,000,000 bytes gives
    /// "1,5 ГБ" with a comma.
    /// </summary>
    [Theory]
    [InlineData(999_999_999L, "1000 МБ")]
    [InlineData(1_500_000_000L, "1,5 ГБ")]
    public void SizeText_UsesDecimalUnits(long size, string text) =>
        Assert.Equal(text, new CardDisk(1, "Card", size, "USB", "").SizeText);

    [Fact]
    public void ToString_AddsLettersOnlyWhenThereAreAny()
    {
        Assert.Equal("SD Card, 1,5 ГБ, диск E: F:", new CardDisk(1, "SD Card", 1_500_000_000, "USB", "E: F:").ToString());
        Assert.Equal("SD Card, 1,5 ГБ", new CardDisk(1, "SD Card", 1_500_000_000, "USB", "").ToString());
    }
}
