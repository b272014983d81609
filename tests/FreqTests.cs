/*
 * Checks which frequency texts Freq.Parse turns into hertz, which texts it refuses, and that the
 * output of Format parses back.
 */
namespace GarbeVan.Tests;

public class FreqTests
{
    /// <summary>
    /// Accepted ranges are 144 up to 147.999 MHz except 145.8–146, and 420 up to 474.999 MHz except
    /// 435–438; spaces, a comma and the МГц unit are allowed.
    /// </summary>
    [Theory]
    [InlineData("144", 144_000_000L)]
    [InlineData("147.999", 147_999_000L)]
    [InlineData("145.799", 145_799_000L)]
    [InlineData("146.001", 146_001_000L)]
    [InlineData("420", 420_000_000L)]
    [InlineData("434.999", 434_999_000L)]
    [InlineData("438.001", 438_001_000L)]
    [InlineData("474.999", 474_999_000L)]
    [InlineData(" 438,800 МГц ", 438_800_000L)]
    public void Parse_AcceptsInsideBandsAndOutsideSatelliteSegments(string text, long hz) =>
        Assert.Equal(hz, Freq.Parse(text));

    /// <summary>
    /// Each band top and each edge of an excluded segment is itself refused, as are an empty text
    /// and any sign.
    /// </summary>
    [Theory]
    [InlineData("143.999")]
    [InlineData("148")]
    [InlineData("145.8")]
    [InlineData("146")]
    [InlineData("419.999")]
    [InlineData("435")]
    [InlineData("438")]
    [InlineData("475")]
    [InlineData("")]
    [InlineData("-438.8")]
    [InlineData("+438.8")]
    public void Parse_RefusesBandTopsSatelliteEdgesEmptyAndSigned(string text) =>
        Assert.Null(Freq.Parse(text));

    [Fact]
    public void Format_GivesRussianCommaThatParseReadsBack()
    {
        Assert.Equal("438,800", Freq.Format(438_800_000));
        Assert.Equal(438_800_000L, Freq.Parse(Freq.Format(438_800_000)));
    }
}
