/*
 * Tests SecretPasswordGenerator.Generate on its length limits, on the character groups chosen in
 * SecretPasswordOptions, and on the look-alike characters 0, O, 1, l and I, which never appear.
 */
using ObdeNix.AIBridge.Services.Secrets;

namespace ObdeNix.AIBridge.Tests;

public class SecretPasswordGeneratorTests
{
    /// <summary>
    /// A request of 2 is raised to 4, 500 is cut to 256, and 20 is kept. Lowercase, uppercase,
    /// digits and symbols each appear at least once.
    /// </summary>
    [Theory]
    [InlineData(2, 4)]
    [InlineData(500, 256)]
    [InlineData(20, 20)]
    public void LengthIsBoundedAndEachChosenGroupAppears(int requested, int expected)
    {
        var options = new SecretPasswordOptions { Length = requested, IncludeSymbols = true };

        string password = new SecretPasswordGenerator().Generate(options);

        Assert.Equal(expected, password.Length);
        Assert.Contains(password, char.IsLower);
        Assert.Contains(password, char.IsUpper);
        Assert.Contains(password, char.IsDigit);
        Assert.Contains(password, c => "!@#$%^&*()-_=+[]{}:,.?".Contains(c));
        Assert.DoesNotContain(password, c => "0O1lI".Contains(c));
    }

    [Fact]
    public void NoChosenGroupIsRefused()
    {
        // With lowercase, uppercase and digits off and symbols left at their default, Generate
        // throws InvalidOperationException.
        var options = new SecretPasswordOptions { IncludeLowercase = false, IncludeUppercase = false, IncludeDigits = false };

        Assert.Throws<InvalidOperationException>(() => new SecretPasswordGenerator().Generate(options));
    }
}
