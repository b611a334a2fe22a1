using ObdeNix.AIBridge.Configurations;

namespace ObdeNix.AIBridge.ViewModels;

/// <summary>
/// One row of the AI key grid. Rows are replaced, not edited, so the values are fixed; the API key
/// is kept for ToInfo but not shown.
/// </summary>
public sealed class AiKeyEditorViewModel
{
    private readonly AiKeyInfo _info;

    public AiKeyEditorViewModel(AiKeyInfo info)
    {
        _info = info;
    }

    public string Name => _info.Name;

    public string Provider => _info.Provider;

    public string ModelName => _info.ModelName;

    public string BaseUrl => _info.BaseUrl;

    /// <summary>
    /// A copy, so the dialog and the settings store never change the row's values.
    /// </summary>
    public AiKeyInfo ToInfo()
    {
        return new AiKeyInfo
        {
            Id = _info.Id,
            Name = _info.Name,
            Provider = _info.Provider,
            ApiKey = _info.ApiKey,
            BaseUrl = _info.BaseUrl,
            ModelName = _info.ModelName
        };
    }
}

/// <summary>
/// One row of the embedding model grid, like AiKeyEditorViewModel.
/// </summary>
public sealed class EmbeddingModelEditorViewModel
{
    private readonly EmbeddingModelInfo _info;

    public EmbeddingModelEditorViewModel(EmbeddingModelInfo info)
    {
        _info = info;
    }

    public string Name => _info.Name;

    public string Provider => _info.Provider;

    public string ModelName => _info.ModelName;

    public string BaseUrl => _info.BaseUrl;

    public EmbeddingModelInfo ToInfo()
    {
        return new EmbeddingModelInfo
        {
            Id = _info.Id,
            Name = _info.Name,
            Provider = _info.Provider,
            ApiKey = _info.ApiKey,
            BaseUrl = _info.BaseUrl,
            ModelName = _info.ModelName
        };
    }
}

/// <summary>
/// One row of the user grid; the password is kept for ToInfo but not shown.
/// </summary>
public sealed class UserEditorViewModel
{
    private readonly UserInfo _info;

    public UserEditorViewModel(UserInfo info)
    {
        _info = info;
    }

    public string Username => _info.Username;

    public string Name => _info.Name;

    public string Role => _info.Role;

    public bool IsEnabled => _info.IsEnabled;

    public UserInfo ToInfo()
    {
        return new UserInfo
        {
            Id = _info.Id,
            Username = _info.Username,
            Password = _info.Password,
            Name = _info.Name,
            Role = _info.Role,
            IsEnabled = _info.IsEnabled
        };
    }
}

/// <summary>
/// One row of the active token grid; Id is what a revoke removes.
/// </summary>
public sealed class JwtTokenEditorViewModel
{
    public JwtTokenEditorViewModel(JwtTokenInfo token)
    {
        Id = token.Id;
        Username = token.Username;
        CreatedAt = token.CreatedAt.LocalDateTime;
        ExpiresAt = token.ExpiresAt.LocalDateTime;
    }

    public string Id { get; }

    public string Username { get; }

    public DateTime CreatedAt { get; }

    public DateTime ExpiresAt { get; }
}
