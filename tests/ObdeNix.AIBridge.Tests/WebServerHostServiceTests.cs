/*
 * Runs HTTP tests against the real web server host. A class fixture writes a loopback address with
 * a free port into the web server settings, starts the singleton host from those settings and
 * points a shared HttpClient at the host's URL. After the class's tests it disposes the client and
 * stops the host. Before each test, the test class makes sure an enabled admin/admin user exists.
 * The tests then check health, login with token validation, rejection of bad credentials and the
 * 404 answer for an unknown prompt endpoint.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services;

namespace ObdeNix.AIBridge.Tests;

/// <summary>
/// Starts the web server once, from the web server settings, on a free port of 127.0.0.1.
/// </summary>
public sealed class WebServerFixture : IAsyncLifetime
{
    public HttpClient Client { get; } = new();

    public async Task InitializeAsync()
    {
        // Binding to port 0 lets the operating system pick an unused port. The listener is stopped
        // right away so the host can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // The settings are updated first because StartAsync is given the stored WebServer section,
        // not this new object.
        WebServerSetting.Instance.Update(new WebServerInfo { Protocol = "HTTP", Host = "127.0.0.1", Port = port });
        await WebServerHostService.Instance.StartAsync(WebServerSetting.Instance.Setting.WebServer);
        // The client uses the URL the host reports, so requests go wherever the host actually
        // listens.
        Client.BaseAddress = new Uri(WebServerHostService.Instance.CurrentUrl);
    }

    public async Task DisposeAsync()
    {
        Client.Dispose();
        await WebServerHostService.Instance.StopAsync();
    }
}

[Collection("Settings")]
public sealed class WebServerHostServiceTests : IClassFixture<WebServerFixture>
{
    private readonly HttpClient _client;

    public WebServerHostServiceTests(WebServerFixture fixture)
    {
        _client = fixture.Client;
        // Another settings test may have replaced the users; the default admin is put back.
        var users = UserSetting.Instance.Setting.Users;
        // xUnit builds a new test class instance for each test, so this check runs before every
        // test. Existing users are kept, and the admin is appended to them.
        if (UserSetting.Instance.FindEnabledUser("admin", "admin") == null)
            UserSetting.Instance.ReplaceAll(users.Append(new UserInfo { Username = "admin", Password = "admin", Name = "admin", Role = "Admin" }).ToList());
    }

    [Fact]
    public async Task Health_AnswersHealthy()
    {
        var body = await _client.GetFromJsonAsync<JsonElement>("/health");

        Assert.Equal("Healthy", body.GetProperty("message").GetString());
    }

    [Fact]
    public async Task UserAuth_GivesTokenThatValidates()
    {
        var response = await _client.PostAsJsonAsync("/user/auth", new { username = "admin", password = "admin" });
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("Bearer", body.GetProperty("tokenType").GetString());
        // The response carries the token without its scheme, so the Bearer prefix is added before
        // the header-style validation.
        Assert.True(JwtTokenService.Instance.TryValidateBearerToken("Bearer " + body.GetProperty("token").GetString(), out var user, out _));
        Assert.Equal("admin", user!.Username);
    }

    /// <summary>
    /// A wrong password is refused as unauthorized. A whitespace-only password is answered as a bad
    /// request instead.
    /// </summary>
    [Theory]
    [InlineData("admin", "wrong", HttpStatusCode.Unauthorized)]
    [InlineData("admin", " ", HttpStatusCode.BadRequest)]
    public async Task UserAuth_RejectsBadCredentials(string username, string password, HttpStatusCode expected)
    {
        var response = await _client.PostAsJsonAsync("/user/auth", new { username, password });

        Assert.Equal(expected, response.StatusCode);
    }

    [Fact]
    public async Task UnknownPromptEndpoint_Answers404WithJsonBody()
    {
        // The path segment after /api comes back as the endpoint name in the 404 JSON body.
        var response = await _client.GetAsync("/api/x");
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Equal("x", body.GetProperty("endpoint").GetString());
        Assert.Equal("Prompt endpoint was not found or is stopped.", body.GetProperty("errorMessage").GetString());
    }
}
