using EvvaDex.Core.Licensing;

namespace EvvaDex.Tests;

public sealed class ActivationCodeTests
{
    [Fact]
    public void NormalizeTrimsAndUppercasesAWellFormedCode()
        => Assert.Equal("JKS-0A1B2C-3D4E5F-6G7H8J-9KMNPQ", ActivationCode.Normalize("  jks-0a1b2c-3d4e5f-6g7h8j-9kmnpq "));

    [Theory]
    [InlineData(null)]
    [InlineData("ABC-0A1B2C-3D4E5F-6G7H8J-9KMNPQ")]
    [InlineData("JKS-0A1B2C-3D4E5F-6G7H8J")]
    [InlineData("JKS-0A1B2C-3D4E5F-6G7H8J-9KMNP")]
    [InlineData("JKS-0A1B2C-3D4E5F-6G7H8J-9KMNPI")]
    public void NormalizeRejectsMalformedCodes(string? code) => Assert.Null(ActivationCode.Normalize(code));

    /// <summary>
    /// Trimmed, this code is valid; the trailing spaces alone push it past the length check.
    /// </summary>
    [Fact]
    public void NormalizeRejectsOverlongInputBeforeTrimming()
        => Assert.Null(ActivationCode.Normalize("JKS-0A1B2C-3D4E5F-6G7H8J-9KMNPQ" + new string(' ', 100)));
}
