using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace ObdeNix.AIBridge.Services.Secrets;

/// <summary>
/// Defaults give 20 characters from lowercase, uppercase and digits, without symbols and without
/// look-alike characters.
/// </summary>
public sealed class SecretPasswordOptions
{
    public int Length { get; set; } = 20;
    public bool IncludeLowercase { get; set; } = true;
    public bool IncludeUppercase { get; set; } = true;
    public bool IncludeDigits { get; set; } = true;
    public bool IncludeSymbols { get; set; }
    public bool AvoidAmbiguous { get; set; } = true;
}

public sealed class SecretPasswordGenerator
{
    private const string Lowercase = "abcdefghijklmnopqrstuvwxyz";
    private const string Uppercase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Digits = "0123456789";
    private const string Symbols = "!@#$%^&*()-_=+[]{}:,.?";
    private const string AmbiguousCharacters = "0O1lI";

    public string Generate(SecretPasswordOptions? options = null)
    {
        options ??= new SecretPasswordOptions();
        var groups = BuildRequiredGroups(options).ToList();
        if (groups.Count == 0)
        {
            throw new InvalidOperationException("At least one password character group must be selected.");
        }

        // Length is kept between the number of selected groups and 256: with three groups, a
        // Length of 2 becomes 3 and a Length of 1000 becomes 256.
        var length = Math.Clamp(options.Length, Math.Max(1, groups.Count), 256);
        var characters = new List<char>(length);
        foreach (var group in groups)
        {
            characters.Add(Pick(group));
        }

        var allCharacters = string.Concat(groups);
        while (characters.Count < length)
        {
            characters.Add(Pick(allCharacters));
        }

        FisherYatesShuffle(characters);
        return string.Concat(characters);
    }

    private static IEnumerable<string> BuildRequiredGroups(SecretPasswordOptions options)
    {
        if (options.IncludeLowercase)
        {
            yield return Filter(Lowercase, options.AvoidAmbiguous);
        }

        if (options.IncludeUppercase)
        {
            yield return Filter(Uppercase, options.AvoidAmbiguous);
        }

        if (options.IncludeDigits)
        {
            yield return Filter(Digits, options.AvoidAmbiguous);
        }

        if (options.IncludeSymbols)
        {
            yield return Filter(Symbols, options.AvoidAmbiguous);
        }
    }

    private static string Filter(string characters, bool avoidAmbiguous)
    {
        return avoidAmbiguous ? new string(characters.Where(character => !AmbiguousCharacters.Contains(character)).ToArray()) : characters;
    }

    /// <summary>
    /// Throws on an empty group instead of indexing into it.
    /// </summary>
    private static char Pick(string characters)
    {
        if (string.IsNullOrEmpty(characters))
        {
            throw new InvalidOperationException("Cannot generate a password from an empty character group.");
        }

        return characters[RandomNumberGenerator.GetInt32(characters.Length)];
    }

    /// <summary>
    /// Each step swaps position index with a uniform pick from 0 to index inclusive, since
    /// GetInt32's bound is exclusive; this gives every ordering an equal chance.
    /// </summary>
    private static void FisherYatesShuffle(IList<char> characters)
    {
        for (var index = characters.Count - 1; index > 0; index--)
        {
            var swapIndex = RandomNumberGenerator.GetInt32(index + 1);
            (characters[index], characters[swapIndex]) = (characters[swapIndex], characters[index]);
        }
    }
}
