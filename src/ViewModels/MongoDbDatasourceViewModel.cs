/*
 * View models for a two-step dialog that configures a MongoDB datasource, with
 * MongoDbFieldViewModel rows held in Fields, ConnectionStringOptionViewModel entries copied in by
 * ApplyConnectionString, and DialogCloseRequestedEventArgs carried by CloseRequested. Next reads
 * up to 50 sample documents on a worker thread, flattens them into dotted field names and merges
 * them with the fields already present, then shows step two. Save checks the required connection
 * values and raises CloseRequested with true. ToInfo builds the datasource object, and
 * HasUnsavedChanges compares its JSON with the snapshot taken at the end of construction.
 * Collection and field change handlers keep the select-all box and the aggregation field choices
 * in step with Fields.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using Newtonsoft.Json;
using ObdeNix.AIBridge.Services;
using ObdeNix.AIBridge.Services.Runtime;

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
        // The dialog view model listens for this property name to refresh its select-all box.
        set => SetProperty(ref _isSelected, value, nameof(IsSelected));
    }

    private bool _isSelected;

    /// <summary>
    /// Возвращает или задает имя поля.
    /// </summary>
    public string FieldName
    {
        get => _fieldName;
        // A change under this name makes the dialog view model rebuild its aggregation field
        // choices.
        set => SetProperty(ref _fieldName, value, nameof(FieldName));
    }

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
        // Values are stored as given; ApplyConnectionString turns null values into empty strings
        // when it copies them.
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
            // For example, prompt "Prod", database "crm" and collection "calls" give "Prod -
            // crm.calls"; with a blank collection the text is "Prod - crm".
            if (!string.IsNullOrWhiteSpace(CollectionName))
                return $"{PromptName} - {DatabaseName}.{CollectionName}";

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
        // In this file Save raises true and Cancel raises false.
        DialogResult = dialogResult;
    }

    /// <summary>
    /// Возвращает результат диалогового окна.
    /// </summary>
    public bool? DialogResult { get; }
}

/// <summary>
/// View model of the two-step MongoDB datasource dialog: step one holds the connection and the
/// query, step two the fields read from sample documents, the aggregation, name and description.
/// </summary>
public sealed class MongoDbDatasourceViewModel : ViewModelBase
{
    /// <summary>
    /// Passed to ReadDocumentsAsync as the number of documents to read.
    /// </summary>
    private const int SampleDocumentCount = 50;

    /// <summary>
    /// Kept as RelayCommand so RaiseCanExecuteChanged can be called whenever an input of CanGoNext
    /// changes.
    /// </summary>
    private readonly RelayCommand _nextCommand;
    private readonly RelayCommand _deleteFieldCommand;
    private bool _isStepOneVisible = true;
    /// <summary>
    /// True while the sample read runs; CanGoNext is false for that time, so a second read cannot
    /// start.
    /// </summary>
    private bool _isReadingFields;
    private bool _omitEmptyFieldsWithoutDescription = true;
    private bool _enableAggregation;
    private string _connectionString = string.Empty;
    private string _username = string.Empty;
    private string _password = string.Empty;
    private string _databaseName = string.Empty;
    private string _collectionName = string.Empty;
    private string _filterQuery = string.Empty;
    private string _modifierKey = string.Empty;
    /// <summary>
    /// Has no property; it is copied from a loaded datasource and written back unchanged by ToInfo.
    /// </summary>
    private string _syncIntervalMinutes = string.Empty;
    private string _name = string.Empty;
    private string _description = string.Empty;
    private string _aggregationGroupByField = string.Empty;
    private string _aggregationSortByField = string.Empty;
    private string _aggregationOutcomeField = string.Empty;
    private string _aggregationOutcomeValue = string.Empty;
    /// <summary>
    /// Matches the fallback that ToInfo uses for text that is not a positive number.
    /// </summary>
    private string _aggregationMaxInteractionsPerGroup = "100";
    private string _errorMessage = string.Empty;
    /// <summary>
    /// Compact JSON of ToInfo taken when construction ends.
    /// </summary>
    private string _cleanState = string.Empty;
    private MongoDbFieldViewModel? _selectedField;

    public MongoDbDatasourceViewModel(ObservableCollection<ConnectionStringOptionViewModel> knownConnectionStrings, MongoDbDatasourceInfo? datasource)
    {
        KnownConnectionStrings = knownConnectionStrings;
        Fields = new ObservableCollection<MongoDbFieldViewModel>();
        // Subscribed before LoadDatasource adds fields, so every loaded field gets its change
        // handler.
        Fields.CollectionChanged += FieldsCollectionChanged;
        FieldOptions = new ObservableCollection<FieldOptionViewModel>();
        // With no fields and no chosen fields yet this leaves just the blank option.
        RefreshFieldOptions();
        SelectConnectionStringCommand = new RelayCommand(
            _ => ConnectionStringSelectionRequested?.Invoke(this, EventArgs.Empty),
            _ => KnownConnectionStrings.Count > 0);
        _nextCommand = new RelayCommand(_ => Next(), _ => CanGoNext);
        NextCommand = _nextCommand;
        BackCommand = new RelayCommand(() => SetStep(true));
        AddFieldCommand = new RelayCommand(AddField);
        // Enabled when the command gets a field as parameter or a field is selected.
        _deleteFieldCommand = new RelayCommand(DeleteField, parameter => parameter is MongoDbFieldViewModel || SelectedField != null);
        DeleteFieldCommand = _deleteFieldCommand;
        SaveCommand = new RelayCommand(Save);
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(this, new DialogCloseRequestedEventArgs(false)));

        // With no datasource the dialog starts on step one with no fields.
        if (datasource != null)
        {
            LoadDatasource(datasource);
        }

        // Taken after loading, so the loaded values count as saved.
        _cleanState = BuildStateSnapshot();
    }

    public event EventHandler? ConnectionStringSelectionRequested;

    public event EventHandler<DialogCloseRequestedEventArgs>? CloseRequested;

    /// <summary>
    /// Serializes ToInfo on each call, so any change to a value, the field list or its order,
    /// including fields merged by Next, counts as unsaved.
    /// </summary>
    public bool HasUnsavedChanges => !string.Equals(_cleanState, BuildStateSnapshot(), StringComparison.Ordinal);

    public ObservableCollection<ConnectionStringOptionViewModel> KnownConnectionStrings { get; }

    /// <summary>
    /// May hold [username] and [password], filled from Username and Password when connecting.
    /// </summary>
    public string ConnectionString
    {
        // Goes through SetConnectionProperty so the Next button is re-evaluated.
        get => _connectionString;
        set => SetConnectionProperty(ref _connectionString, value);
    }

    public string Username
    {
        get => _username;
        // Username and Password do not gate CanGoNext, so they use the plain SetProperty.
        set => SetProperty(ref _username, value);
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string DatabaseName
    {
        get => _databaseName;
        set => SetConnectionProperty(ref _databaseName, value);
    }

    public string CollectionName
    {
        get => _collectionName;
        set => SetConnectionProperty(ref _collectionName, value);
    }

    public string FilterQuery
    {
        get => _filterQuery;
        set => SetProperty(ref _filterQuery, value);
    }

    public string ModifierKey
    {
        get => _modifierKey;
        set => SetProperty(ref _modifierKey, value);
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public bool OmitEmptyFieldsWithoutDescription
    {
        get => _omitEmptyFieldsWithoutDescription;
        set => SetProperty(ref _omitEmptyFieldsWithoutDescription, value);
    }

    public bool EnableAggregation
    {
        get => _enableAggregation;
        set
        {
            // The visibility is raised only when SetProperty reports a change.
            if (SetProperty(ref _enableAggregation, value))
                OnPropertyChanged(nameof(AggregationVisibility));
        }
    }

    public Visibility AggregationVisibility => EnableAggregation ? Visibility.Visible : Visibility.Collapsed;

    public string AggregationGroupByField
    {
        get => _aggregationGroupByField;
        set => SetProperty(ref _aggregationGroupByField, value);
    }

    public string AggregationSortByField
    {
        get => _aggregationSortByField;
        set => SetProperty(ref _aggregationSortByField, value);
    }

    public string AggregationOutcomeField
    {
        get => _aggregationOutcomeField;
        set => SetProperty(ref _aggregationOutcomeField, value);
    }

    public string AggregationOutcomeValue
    {
        get => _aggregationOutcomeValue;
        set => SetProperty(ref _aggregationOutcomeValue, value);
    }

    public string AggregationMaxInteractionsPerGroup
    {
        get => _aggregationMaxInteractionsPerGroup;
        set => SetProperty(ref _aggregationMaxInteractionsPerGroup, value);
    }

    public bool AllFieldsSelected
    {
        // An empty list reports false, so the select-all box stays clear with no fields.
        get => Fields.Count > 0 && Fields.All(field => field.IsSelected);
        set
        {
            // Each field raises its own change, which FieldPropertyChanged forwards; the explicit
            // notification below also covers the empty list.
            foreach (var field in Fields)
                field.IsSelected = value;

            OnPropertyChanged();
        }
    }

    public MongoDbFieldViewModel? SelectedField
    {
        get => _selectedField;
        set
        {
            // The delete command's CanExecute reads SelectedField, so it is re-queried.
            if (SetProperty(ref _selectedField, value))
                _deleteFieldCommand.RaiseCanExecuteChanged();
        }
    }

    public ObservableCollection<MongoDbFieldViewModel> Fields { get; }

    public ObservableCollection<FieldOptionViewModel> FieldOptions { get; }

    public string ErrorMessage
    {
        get => _errorMessage;
        // Set only by Next and Save.
        private set => SetProperty(ref _errorMessage, value);
    }

    public bool CanGoNext =>
        !_isReadingFields
        && !string.IsNullOrWhiteSpace(ConnectionString)
        && !string.IsNullOrWhiteSpace(DatabaseName)
        && !string.IsNullOrWhiteSpace(CollectionName);

    public Visibility StepOneVisibility => _isStepOneVisible ? Visibility.Visible : Visibility.Collapsed;

    public Visibility StepTwoVisibility => _isStepOneVisible ? Visibility.Collapsed : Visibility.Visible;

    public Visibility BackButtonVisibility => StepTwoVisibility;

    public Visibility NextButtonVisibility => StepOneVisibility;

    public Visibility SaveButtonVisibility => StepTwoVisibility;

    public ICommand SelectConnectionStringCommand { get; }

    public ICommand NextCommand { get; }

    public ICommand BackCommand { get; }

    public ICommand AddFieldCommand { get; }

    public ICommand DeleteFieldCommand { get; }

    public ICommand SaveCommand { get; }

    public ICommand CancelCommand { get; }

    /// <summary>
    /// Copies a known connection; its collection replaces the current one only when it names one.
    /// </summary>
    public void ApplyConnectionString(ConnectionStringOptionViewModel option)
    {
        // These setters go through SetConnectionProperty, so CanGoNext updates; an option with a
        // blank collection keeps the current collection, e.g. "calls" stays.
        ConnectionString = option.ConnectionString ?? string.Empty;
        DatabaseName = option.DatabaseName ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(option.CollectionName))
            CollectionName = option.CollectionName;

        Username = option.Username ?? string.Empty;
        Password = option.Password ?? string.Empty;
    }

    public MongoDbDatasourceInfo ToInfo()
    {
        // MaxInteractionsPerGroup falls back to 100 for text that is not a number or not positive:
        // "25" gives 25, while "abc", "0" and "-5" give 100.
        return new MongoDbDatasourceInfo
        {
            Name = Name,
            ConnectionString = ConnectionString,
            DatabaseName = DatabaseName,
            CollectionName = CollectionName,
            Username = Username,
            Password = Password,
            Description = Description,
            FilterQuery = FilterQuery,
            OmitEmptyFieldsWithoutDescription = OmitEmptyFieldsWithoutDescription,
            SyncIntervalMinutes = _syncIntervalMinutes,
            ModifierKey = ModifierKey,
            Aggregation = new DatasourceAggregationInfo
            {
                EnableAggregation = EnableAggregation,
                GroupByField = AggregationGroupByField,
                SortByField = AggregationSortByField,
                OutcomeField = AggregationOutcomeField,
                OutcomeValue = AggregationOutcomeValue,
                MaxInteractionsPerGroup = int.TryParse(AggregationMaxInteractionsPerGroup, out var max) && max > 0 ? max : 100
            },
            Fields = Fields.Select(field => new MongoDbFieldInfo
            {
                IsSelected = field.IsSelected,
                FieldName = field.FieldName,
                Description = field.Description,
                DefaultValue = field.DefaultValue,
                DataType = field.DataType
            }).ToList()
        };
    }

    /// <summary>
    /// Reads the sample fields, then shows step two; when reading fails the fields stay as they
    /// were and the error is shown there.
    /// </summary>
    private async void Next()
    {
        ErrorMessage = string.Empty;
        // Blocks Next until the read ends.
        SetReadingFields(true);
        try
        {
            // Task.Run keeps the database round trip off the calling thread; when started from the
            // WPF UI thread the await resumes there, so MergeFields changes the bound collection
            // on that thread.
            var readFields = await Task.Run(ReadSampleFieldsAsync);
            MergeFields(readFields);
        }
        catch (Exception ex)
        {
            // Step two still opens below, showing the error.
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs on success and failure, so Next is enabled again either way.
            SetReadingFields(false);
        }

        SetStep(false);
    }

    /// <summary>
    /// Lists the dotted field names of up to 50 documents in the order first met; a nested document
    /// gives its leaves, an array is one field. A filter that waits on request parameters cannot
    /// run here, so the sample is then read unfiltered.
    /// </summary>
    private async Task<List<(string Name, string DataType)>> ReadSampleFieldsAsync()
    {
        // ToInfo carries Username and Password, which the resolver uses to fill placeholders; the
        // client is disposed when the method returns.
        using var client = new MongoClient(VectorRuntimeContextBuilder.ResolveMongoConnectionString(ToInfo()));
        var collection = client.GetDatabase(DatabaseName).GetCollection<BsonDocument>(CollectionName);
        var queryService = MongoDbRuntimeQueryService.Instance;
        // [now] is filled as the sync fills it; other placeholders are left for the check below.
        var filterQuery = RuntimeTemplateService.Instance.Replace(FilterQuery, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        if (queryService.ContainsRuntimePlaceholders(filterQuery))
            filterQuery = string.Empty;
        // CancellationToken.None means the read cannot be cancelled from the dialog.
        var documents = await queryService.ReadDocumentsAsync(collection, filterQuery, SampleDocumentCount, CancellationToken.None);

        var fields = new List<(string Name, string DataType)>();
        // Each document adds only names not yet listed, so field order follows the first document
        // that has them.
        foreach (var document in documents)
            AddDocumentFields(document, string.Empty, fields);

        return fields;
    }

    private static void AddDocumentFields(BsonDocument document, string prefix, List<(string Name, string DataType)> fields)
    {
        foreach (var element in document)
        {
            // For example, {a:{b:1,c:{d:"x"}}, tags:[1], e:{}} gives "a.b" Int32, "a.c.d" String,
            // "tags" Array and "e" Document, since an empty subdocument is not descended into.
            var name = prefix.Length == 0 ? element.Name : prefix + "." + element.Name;
            if (element.Value is BsonDocument child && child.ElementCount > 0)
            {
                AddDocumentFields(child, name, fields);
                continue;
            }

            // A null met first gives way to the type of a later document's value.
            var index = fields.FindIndex(field => string.Equals(field.Name, name, StringComparison.Ordinal));
            // Names match case-sensitively here, so "Name" and "name" are two fields. Example:
            // x:null then x:5 gives Int32, and a later x:"s" keeps Int32, so the first non-null
            // type wins.
            if (index < 0)
                fields.Add((name, element.Value.BsonType.ToString()));
            else if (fields[index].DataType == nameof(BsonType.Null))
                fields[index] = (name, element.Value.BsonType.ToString());
        }
    }

    /// <summary>
    /// Read fields keep the selection, description, default and a non-blank type of the field with
    /// the same name (ignoring case); fields that were not read again are kept after them.
    /// </summary>
    private void MergeFields(List<(string Name, string DataType)> readFields)
    {
        // Copied before Clear, which drops the current items.
        var existingFields = Fields.ToList();
        // Blank names are left out of the lookup; of names equal when case is ignored, the first
        // field wins.
        var byName = existingFields
            .Where(field => !string.IsNullOrWhiteSpace(field.FieldName))
            .GroupBy(field => field.FieldName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        Fields.Clear();
        foreach (var (name, dataType) in readFields)
        {
            // Newly seen fields start selected.
            var field = new MongoDbFieldViewModel { IsSelected = true, FieldName = name, DataType = dataType };
            if (byName.TryGetValue(name, out var existing))
            {
                field.IsSelected = existing.IsSelected;
                field.Description = existing.Description;
                field.DefaultValue = existing.DefaultValue;
                // A non-blank stored type, such as "Custom" from AddField, wins over the type read
                // from the sample.
                if (!string.IsNullOrWhiteSpace(existing.DataType))
                    field.DataType = existing.DataType;
            }

            Fields.Add(field);
        }

        // The kept field objects are re-added as they are, in their old order. Example: old [A, b,
        // Z] and read [a, c] give [a with A's settings, c, b, Z].
        foreach (var existing in existingFields.Where(existing => string.IsNullOrWhiteSpace(existing.FieldName) || !Fields.Any(field => string.Equals(field.FieldName, existing.FieldName, StringComparison.OrdinalIgnoreCase))))
            Fields.Add(existing);
    }

    private void AddField()
    {
        // Tries "new_field", then "new_field_1", "new_field_2" and so on, ignoring case; if the
        // first two exist the result is "new_field_2".
        var index = 0;
        var name = "new_field";
        while (Fields.Any(field => string.Equals(field.FieldName, name, StringComparison.OrdinalIgnoreCase)))
            name = $"new_field_{++index}";

        // The type is non-blank, so a later merge keeps "Custom" for this name.
        var newField = new MongoDbFieldViewModel { IsSelected = true, FieldName = name, DataType = "Custom" };
        Fields.Add(newField);
        // Selecting the new field also enables the delete command.
        SelectedField = newField;
    }

    private void DeleteField(object? parameter)
    {
        // A field given as parameter takes precedence over the selection.
        var field = parameter as MongoDbFieldViewModel ?? SelectedField;
        if (field == null)
            return;

        Fields.Remove(field);
        // The selection is cleared even when the removed field was not the selected one.
        SelectedField = null;
    }

    private void Save()
    {
        // The same connection checks as CanGoNext; on failure the dialog stays open and shows the
        // message.
        if (string.IsNullOrWhiteSpace(ConnectionString) || string.IsNullOrWhiteSpace(DatabaseName) || string.IsNullOrWhiteSpace(CollectionName))
        {
            ErrorMessage = LocalizationService.GetString("MongoDbDatasourceRequiredFields", "Connection string, database and collection are required.");
            return;
        }

        ErrorMessage = string.Empty;
        CloseRequested?.Invoke(this, new DialogCloseRequestedEventArgs(true));
    }

    private void LoadDatasource(MongoDbDatasourceInfo datasource)
    {
        // Values go through the setters, so change notifications and CanGoNext update as for user
        // edits.
        ConnectionString = datasource.ConnectionString;
        Username = datasource.Username ?? string.Empty;
        Password = datasource.Password ?? string.Empty;
        DatabaseName = datasource.DatabaseName;
        CollectionName = datasource.CollectionName;
        FilterQuery = datasource.FilterQuery;
        ModifierKey = datasource.ModifierKey;
        // Written to the backing field because there is no property.
        _syncIntervalMinutes = datasource.SyncIntervalMinutes;
        Name = datasource.Name;
        Description = datasource.Description;
        OmitEmptyFieldsWithoutDescription = datasource.OmitEmptyFieldsWithoutDescription;
        // The setter also raises AggregationVisibility.
        EnableAggregation = datasource.Aggregation.EnableAggregation;
        AggregationGroupByField = datasource.Aggregation.GroupByField;
        AggregationSortByField = datasource.Aggregation.SortByField;
        AggregationOutcomeField = datasource.Aggregation.OutcomeField;
        AggregationOutcomeValue = datasource.Aggregation.OutcomeValue;
        // Shown as text; ToInfo parses it back.
        AggregationMaxInteractionsPerGroup = datasource.Aggregation.MaxInteractionsPerGroup.ToString();

        // Each Add runs FieldsCollectionChanged, which attaches the field handler and rebuilds
        // FieldOptions with the aggregation choices set above.
        foreach (var field in datasource.Fields)
        {
            Fields.Add(new MongoDbFieldViewModel
            {
                IsSelected = field.IsSelected,
                FieldName = field.FieldName,
                Description = field.Description,
                DefaultValue = field.DefaultValue,
                DataType = field.DataType
            });
        }

        // A saved datasource opens on its fields, like the file datasources.
        SetStep(false);
    }

    /// <summary>
    /// Compact JSON is compared ordinally, so the result depends on the property order that
    /// serialization produces.
    /// </summary>
    private string BuildStateSnapshot() => JsonConvert.SerializeObject(ToInfo(), Formatting.None);

    /// <summary>
    /// CallerMemberName supplies the calling property's name, e.g. "DatabaseName", for the change
    /// notification.
    /// </summary>
    private void SetConnectionProperty(ref string field, string value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (!SetProperty(ref field, value, propertyName))
            return;

        // Raised only when the value changed.
        OnPropertyChanged(nameof(CanGoNext));
        _nextCommand.RaiseCanExecuteChanged();
    }

    private void SetReadingFields(bool isReading)
    {
        // Raises the notifications on every call, with no equality check.
        _isReadingFields = isReading;
        OnPropertyChanged(nameof(CanGoNext));
        _nextCommand.RaiseCanExecuteChanged();
    }

    private void SetStep(bool showStepOne)
    {
        // The five visibility properties all derive from this flag, so each is raised.
        _isStepOneVisible = showStepOne;
        OnPropertyChanged(nameof(StepOneVisibility));
        OnPropertyChanged(nameof(StepTwoVisibility));
        OnPropertyChanged(nameof(BackButtonVisibility));
        OnPropertyChanged(nameof(NextButtonVisibility));
        OnPropertyChanged(nameof(SaveButtonVisibility));
    }

    /// <summary>
    /// Watches each field so that ticking a box or renaming a field updates the select-all box and
    /// the aggregation choices.
    /// </summary>
    private void FieldsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // OldItems is set for removals and replacements; a Reset from Clear carries none.
        foreach (MongoDbFieldViewModel field in e.OldItems ?? Array.Empty<MongoDbFieldViewModel>())
            field.PropertyChanged -= FieldPropertyChanged;

        // Clear raises Reset without the old items, so a field put back after it may still hold
        // the handler; it is detached first so it is attached only once.
        foreach (MongoDbFieldViewModel field in e.NewItems ?? Array.Empty<MongoDbFieldViewModel>())
        {
            field.PropertyChanged -= FieldPropertyChanged;
            field.PropertyChanged += FieldPropertyChanged;
        }

        // Any collection change can alter whether all fields are selected and which names are
        // offered.
        OnPropertyChanged(nameof(AllFieldsSelected));
        RefreshFieldOptions();
    }

    private void FieldPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes, such as Description, need no refresh here.
        if (e.PropertyName == nameof(MongoDbFieldViewModel.IsSelected))
            OnPropertyChanged(nameof(AllFieldsSelected));

        if (e.PropertyName == nameof(MongoDbFieldViewModel.FieldName))
            RefreshFieldOptions();
    }

    /// <summary>
    /// Rebuilds the aggregation choices (a blank one first) and keeps the chosen fields, offering
    /// a chosen field that is no longer among the fields.
    /// </summary>
    private void RefreshFieldOptions()
    {
        // Captured before Clear and written back after, so the three choices survive the rebuild.
        var chosen = new[] { AggregationGroupByField, AggregationSortByField, AggregationOutcomeField };
        FieldOptions.Clear();
        // The blank first option lets a choice be left empty.
        FieldOptions.Add(new FieldOptionViewModel());
        // Example: fields "a" and "B", group by "b" and outcome "gone" give options "", "a", "B",
        // "gone"; "b" matches "B" when case is ignored, so it is not added twice.
        foreach (var name in Fields.Select(field => field.FieldName).Concat(chosen).Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            if (!FieldOptions.Any(option => string.Equals(option.FieldName, name, StringComparison.OrdinalIgnoreCase)))
                FieldOptions.Add(new FieldOptionViewModel { FieldName = name });
        }

        // Writes the captured values back so the choices stay as they were before the rebuild.
        AggregationGroupByField = chosen[0];
        AggregationSortByField = chosen[1];
        AggregationOutcomeField = chosen[2];
    }
}
