/*
 * Tests JwtTokenService.TryValidateBearerToken against tokens stored in JwtTokenSetting and users
 * stored in UserSetting. The Settings collection runs it one test at a time alongside the other
 * tests that change these singletons. Admin needs an "admin" user to be present in the settings.
 */
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services;

namespace ObdeNix.AIBridge.Tests;

[Collection("Settings")]
public class JwtTokenServiceTests
{
    private static UserInfo Admin => UserSetting.Instance.Setting.Users.First(user => user.Username == "admin");

    [Fact]
    public void MissingBearerUnknownExpiredAndRevokedTokensAreRejected()
    {
        JwtTokenInfo revoked = JwtTokenService.Instance.CreateToken(Admin);
        JwtTokenSetting.Instance.RemoveToken(revoked.Id);
        var expired = new JwtTokenInfo
        {
            Id = Guid.NewGuid().ToString(),
            Username = "admin",
            Jwt = "expired.jwt.value",
            CreatedAt = DateTimeOffset.Now.AddHours(-2),
            ExpiresAt = DateTimeOffset.Now.AddSeconds(-1)
        };
        JwtTokenSetting.Instance.AddToken(expired);
        JwtTokenInfo valid = JwtTokenService.Instance.CreateToken(Admin);

        // The valid token, sent without the "Bearer " prefix, is treated as no token at all.
        Assert.False(JwtTokenService.Instance.TryValidateBearerToken(valid.Jwt, out _, out string missing));
        Assert.Equal("Bearer token is required.", missing);
        // The expired token (ExpiresAt one second ago) and the revoked one (removed from
        // JwtTokenSetting) get the same error message.
        foreach (string jwt in new[] { expired.Jwt, revoked.Jwt })
        {
            Assert.False(JwtTokenService.Instance.TryValidateBearerToken("Bearer " + jwt, out _, out string error));
            Assert.Equal("Bearer token is invalid, expired or revoked.", error);
        }
    }

    [Fact]
    public void TokenOfDisabledUserIsRejected()
    {
        List<UserInfo> original = UserSetting.Instance.Setting.Users.ToList();
        try
        {
            var bob = new UserInfo { Username = "bob", Password = "pw", Name = "Bob" };
            UserSetting.Instance.ReplaceAll(original.Append(bob));
            JwtTokenInfo token = JwtTokenService.Instance.CreateToken(bob);
            // The user is disabled only after the token exists, so validation must check the
            // user's state at validation time.
            bob.IsEnabled = false;

            Assert.False(JwtTokenService.Instance.TryValidateBearerToken("Bearer " + token.Jwt, out UserInfo? user, out string error));
            Assert.Null(user);
            Assert.Equal("Bearer token user is disabled or does not exist.", error);
        }
        finally
        {
            // Restores the user list so that bob does not remain in the shared settings.
            UserSetting.Instance.ReplaceAll(original);
        }
    }
}
