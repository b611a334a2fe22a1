using System;
using System.ComponentModel;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using ObdeNix.AIBridge.Services;

namespace ObdeNix.AIBridge.ViewModels;

/// <summary>
/// Представляет собой элемент списка полей MongoDB с состоянием выбора.
/// </summary>
public sealed class MongoDbFieldViewModel : ViewModelBase
{
    /// <summary>
    /// Возвращает или задает значение, определяющее, выбрано ли поле.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        // The property name is passed with nameof so the change notification keeps matching the
        // bound property after a rename.
        set => SetProperty(ref _isSelected, value, nameof(IsSelected));
    }

    private bool _isSelected;

    /// <summary>
    /// Возвращает или задает имя поля.
    /// </summary>
    public string FieldName
    {
        get => _fieldName;
        set => SetProperty(ref _fieldName, value, nameof(FieldName));
    }

    /// <summary>
    /// Starts empty so a freshly created item never exposes null to bindings before it is filled;
    /// the setter itself still accepts null.
    /// </summary>
    private string _fieldName = string.Empty;

    /// <summary>
    /// Возвращает или задает описание поля.
    /// </summary>
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value, nameof(Description));
    }

    private string _description = string.Empty;

    /// <summary>
    /// Возвращает или задает значение по умолчанию для поля.
    /// </summary>
    public string DefaultValue
    {
        get => _defaultValue;
        set => SetProperty(ref _defaultValue, value, nameof(DefaultValue));
    }

    private string _defaultValue = string.Empty;

    /// <summary>
    /// Возвращает или задает тип данных поля.
    /// </summary>
    public string DataType
    {
        get => _dataType;
        set => SetProperty(ref _dataType, value, nameof(DataType));
    }

    private string _dataType = string.Empty;
}

/// <summary>
/// Представляет собой вариант строки подключения MongoDB.
/// </summary>
public sealed class ConnectionStringOptionViewModel
{
    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="ConnectionStringOptionViewModel"/>.
    /// </summary>
    public ConnectionStringOptionViewModel(string promptName, string connectionString, string databaseName, string collectionName, string username, string password)
    {
        // Arguments are stored exactly as given, with no checks, so null or empty values reach
        // DisplayName and any consumer unchanged.
        PromptName = promptName;
        ConnectionString = connectionString;
        DatabaseName = databaseName;
        CollectionName = collectionName;
        Username = username;
        Password = password;
    }

    /// <summary>
    /// Возвращает имя подсказки подключения.
    /// </summary>
    public string PromptName { get; }

    /// <summary>
    /// Возвращает строку подключения MongoDB.
    /// </summary>
    public string ConnectionString { get; }

    /// <summary>
    /// Возвращает имя базы данных MongoDB.
    /// </summary>
    public string DatabaseName { get; }

    /// <summary>
    /// Возвращает имя коллекции MongoDB, если оно есть.
    /// </summary>
    public string CollectionName { get; }

    /// <summary>
    /// Возвращает имя пользователя MongoDB.
    /// </summary>
    public string Username { get; }

    /// <summary>
    /// Возвращает пароль MongoDB.
    /// </summary>
    public string Password { get; }

    /// <summary>
    /// Возвращает текст варианта, отображаемый в выпадающем списке.
    /// </summary>
    public string DisplayName
    {
        get
        {
            // A collection name that is null, empty or only whitespace counts as absent, so the
            // label drops the dot part: "Main - shop.orders" with a collection, "Main - shop"
            // without.
            if (!string.IsNullOrWhiteSpace(CollectionName))
                return $"{PromptName} - {DatabaseName}.{CollectionName}";

            // DatabaseName is not checked here, so an empty database yields a label ending in "-
            // ".
            return $"{PromptName} - {DatabaseName}";
        }
    }
}

/// <summary>
/// Представляет данные события запроса на закрытие окна добавления конфигурации MongoDB.
/// </summary>
public sealed class DialogCloseRequestedEventArgs : EventArgs
{
    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="DialogCloseRequestedEventArgs"/>.
    /// </summary>
    public DialogCloseRequestedEventArgs(bool? dialogResult)
    {
        // The value is nullable to match WPF's Window.DialogResult, where null means the window
        // closed without an accept or cancel decision.
        DialogResult = dialogResult;
    }

    /// <summary>
    /// Возвращает результат диалогового окна.
    /// </summary>
    public bool? DialogResult { get; }
}
