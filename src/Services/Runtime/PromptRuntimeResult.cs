using ObdeNix.AIBridge.Configurations;

namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// Represents the result returned to the caller after a runtime request is processed.
/// </summary>
public sealed class PromptRuntimeResult
{
    /// <summary>
    /// Private so every result is built through Ok, BadRequest or NotFound, which fix the status
    /// code and keep Answer and ErrorMessage mutually exclusive.
    /// </summary>
    private PromptRuntimeResult(int statusCode, string endpoint, string promptName, string answer, string errorMessage, IReadOnlyList<DatasourceRuntimeContext> datasourceContexts)
    {
        this.StatusCode = statusCode;
        this.Endpoint = endpoint;
        this.PromptName = promptName;
        this.Answer = answer;
        this.ErrorMessage = errorMessage;
        this.DatasourceContexts = datasourceContexts;
        // Local wall-clock time with offset, taken at construction, not when the request arrived.
        this.Timestamp = DateTimeOffset.Now;
    }

    /// <summary>
    /// Gets the HTTP-style status code associated with the result.
    /// </summary>
    public int StatusCode { get; }

    /// <summary>
    /// Gets the endpoint related to the processed request.
    /// </summary>
    public string Endpoint { get; }

    /// <summary>
    /// Gets the prompt name associated with the processed request.
    /// </summary>
    public string PromptName { get; }

    /// <summary>
    /// Gets the generated answer returned to the caller.
    /// </summary>
    public string Answer { get; }

    /// <summary>
    /// Gets the error message associated with the result when the request is not successful.
    /// </summary>
    public string ErrorMessage { get; }

    /// <summary>
    /// Gets the datasource contexts related to the processed request.
    /// </summary>
    public IReadOnlyList<DatasourceRuntimeContext> DatasourceContexts { get; }

    /// <summary>
    /// Gets the timestamp that indicates when the result was created.
    /// </summary>
    public DateTimeOffset Timestamp { get; }

    /// <summary>
    /// Gets a value indicating whether the request completed successfully.
    /// </summary>
    public bool IsSuccess => StatusCode is >= 200 and < 300;

    /// <summary>
    /// Creates a successful runtime result.
    /// </summary>
    public static PromptRuntimeResult Ok(PromptInfo prompt, string answer, IReadOnlyList<DatasourceRuntimeContext> datasourceContexts)
        => new(200, prompt.Endpoint, prompt.Name, answer, string.Empty, datasourceContexts);

    /// <summary>
    /// Creates a bad-request runtime result.
    /// </summary>
    public static PromptRuntimeResult BadRequest(PromptInfo prompt, string errorMessage, IReadOnlyList<DatasourceRuntimeContext>? datasourceContexts = null)
        => new(400, prompt.Endpoint, prompt.Name, string.Empty, errorMessage, datasourceContexts ?? []);

    /// <summary>
    /// Creates a not-found runtime result.
    /// </summary>
    public static PromptRuntimeResult NotFound(string endpoint, string errorMessage)
        => new(404, endpoint, string.Empty, string.Empty, errorMessage, []);
}
