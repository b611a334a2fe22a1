/*
 * Drives a two-step dialog that configures an Excel datasource. Step one takes a file, sheet,
 * encoding and folder-sync options. Step two lists the sheet's columns as editable fields along
 * with aggregation settings. Setting FileLocation reads the workbook's sheet names. Next reads one
 * header row on a background task and merges it with the fields already listed, keeping their
 * descriptions and types. ToInfo parses the string-backed inputs into an ExcelDatasourceInfo, and
 * its JSON form is compared with a snapshot taken at construction to detect unsaved changes.
 * FileBrowseRequested asks a handler for a path, which comes back through ApplyFileLocation;
 * CloseRequested carries the save or cancel result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using ExcelDataReader;
using System.Collections.Specialized;
using Newtonsoft.Json;

namespace ObdeNix.AIBridge.ViewModels;

/// <summary>
/// Numeric inputs are held as strings and parsed with fallbacks only when they are used, so any
/// text can be typed into them without failing a conversion.
/// </summary>
public sealed class ExcelDatasourceViewModel : ViewModelBase
{
    private bool _folderSync;
    private bool _mustHaveSameFilename;
    private bool _enableFilterFilename;
    private bool _noHeader;
    private bool _isStepTwoVisible;
    private bool _enableAggregation;
    /// <summary>
    /// Set only while Next awaits LoadFieldsAsync, so a repeated press cannot start a second read.
    /// </summary>
    private bool _isLoadingFields;
    /// <summary>
    /// Defaults to true; LoadDatasource overwrites it with the saved value.
    /// </summary>
    private bool _omitEmptyFieldsWithoutDescription = true;
    /// <summary>
    /// The dialog starts on step one; only LoadDatasource and the Next/Back commands change the
    /// step.
    /// </summary>
    private bool _isStepOneVisible = true;
    private ExcelFieldViewModel? _selectedField;
    private readonly RelayCommand _nextCommand;
    private string _fileLocation = string.Empty;
    /// <summary>
    /// A level of 1 means the file's own folder; GetFolderPath climbs one parent for each level
    /// above 1.
    /// </summary>
    private string _folderLevel = "1";
    private string _filterFilename = "*.xlsx;*.xls;*.xlsm";
    private string? _selectedSheet;
    /// <summary>
    /// "-1" is the unset value for this and the next two fields, and ParseInt falls back to -1 for
    /// text that is not a number.
    /// </summary>
    private string _startRowIndexFrom = "-1";
    private string _startRowIndexTo = "-1";
    private string _totalColumns = "-1";
    private string _filterQuery = string.Empty;
    private string _name = string.Empty;
    private string _description = string.Empty;
    private string _aggregationGroupByField = string.Empty;
    private string _aggregationSortByField = string.Empty;
    private string _aggregationOutcomeField = string.Empty;
    private string _aggregationOutcomeValue = string.Empty;
    /// <summary>
    /// Parsed by ParsePositiveInt in ToInfo, so blank, zero or negative text is stored as 100.
    /// </summary>
    private string _aggregationMaxInteractionsPerGroup = "100";
    private string _errorMessage = string.Empty;
    private string _fieldSearchText = string.Empty;
    /// <summary>
    /// JSON of ToInfo captured once the constructor has finished loading; HasUnsavedChanges
    /// compares against it.
    /// </summary>
    private string _cleanState = string.Empty;

    public ExcelDatasourceViewModel(ExcelDatasourceInfo? datasource = null)
    {
        // Shift-JIS is not available through Encoding.GetEncoding on .NET Core until the
        // code-pages provider is registered, and ExcelDataReader needs it to decode legacy .xls
        // text.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        Encodings = new ObservableCollection<string>
        {
            "UTF-8",
            "Shift-JIS",
            "UTF-16",
            "ASCII"
        };

        SheetNames = new ObservableCollection<string>();
        SortFileByOptions = new ObservableCollection<string>
        {
            "Name",
            "Created time",
            "Updated time"
        };
        SelectedEncoding = Encodings[0];
        SelectedSortFileBy = SortFileByOptions[0];
        Fields = new ObservableCollection<ExcelFieldViewModel>();
        // Subscribed before any field is added, so FieldsCollectionChanged attaches a
        // PropertyChanged handler to every field, including those from LoadDatasource.
        Fields.CollectionChanged += FieldsCollectionChanged;
        FieldOptions = new ObservableCollection<FieldOptionViewModel>();
        // FilteredFields is the default view over Fields itself, so it follows every add and
        // remove; Refresh is needed only when the filter text changes.
        FilteredFields = CollectionViewSource.GetDefaultView(Fields);
        FilteredFields.Filter = FilterField;
        // Gives FieldOptions its leading blank entry even before any field exists.
        RefreshFieldOptions();
        BrowseFileCommand = new RelayCommand(BrowseFile);
        // Kept as the concrete RelayCommand so property setters can call RaiseCanExecuteChanged
        // when file or sheet changes.
        _nextCommand = new RelayCommand(_ => Next(), _ => CanGoNext);
        NextCommand = _nextCommand;
        BackCommand = new RelayCommand(Back);
        AddFieldCommand = new RelayCommand(AddField);
        DeleteFieldCommand = new RelayCommand(DeleteField, CanDeleteField);
        ToggleAllFieldsCommand = new RelayCommand(ToggleAllFields);
        SaveCommand = new RelayCommand(Save);
        CancelCommand = new RelayCommand(Cancel);

        // Loading runs through the public setters, so it also reads sheet names from the saved
        // file.
        if (datasource is not null)
        {
            LoadDatasource(datasource);
        }

        // Taken last, so values written by LoadDatasource and by the defaults do not count as
        // unsaved changes.
        CaptureCleanState();
    }

    public event EventHandler? FileBrowseRequested;

    public bool HasUnsavedChanges
    {
        // Serializes ToInfo on every read and compares ordinally. Reordering fields, or typing
        // "01" where "1" was, changes the JSON only if the parsed value or list order differs.
        // Parsing means "01" and "1" give the same snapshot.
        get { return !string.Equals(_cleanState, BuildStateSnapshot(), StringComparison.Ordinal); }
    }

    public event EventHandler<DialogCloseRequestedEventArgs>? CloseRequested;

    [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Required")]
    public string FileLocation
    {
        get { return _fileLocation; }
        set
        {
            // SetConnectionProperty also refreshes CanGoNext; nothing further happens when the
            // path is unchanged.
            if (!SetConnectionProperty(ref _fileLocation, value))
            {
                return;
            }

            OnPropertyChanged(nameof(FolderPath));
            // Replaces the sheet list and selects the first sheet of the new file, or none if it
            // cannot be read.
            LoadSheetNames();
        }
    }

    public bool FolderSync
    {
        get { return _folderSync; }
        set
        {
            if (!SetProperty(ref _folderSync, value))
            {
                return;
            }

            // Both dependent properties are computed from FolderSync, so they are raised here
            // rather than stored.
            OnPropertyChanged(nameof(FolderSyncVisibility));
            OnPropertyChanged(nameof(FolderLevelEnabled));
        }
    }

    public string FolderLevel
    {
        get { return _folderLevel; }
        set
        {
            if (!SetProperty(ref _folderLevel, value))
            {
                return;
            }

            // FolderPath depends on both FileLocation and FolderLevel.
            OnPropertyChanged(nameof(FolderPath));
        }
    }

    public bool MustHaveSameFilename
    {
        get { return _mustHaveSameFilename; }
        set { SetProperty(ref _mustHaveSameFilename, value); }
    }

    public bool EnableFilterFilename
    {
        get { return _enableFilterFilename; }
        set
        {
            if (!SetProperty(ref _enableFilterFilename, value))
            {
                return;
            }

            OnPropertyChanged(nameof(FilterFilenameEnabled));
        }
    }

    public bool FilterFilenameEnabled => EnableFilterFilename;

    public bool FolderLevelEnabled => FolderSync;

    public string FilterFilename
    {
        get { return _filterFilename; }
        set { SetProperty(ref _filterFilename, value); }
    }

    /// <summary>
    /// Plain auto-property with no change notification; LoadDatasource raises it explicitly after
    /// assigning it.
    /// </summary>
    public string SelectedSortFileBy { get; set; } = "Name";

    public ObservableCollection<string> Encodings { get; }

    /// <summary>
    /// Also raises no notification itself; GetEncoding reads it each time a reader is created.
    /// </summary>
    public string SelectedEncoding { get; set; } = "UTF-8";

    public ObservableCollection<string> SheetNames { get; }

    public string? SelectedSheet
    {
        get { return _selectedSheet; }
        set
        {
            if (!SetProperty(ref _selectedSheet, value))
            {
                return;
            }

            // CanGoNext needs a non-blank sheet, so the Next button is re-evaluated here.
            OnPropertyChanged(nameof(CanGoNext));
            _nextCommand.RaiseCanExecuteChanged();
        }
    }

    public string StartRowIndexFrom
    {
        get { return _startRowIndexFrom; }
        set { SetProperty(ref _startRowIndexFrom, value); }
    }

    public string StartRowIndexTo
    {
        get { return _startRowIndexTo; }
        set { SetProperty(ref _startRowIndexTo, value); }
    }

    public bool NoHeader
    {
        get { return _noHeader; }
        set
        {
            if (!SetProperty(ref _noHeader, value))
            {
                return;
            }

            OnPropertyChanged(nameof(TotalColumnsEnabled));
        }
    }

    /// <summary>
    /// The column count box is enabled only when there is no header row to count from.
    /// </summary>
    public bool TotalColumnsEnabled => NoHeader;

    public string TotalColumns
    {
        get { return _totalColumns; }
        set { SetProperty(ref _totalColumns, value); }
    }

    /// <summary>
    /// Recomputed on every read from FileLocation and FolderLevel.
    /// </summary>
    public string FolderPath => GetFolderPath();

    public string FilterQuery
    {
        get { return _filterQuery; }
        set { SetProperty(ref _filterQuery, value); }
    }

    public string Name
    {
        get { return _name; }
        set { SetProperty(ref _name, value); }
    }

    public string Description
    {
        get { return _description; }
        set { SetProperty(ref _description, value); }
    }

    public bool OmitEmptyFieldsWithoutDescription
    {
        get { return _omitEmptyFieldsWithoutDescription; }
        set { SetProperty(ref _omitEmptyFieldsWithoutDescription, value); }
    }

    public bool EnableAggregation
    {
        get { return _enableAggregation; }
        set
        {
            if (!SetProperty(ref _enableAggregation, value))
            {
                return;
            }

            OnPropertyChanged(nameof(AggregationVisibility));
        }
    }

    public Visibility AggregationVisibility => EnableAggregation ? Visibility.Visible : Visibility.Collapsed;

    public string AggregationGroupByField
    {
        get { return _aggregationGroupByField; }
        set { SetProperty(ref _aggregationGroupByField, value); }
    }

    public string AggregationSortByField
    {
        get { return _aggregationSortByField; }
        set { SetProperty(ref _aggregationSortByField, value); }
    }

    public string AggregationOutcomeField
    {
        get { return _aggregationOutcomeField; }
        set { SetProperty(ref _aggregationOutcomeField, value); }
    }

    public string AggregationOutcomeValue
    {
        get { return _aggregationOutcomeValue; }
        set { SetProperty(ref _aggregationOutcomeValue, value); }
    }

    public string AggregationMaxInteractionsPerGroup
    {
        get { return _aggregationMaxInteractionsPerGroup; }
        set { SetProperty(ref _aggregationMaxInteractionsPerGroup, value); }
    }

    public Visibility FolderSyncVisibility => FolderSync ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Exactly one step is visible, and the buttons follow it: Next on step one, Back and Save on
    /// step two.
    /// </summary>
    public Visibility StepOneVisibility => _isStepOneVisible ? Visibility.Visible : Visibility.Collapsed;
    public Visibility StepTwoVisibility => _isStepTwoVisible ? Visibility.Visible : Visibility.Collapsed;
    public Visibility BackButtonVisibility => _isStepTwoVisible ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NextButtonVisibility => _isStepOneVisible ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SaveButtonVisibility => _isStepTwoVisible ? Visibility.Visible : Visibility.Collapsed;

    public string ErrorMessage
    {
        get { return _errorMessage; }
        private set { SetProperty(ref _errorMessage, value); }
    }

    public string FieldSearchText
    {
        get { return _fieldSearchText; }
        set
        {
            if (!SetProperty(ref _fieldSearchText, value))
            {
                return;
            }

            // The view's filter reads FieldSearchText, so the view must be refreshed to apply the
            // new text.
            FilteredFields.Refresh();
        }
    }

    public bool AllFieldsSelected
    {
        // Reports false for an empty list. The setter marks every field the same, selected or not.
        get { return Fields.Count > 0 && Fields.All(field => field.IsSelected); }
        set { SetAllFields(value); }
    }

    public ExcelFieldViewModel? SelectedField
    {
        get { return _selectedField; }
        set
        {
            if (!SetProperty(ref _selectedField, value))
            {
                return;
            }

            (DeleteFieldCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public ObservableCollection<string> SortFileByOptions { get; }
    public ObservableCollection<ExcelFieldViewModel> Fields { get; }
    public ObservableCollection<FieldOptionViewModel> FieldOptions { get; }
    public ICollectionView FilteredFields { get; }
    public ICommand BrowseFileCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand AddFieldCommand { get; }
    public ICommand DeleteFieldCommand { get; }
    public ICommand ToggleAllFieldsCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Touches the file system on each evaluation, so it turns false if the file is deleted after
    /// selection.
    /// </summary>
    public bool CanGoNext
    {
        get { return File.Exists(FileLocation) && !string.IsNullOrWhiteSpace(SelectedSheet); }
    }

    /// <summary>
    /// The FileLocation setter returns early when the path is unchanged. The explicit raises make
    /// the view re-check Next even when the same file is chosen again.
    /// </summary>
    public void ApplyFileLocation(string fileName)
    {
        FileLocation = fileName;
        OnPropertyChanged(nameof(FileLocation));
        OnPropertyChanged(nameof(CanGoNext));
        _nextCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Numeric text is parsed with fallbacks. FolderLevel "0" or "abc" becomes 1, and a non-numeric
    /// StartRowIndexFrom becomes -1. ParseInt keeps negatives, so "-5" stays -5. Fields are copied
    /// in list order.
    /// </summary>
    public ExcelDatasourceInfo ToInfo()
    {
        return new ExcelDatasourceInfo
        {
            Name = Name,
            FileLocation = FileLocation,
            SheetName = SelectedSheet ?? string.Empty,
            FolderSync = FolderSync,
            FolderLevel = ParsePositiveInt(FolderLevel, 1),
            FolderPath = FolderPath,
            MustHaveSameFilename = MustHaveSameFilename,
            EnableFilterFilename = EnableFilterFilename,
            FilterFilename = FilterFilename,
            FilterQuery = FilterQuery,
            Description = Description,
            OmitEmptyFieldsWithoutDescription = OmitEmptyFieldsWithoutDescription,
            Aggregation = new DatasourceAggregationInfo
            {
                EnableAggregation = EnableAggregation,
                GroupByField = AggregationGroupByField,
                SortByField = AggregationSortByField,
                OutcomeField = AggregationOutcomeField,
                OutcomeValue = AggregationOutcomeValue,
                MaxInteractionsPerGroup = ParsePositiveInt(AggregationMaxInteractionsPerGroup, 100)
            },
            Encoding = SelectedEncoding,
            SortFileBy = SelectedSortFileBy,
            StartRowIndexFrom = ParseInt(StartRowIndexFrom, -1),
            StartRowIndexTo = ParseInt(StartRowIndexTo, -1),
            NoHeader = NoHeader,
            TotalColumns = ParseInt(TotalColumns, -1),
            Fields = Fields.Select(field => new ExcelFieldInfo
            {
                IsSelected = field.IsSelected,
                FieldName = field.FieldName,
                Description = field.Description,
                DefaultValue = field.DefaultValue,
                DataType = field.DataType
            }).ToList()
        };
    }

    private void BrowseFile()
    {
        FileBrowseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Exceptions from reading are caught inside LoadFieldsAsync, so step two is shown even when
    /// the read fails, with ErrorMessage set.
    /// </summary>
    private async void Next()
    {
        // A second press while the fields are still being read is ignored, so two reads never fill
        // the list at once.
        if (_isLoadingFields)
        {
            return;
        }

        _isLoadingFields = true;
        await LoadFieldsAsync();
        _isLoadingFields = false;
        SetStep(showStepOne: false);
    }

    private void Back()
    {
        SetStep(showStepOne: true);
    }

    /// <summary>
    /// Closes with a true result only when file location and sheet are both non-blank.
    /// </summary>
    private void Save()
    {
        if (!ValidateRequiredFields())
        {
            return;
        }

        CloseRequested?.Invoke(this, new DialogCloseRequestedEventArgs(true));
    }

    private void Cancel()
    {
        CloseRequested?.Invoke(this, new DialogCloseRequestedEventArgs(false));
    }

    private void CaptureCleanState()
    {
        _cleanState = BuildStateSnapshot();
    }

    private string BuildStateSnapshot()
    {
        return JsonConvert.SerializeObject(ToInfo(), Formatting.None);
    }

    /// <summary>
    /// Encoding is set first because the FileLocation setter opens the workbook through
    /// CreateReader, which uses it. The sheet is set after the file because the FileLocation setter
    /// clears the sheet list. EnsureOption then adds the saved sheet name if the file no longer has
    /// it or could not be read.
    /// </summary>
    private void LoadDatasource(ExcelDatasourceInfo datasource)
    {
        SelectedEncoding = EnsureOption(Encodings, datasource.Encoding);
        FileLocation = datasource.FileLocation;
        SelectedSheet = EnsureOption(SheetNames, datasource.SheetName);
        FolderSync = datasource.FolderSync;
        FolderLevel = datasource.FolderLevel.ToString();
        MustHaveSameFilename = datasource.MustHaveSameFilename;
        EnableFilterFilename = datasource.EnableFilterFilename;
        // A blank saved pattern falls back to the same default as a new dialog.
        FilterFilename = string.IsNullOrWhiteSpace(datasource.FilterFilename) ? "*.xlsx;*.xls;*.xlsm" : datasource.FilterFilename;
        FilterQuery = datasource.FilterQuery;
        Name = datasource.Name;
        Description = datasource.Description;
        OmitEmptyFieldsWithoutDescription = datasource.OmitEmptyFieldsWithoutDescription;
        EnableAggregation = datasource.Aggregation.EnableAggregation;
        AggregationGroupByField = datasource.Aggregation.GroupByField;
        AggregationSortByField = datasource.Aggregation.SortByField;
        AggregationOutcomeField = datasource.Aggregation.OutcomeField;
        AggregationOutcomeValue = datasource.Aggregation.OutcomeValue;
        AggregationMaxInteractionsPerGroup = datasource.Aggregation.MaxInteractionsPerGroup.ToString();
        SelectedSortFileBy = EnsureOption(SortFileByOptions, datasource.SortFileBy);
        StartRowIndexFrom = datasource.StartRowIndexFrom.ToString();
        StartRowIndexTo = datasource.StartRowIndexTo.ToString();
        NoHeader = datasource.NoHeader;
        TotalColumns = datasource.TotalColumns.ToString();

        // Each field added here gets its handlers through FieldsCollectionChanged.
        Fields.Clear();
        foreach (var field in datasource.Fields)
        {
            Fields.Add(new ExcelFieldViewModel
            {
                IsSelected = field.IsSelected,
                FieldName = field.FieldName,
                Description = field.Description,
                DefaultValue = field.DefaultValue,
                DataType = field.DataType
            });
        }

        // Most of these are already raised by the setters when the value changed. SelectedEncoding
        // and SelectedSortFileBy raise nothing themselves, so the explicit calls are what update
        // their bindings.
        FilteredFields.Refresh();
        OnPropertyChanged(nameof(FolderPath));
        OnPropertyChanged(nameof(FilterQuery));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(OmitEmptyFieldsWithoutDescription));
        OnPropertyChanged(nameof(EnableAggregation));
        OnPropertyChanged(nameof(AggregationVisibility));
        OnPropertyChanged(nameof(AggregationGroupByField));
        OnPropertyChanged(nameof(AggregationSortByField));
        OnPropertyChanged(nameof(AggregationOutcomeField));
        OnPropertyChanged(nameof(AggregationOutcomeValue));
        OnPropertyChanged(nameof(AggregationMaxInteractionsPerGroup));
        OnPropertyChanged(nameof(SelectedEncoding));
        OnPropertyChanged(nameof(SelectedSortFileBy));
        OnPropertyChanged(nameof(AllFieldsSelected));
        OnPropertyChanged(nameof(CanGoNext));
        _nextCommand.RaiseCanExecuteChanged();
        // An existing datasource opens directly on the field list.
        SetStep(showStepOne: false);
        // Runs after the aggregation fields are assigned, so saved selections whose field is not
        // in the list still appear as options.
        RefreshFieldOptions();
    }

    private void AddField()
    {
        // Added fields start selected and marked "Custom", unlike read columns, which start as
        // "String".
        var field = new ExcelFieldViewModel
        {
            IsSelected = true,
            FieldName = CreateNewFieldName(),
            Description = string.Empty,
            DefaultValue = string.Empty,
            DataType = "Custom"
        };

        Fields.Add(field);
        SelectedField = field;
        FilteredFields.Refresh();
        OnPropertyChanged(nameof(AllFieldsSelected));
        RefreshFieldOptions();
    }

    /// <summary>
    /// Returns the first name not already used, compared case-insensitively. With "new_field" and
    /// "NEW_FIELD_1" present, the result is "new_field_2".
    /// </summary>
    private string CreateNewFieldName()
    {
        const string baseName = "new_field";
        if (!Fields.Any(field => string.Equals(field.FieldName, baseName, StringComparison.OrdinalIgnoreCase)))
        {
            return baseName;
        }

        var index = 1;
        while (true)
        {
            var fieldName = $"{baseName}_{index}";
            if (!Fields.Any(field => string.Equals(field.FieldName, fieldName, StringComparison.OrdinalIgnoreCase)))
            {
                return fieldName;
            }

            index++;
        }
    }

    private void DeleteField(object? parameter)
    {
        // A field passed as the command parameter wins over the current selection.
        var field = parameter as ExcelFieldViewModel ?? SelectedField;
        if (field is null)
        {
            return;
        }

        Fields.Remove(field);
        // Clearing the selection also re-evaluates whether the delete command can run.
        SelectedField = null;
        FilteredFields.Refresh();
        OnPropertyChanged(nameof(AllFieldsSelected));
        RefreshFieldOptions();
    }

    private bool CanDeleteField(object? parameter)
    {
        return parameter is ExcelFieldViewModel || SelectedField is not null;
    }

    private void ToggleAllFields()
    {
        // Deselects all only when every field is selected. Any mix, or an empty list, selects all.
        SetAllFields(!AllFieldsSelected);
    }

    private void SetAllFields(bool isSelected)
    {
        foreach (var field in Fields)
        {
            field.IsSelected = isSelected;
        }

        // Raised once at the end so the header checkbox matches the new state.
        OnPropertyChanged(nameof(AllFieldsSelected));
    }

    /// <summary>
    /// Existing fields are snapshotted and indexed by name, case-insensitively. The first of any
    /// duplicates supplies the metadata. ReadFieldsFromExcel runs on the thread pool, but the adds
    /// after the await run back on the calling context.
    /// </summary>
    private async Task LoadFieldsAsync()
    {
        var existingFieldSnapshot = Fields.ToList();
        var existingFields = existingFieldSnapshot
            .Where(field => !string.IsNullOrWhiteSpace(field.FieldName))
            .GroupBy(field => field.FieldName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Fields are cleared before the read and put back if reading throws.
        Fields.Clear();
        ErrorMessage = string.Empty;

        try
        {
            var fields = await Task.Run(ReadFieldsFromExcel);
            foreach (var field in fields)
            {
                // A read column whose name matches an earlier field takes over that field's
                // selection, description, default value and non-blank data type.
                RestoreFieldMetadata(field, existingFields);
                Fields.Add(field);
            }

            // Fields that no read column matched, such as added custom fields, are appended after
            // the read columns.
            AppendMissingExistingFields(existingFieldSnapshot);

            FilteredFields.Refresh();
            OnPropertyChanged(nameof(AllFieldsSelected));
            RefreshFieldOptions();
        }
        catch (Exception ex)
        {
            // On failure the list gets back the earlier fields in their earlier order, and the
            // message is shown.
            ErrorMessage = ex.Message;
            AppendMissingExistingFields(existingFieldSnapshot);
        }
    }

    /// <summary>
    /// A field with a blank name is always appended. A named field is appended only when no current
    /// field has the same name, ignoring case.
    /// </summary>
    private void AppendMissingExistingFields(IEnumerable<ExcelFieldViewModel> existingFields)
    {
        foreach (var existingField in existingFields)
        {
            if (!string.IsNullOrWhiteSpace(existingField.FieldName)
                && Fields.Any(field => string.Equals(field.FieldName, existingField.FieldName, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            Fields.Add(existingField);
        }
    }

    /// <summary>
    /// Only the first file after sorting is read, so the sort option decides whose header supplies
    /// the names. A positive TotalColumns overrides the read width. For header cells "Id", "" and
    /// "Name" with TotalColumns 5, the names are Id, 2, Name, 4, 5. With NoHeader they are 1 to 5.
    /// </summary>
    private List<ExcelFieldViewModel> ReadFieldsFromExcel()
    {
        var files = GetTargetFiles();
        if (files.Length == 0)
        {
            // Only reachable in folder-sync mode when nothing matches; single-file mode returns
            // the checked file.
            return new List<ExcelFieldViewModel>();
        }

        // The sheet is matched by name in this file, so in folder mode every file is expected to
        // share the sheet name.
        var columns = ReadColumns(files[0], SelectedSheet ?? string.Empty);
        var totalColumns = ParseInt(TotalColumns, -1);
        var columnCount = totalColumns > 0 ? totalColumns : columns.Length;
        var fields = new List<ExcelFieldViewModel>();

        for (var index = 0; index < columnCount; index++)
        {
            var fieldName = NoHeader
                ? (index + 1).ToString()
                : index < columns.Length && !string.IsNullOrWhiteSpace(columns[index])
                    ? columns[index]
                    : (index + 1).ToString();

            fields.Add(new ExcelFieldViewModel
            {
                IsSelected = true,
                FieldName = fieldName,
                Description = string.Empty,
                DefaultValue = string.Empty,
                DataType = "String"
            });
        }

        return fields;
    }

    /// <summary>
    /// Walks the sheets in order until one matches sheetName, ignoring case. It skips
    /// StartRowIndexFrom rows, where -1 and 0 skip none and 3 skips three, then returns the next
    /// row's cells. It returns an empty array when the sheet is missing or no row remains.
    /// </summary>
    private string[] ReadColumns(string filePath, string sheetName)
    {
        // ReadWrite sharing lets the file be read while another process holds it open for writing.
        using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = CreateReader(stream);
        do
        {
            if (!string.Equals(reader.Name, sheetName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Values below -1 are raised to -1; any value of 0 or less skips no rows.
            var startRowIndexFrom = Math.Max(ParseInt(StartRowIndexFrom, -1), -1);
            for (var skipped = 0; skipped < startRowIndexFrom && reader.Read(); skipped++)
            {
                // Skip rows before the configured first data row.
            }

            if (!reader.Read())
            {
                return Array.Empty<string>();
            }

            // The width is the reader's field count for this sheet, which can include empty
            // trailing cells.
            var columns = new string[reader.FieldCount];
            for (var i = 0; i < reader.FieldCount; i++)
            {
                columns[i] = CleanCellValue(reader.GetValue(i));
            }

            return columns;
        }
        while (reader.NextResult());

        return Array.Empty<string>();
    }

    /// <summary>
    /// The list is cleared and the selection removed before the file check, so a missing file
    /// leaves Next disabled. If reading throws midway, names already added stay listed but none is
    /// selected.
    /// </summary>
    private void LoadSheetNames()
    {
        SheetNames.Clear();
        SelectedSheet = null;

        if (!File.Exists(FileLocation))
        {
            return;
        }

        try
        {
            using var stream = File.Open(FileLocation, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = CreateReader(stream);
            do
            {
                // Sheets with a blank name are left out, so they cannot be selected.
                if (!string.IsNullOrWhiteSpace(reader.Name))
                {
                    SheetNames.Add(reader.Name);
                }
            }
            while (reader.NextResult());

            SelectedSheet = SheetNames.FirstOrDefault();
            ErrorMessage = string.Empty;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// The chosen file must exist even in folder mode, because it anchors the folder path and the
    /// same-filename match.
    /// </summary>
    private string[] GetTargetFiles()
    {
        ValidateFileLocation();

        if (!FolderSync)
        {
            return new[] { FileLocation };
        }

        var folderPath = GetFolderPath();
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            throw new DirectoryNotFoundException("Folder not found: " + folderPath);
        }

        // ParsePositiveInt never returns less than 1, so this always selects AllDirectories.
        var searchOption = ParsePositiveInt(FolderLevel, 1) > 0
            ? SearchOption.AllDirectories
            : SearchOption.TopDirectoryOnly;

        IEnumerable<string> files;
        // Same-filename matching takes priority over the pattern filter. Without either, only
        // .xlsx, .xls and .xlsm files are kept.
        if (MustHaveSameFilename)
        {
            var fileName = Path.GetFileName(FileLocation);
            files = Directory.GetFiles(folderPath, "*.*", searchOption)
                .Where(file => string.Equals(Path.GetFileName(file), fileName, StringComparison.OrdinalIgnoreCase));
        }
        else if (EnableFilterFilename && !string.IsNullOrWhiteSpace(FilterFilename))
        {
            // Patterns are split on ';' and trimmed, each is searched separately, and a file
            // matched by two patterns appears twice.
            files = FilterFilename
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .SelectMany(pattern => Directory.GetFiles(folderPath, pattern, searchOption));
        }
        else
        {
            files = Directory.GetFiles(folderPath, "*.*", searchOption)
                .Where(IsExcelFile);
        }

        // Time orders are ascending, so the oldest file comes first. Any other option sorts full
        // paths by name, ignoring case.
        files = SelectedSortFileBy switch
        {
            "Created time" => files.OrderBy(file => new FileInfo(file).CreationTime),
            "Updated time" => files.OrderBy(file => new FileInfo(file).LastWriteTime),
            _ => files.OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
        };

        return files.ToArray();
    }

    private static bool IsExcelFile(string file)
    {
        var extension = Path.GetExtension(file);
        return string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".xls", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".xlsm", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Climbs one parent per level above 1 and stops at the root. For C:\a\b\c\file.xlsx, level 1
    /// gives C:\a\b\c and level 3 gives C:\a.
    /// </summary>
    private string GetFolderPath()
    {
        if (string.IsNullOrWhiteSpace(FileLocation))
        {
            return string.Empty;
        }

        var folderPath = Path.GetDirectoryName(FileLocation);
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return string.Empty;
        }

        var levels = ParsePositiveInt(FolderLevel, 1);
        for (var level = 2; level <= levels; level++)
        {
            var parent = Directory.GetParent(folderPath);
            if (parent is null)
            {
                break;
            }
            folderPath = parent.FullName;
        }

        return folderPath;
    }

    private void ValidateFileLocation()
    {
        if (!File.Exists(FileLocation))
        {
            throw new FileNotFoundException("File not found: " + FileLocation);
        }
    }

    /// <summary>
    /// Checks only that the values are non-blank, not that the file still exists.
    /// </summary>
    private bool ValidateRequiredFields()
    {
        if (string.IsNullOrWhiteSpace(FileLocation))
        {
            ErrorMessage = "File location is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(SelectedSheet))
        {
            ErrorMessage = "Sheet is required.";
            return false;
        }

        ErrorMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// Returns whether the value changed, so callers can skip follow-up work.
    /// </summary>
    private bool SetConnectionProperty(ref string field, string value)
    {
        if (!SetProperty(ref field, value))
        {
            return false;
        }

        OnPropertyChanged(nameof(CanGoNext));
        _nextCommand.RaiseCanExecuteChanged();
        return true;
    }

    /// <summary>
    /// Everything passes when the search text is blank. Otherwise the trimmed text must appear,
    /// ignoring case, in the name, description or data type.
    /// </summary>
    private bool FilterField(object item)
    {
        if (item is not ExcelFieldViewModel field || string.IsNullOrWhiteSpace(FieldSearchText))
        {
            return true;
        }

        var keyword = FieldSearchText.Trim();
        return field.FieldName.Contains(keyword, StringComparison.OrdinalIgnoreCase)
            || field.Description.Contains(keyword, StringComparison.OrdinalIgnoreCase)
            || field.DataType.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    private void SetStep(bool showStepOne)
    {
        _isStepOneVisible = showStepOne;
        _isStepTwoVisible = !showStepOne;
        OnPropertyChanged(nameof(StepOneVisibility));
        OnPropertyChanged(nameof(StepTwoVisibility));
        OnPropertyChanged(nameof(BackButtonVisibility));
        OnPropertyChanged(nameof(NextButtonVisibility));
        OnPropertyChanged(nameof(SaveButtonVisibility));
    }

    /// <summary>
    /// Detaching first drops handlers from removed fields. A Clear raises Reset with no OldItems,
    /// so fields removed that way keep their handler.
    /// </summary>
    private void FieldsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (ExcelFieldViewModel field in e.OldItems)
            {
                field.PropertyChanged -= FieldPropertyChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (ExcelFieldViewModel field in e.NewItems)
            {
                // Clear raises Reset without the old items, so a field put back after it may still
                // hold the handler; it is detached first so it is attached only once.
                field.PropertyChanged -= FieldPropertyChanged;
                field.PropertyChanged += FieldPropertyChanged;
            }
        }

        // The list's size changed, so the header checkbox and the aggregation choices are
        // recomputed.
        OnPropertyChanged(nameof(AllFieldsSelected));
        RefreshFieldOptions();
    }

    /// <summary>
    /// Selection changes update the header checkbox; renames rebuild the aggregation options.
    /// </summary>
    private void FieldPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ExcelFieldViewModel.IsSelected))
        {
            OnPropertyChanged(nameof(AllFieldsSelected));
        }

        if (e.PropertyName == nameof(ExcelFieldViewModel.FieldName))
        {
            RefreshFieldOptions();
        }
    }

    /// <summary>
    /// The three aggregation choices are saved before the options are rebuilt and written back
    /// afterwards. Any choice not among the current field names is added as an extra option, so it
    /// survives when its field is renamed or removed.
    /// </summary>
    private void RefreshFieldOptions()
    {
        var groupByField = AggregationGroupByField;
        var sortByField = AggregationSortByField;
        var outcomeField = AggregationOutcomeField;

        FieldOptions.Clear();
        // An option created with no field name comes first, ahead of the field names.
        FieldOptions.Add(new FieldOptionViewModel());
        foreach (var field in Fields.Where(field => !string.IsNullOrWhiteSpace(field.FieldName)))
        {
            FieldOptions.Add(new FieldOptionViewModel { FieldName = field.FieldName });
        }

        AddFieldOptionIfMissing(groupByField);
        AddFieldOptionIfMissing(sortByField);
        AddFieldOptionIfMissing(outcomeField);

        AggregationGroupByField = groupByField;
        AggregationSortByField = sortByField;
        AggregationOutcomeField = outcomeField;
    }

    private void AddFieldOptionIfMissing(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (FieldOptions.Any(option => string.Equals(option.FieldName, value, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        FieldOptions.Add(new FieldOptionViewModel { FieldName = value });
    }

    /// <summary>
    /// A read column with no earlier match keeps its defaults. A blank stored data type leaves the
    /// read "String" in place.
    /// </summary>
    private static void RestoreFieldMetadata(
        ExcelFieldViewModel field,
        IReadOnlyDictionary<string, ExcelFieldViewModel> existingFields)
    {
        if (!existingFields.TryGetValue(field.FieldName, out var existingField))
        {
            return;
        }

        field.IsSelected = existingField.IsSelected;
        field.Description = existingField.Description;
        field.DefaultValue = existingField.DefaultValue;
        if (!string.IsNullOrWhiteSpace(existingField.DataType))
        {
            field.DataType = existingField.DataType;
        }
    }

    private static string CleanCellValue(object? value)
    {
        return value?.ToString()?.Trim().Trim('\uFEFF') ?? string.Empty;
    }

    /// <summary>
    /// The factory detects the workbook format from the stream; the fallback encoding applies only
    /// where the file does not state its own.
    /// </summary>
    private IExcelDataReader CreateReader(Stream stream)
    {
        return ExcelReaderFactory.CreateReader(stream, new ExcelReaderConfiguration
        {
            FallbackEncoding = GetEncoding()
        });
    }

    /// <summary>
    /// Names not in the switch fall back to UTF-8, which also covers the "UTF-8" entry.
    /// </summary>
    private Encoding GetEncoding()
    {
        return SelectedEncoding switch
        {
            "Shift-JIS" => Encoding.GetEncoding("shift_jis"),
            "UTF-16" => Encoding.Unicode,
            "ASCII" => Encoding.ASCII,
            _ => Encoding.UTF8
        };
    }

    /// <summary>
    /// Any integer is kept, including negatives; non-numeric or null text gives the fallback.
    /// </summary>
    private static int ParseInt(string? value, int fallback)
    {
        return int.TryParse(value, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Zero and negatives also give the fallback, so "0" with fallback 1 yields 1.
    /// </summary>
    private static int ParsePositiveInt(string? value, int fallback)
    {
        return int.TryParse(value, out var parsed) && parsed > 0 ? parsed : fallback;
    }

    /// <summary>
    /// A blank value picks the first option. A case-insensitive match returns the option's own
    /// spelling, so "utf-8" becomes "UTF-8". An unknown value is added to the collection and
    /// returned, so it stays selectable.
    /// </summary>
    private static string EnsureOption(ObservableCollection<string> options, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return options.FirstOrDefault() ?? string.Empty;
        }

        var existing = options.FirstOrDefault(option => string.Equals(option, value, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        options.Add(value);
        return value;
    }
}
