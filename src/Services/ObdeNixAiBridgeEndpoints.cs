/*
 * Registers the bridge's HTTP routes: two status routes, a login route that exchanges a username
 * and password for a bearer JWT, and the prompt runtime routes under /api. Both prompt routes go
 * through one shared handler. That handler finds a started prompt by its endpoint name, checks the
 * bearer token only when that prompt requires auth, parses the request, and passes the parsed data
 * to the prompt runtime service. Progress and failures are written both to the caller's writeLog
 * callback and to the per-prompt runtime log. Every response the handler returns is a
 * PromptRuntimeApiResponse whose status code matches the outcome.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services.Runtime;
using System.Diagnostics;

namespace ObdeNix.AIBridge.Services
{
    internal static class ObdeNixAiBridgeEndpoints
    {
        /// <summary>
        /// Extension method on the route builder; writeLog receives one line per request plus the
        /// outcome of each login or prompt run.
        /// </summary>
        public static void MapObdeNixAiBridgeEndpoints(this IEndpointRouteBuilder endpoints, Action<string> writeLog)
        {
            endpoints.MapGet("/", () => TypedResults.Ok(new WebServerStatusResponse(
                "ObdeNix.AIBridge web server is running.",
                DateTimeOffset.Now)));

            endpoints.MapGet("/health", () => TypedResults.Ok(new WebServerStatusResponse(
                "Healthy",
                DateTimeOffset.Now)));

            // The typed Results union lists the three outcomes: 400 when either credential is
            // blank or whitespace, 401 when no enabled user matches, otherwise 200 with the token
            // and its creation and expiry times.
            endpoints.MapPost("/user/auth", Results<Ok<UserAuthResponse>, UnauthorizedHttpResult, BadRequest<AuthErrorResponse>> (UserAuthRequest request) =>
            {
                writeLog("POST /user/auth");

                if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password))
                {
                    return TypedResults.BadRequest(new AuthErrorResponse("Username and password are required."));
                }

                var user = UserSetting.Instance.FindEnabledUser(request.Username, request.Password);

                if (user == null)
                {
                    // Only the username goes to the log; the password is not written.
                    writeLog($"Authentication failed for user '{request.Username}'.");
                    return TypedResults.Unauthorized();
                }

                var token = JwtTokenService.Instance.CreateToken(user);
                writeLog($"JWT token created for user '{user.Username}'. Expires at {token.ExpiresAt:yyyy-MM-dd HH:mm:ss}.");

                return TypedResults.Ok(new UserAuthResponse(
                    token.Jwt,
                    "Bearer",
                    token.CreatedAt,
                    token.ExpiresAt));
            });

            // This three-segment path cannot collide with the two-segment route below; it only
            // differs by passing isChat true to the handler, which changes the logged path and the
            // parser call.
            endpoints.MapPost("/api/{endpoint}/chat", async (string endpoint, HttpContext context, CancellationToken cancellationToken) =>
            {
                return await HandlePromptRuntimeRequestAsync(endpoint, context, isChat: true, writeLog, cancellationToken);
            });

            // Only GET, POST and PUT match this route.
            endpoints.MapMethods("/api/{endpoint}", new[] { "GET", "POST", "PUT" }, async (string endpoint, HttpContext context, CancellationToken cancellationToken) =>
            {
                return await HandlePromptRuntimeRequestAsync(endpoint, context, isChat: false, writeLog, cancellationToken);
            });
        }

        private static async Task<IResult> HandlePromptRuntimeRequestAsync(
            string endpoint,
            HttpContext context,
            bool isChat,
            Action<string> writeLog,
            CancellationToken cancellationToken)
        {
            // Raw timestamp taken before any work and stored on requestData later, so durations
            // can be measured from arrival.
            var requestStartedTimestamp = Stopwatch.GetTimestamp();
            // Without a trace identifier, a new GUID in "N" format (32 hex digits, no dashes) is
            // cut to its first 12 characters.
            var requestId = string.IsNullOrWhiteSpace(context.TraceIdentifier)
                ? Guid.NewGuid().ToString("N")[..12]
                : context.TraceIdentifier;
            var method = context.Request.Method;
            var endpointPath = isChat ? $"/api/{endpoint}/chat" : $"/api/{endpoint}";
            writeLog($"{method} {endpointPath}");

            // The lookup runs before the auth check, so an unknown or stopped endpoint answers 404
            // even without a token.
            var prompt = FindStartedPrompt(endpoint);
            if (prompt == null)
            {
                return Results.Json(new PromptRuntimeApiResponse(
                    endpoint,
                    string.Empty,
                    string.Empty,
                    "Prompt endpoint was not found or is stopped.",
                    DateTimeOffset.Now), statusCode: StatusCodes.Status404NotFound);
            }

            PromptRuntimeLogService.Instance.LogLocalized(prompt, "RuntimeRequestReceived", "Request received. RequestId={0}; Method={1}; Endpoint={2}.", requestId, method, endpointPath);

            if (prompt.RequireAuth)
            {
                var authorizationHeader = context.Request.Headers.Authorization.ToString();
                // The validated token details are discarded; only pass or fail and the error
                // message are used.
                if (!JwtTokenService.Instance.TryValidateBearerToken(authorizationHeader, out _, out var authErrorMessage))
                {
                    writeLog($"Unauthorized request for prompt '{prompt.Name}': {authErrorMessage}");
                    PromptRuntimeLogService.Instance.Log(prompt, $"Unauthorized API request. RequestId={requestId}; Method={method}; path={endpointPath}; error={authErrorMessage}");
                    return Results.Json(new PromptRuntimeApiResponse(
                        prompt.Endpoint,
                        prompt.Name,
                        string.Empty,
                        authErrorMessage,
                        DateTimeOffset.Now), statusCode: StatusCodes.Status401Unauthorized);
                }
            }

            // The start message is built now with the request id, while the completion message is
            // built later from the elapsed milliseconds.
            var parsingTimer = new RuntimeStepTimer(message => PromptRuntimeLogService.Instance.Log(prompt, message),
                LocalizationService.Format("RuntimeRequestParsingStarted", "Parsing request data. RequestId={0}.", requestId),
                elapsedMilliseconds => LocalizationService.Format("RuntimeRequestParsingCompleted", "Request data parsed. RequestId={0}; Duration={1} ms.", requestId, elapsedMilliseconds),
                null);
            var requestData = await RuntimeRequestParser.Instance.ParseAsync(context, isChat, cancellationToken);
            parsingTimer.Complete();
            // Request metadata is attached after parsing, because the parser receives only the
            // HttpContext.
            requestData.RequestId = requestId;
            requestData.RequestStartedTimestamp = requestStartedTimestamp;
            // Marks that the received entry for this prompt was already written above.
            requestData.IsRequestReceivedLogged = true;

            var result = await PromptRuntimeService.Instance.ExecuteAsync(endpoint, method, requestData, cancellationToken);

            // Only the log line depends on success; the HTTP status always comes from
            // result.StatusCode.
            if (result.IsSuccess)
            {
                writeLog($"Prompt '{result.PromptName}' completed.");
            }
            else
            {
                writeLog($"Prompt '{result.PromptName}' failed: {result.ErrorMessage}");
            }

            return Results.Json(new PromptRuntimeApiResponse(
                result.Endpoint,
                result.PromptName,
                result.Answer,
                result.ErrorMessage,
                result.Timestamp), statusCode: result.StatusCode);
        }

        /// <summary>
        /// Started prompts are the only candidates, and when several share an endpoint the earliest
        /// in the list wins; comparison ignores case and surrounding slashes.
        /// </summary>
        private static PromptInfo? FindStartedPrompt(string endpoint)
        {
            return PromptSetting.Instance.Setting.Prompts
                .FirstOrDefault(item => item.IsStarted &&
                                        string.Equals(TrimEndpoint(item.Endpoint), TrimEndpoint(endpoint), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Strips whitespace, then every leading and trailing slash while keeping inner ones; for
        /// example " /chat-bot/ " becomes "chat-bot" and "//a/b//" becomes "a/b".
        /// </summary>
        private static string TrimEndpoint(string endpoint)
        {
            return endpoint.Trim().Trim('/');
        }
    }

    /// <summary>
    /// Payload for the two status routes: a message plus the server's local time with its offset.
    /// </summary>
    public sealed record WebServerStatusResponse(string Message, DateTimeOffset Timestamp);
}
