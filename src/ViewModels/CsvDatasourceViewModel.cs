/*
 * Backs a two-step dialog that sets up a CSV data source. Step one takes the file, folder-sync,
 * encoding and delimiter settings and can test them; step two edits the column list, name,
 * description and aggregation settings. Next reads the columns on a background thread through
 * GetTargetFiles and ReadFieldsFromCsv, merges them with the fields already listed, and then
 * switches steps. ToInfo turns the edited text and lists into a CsvDatasourceInfo, and its JSON is
 * compared with a snapshot taken at the end of the constructor to detect changes. Setters of
 * connection settings clear a passed test, and changes to Fields rebuild FieldOptions, the choices
 * for the aggregation fields.
 */
using Newtonsoft.Json;
using nietras.SeparatedValues;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows.Data;
using System.Windows.Input;
using System.ComponentModel.DataAnnotations;
using System.Windows;


namespace ObdeNix.AIBridge.ViewModels
{
    /// <summary>
    /// Numeric settings are kept as the typed text and parsed only in ToInfo and the readers, so an
    /// entry such as "abc" never fails a binding and falls back to a default instead.
    /// </summary>
    public sealed class CsvDatasourceViewModel : ViewModelBase
    {
        private bool _folderSync;
        private bool _mustHaveSameFilename;
        private bool _enableFilterFilename;
        private bool _noHeader;
        private bool _isTestingConnection;
        private bool _isConnectionTestSuccessful;
        private bool _isStepTwoVisible;
        private bool _enableAggregation;
        private bool _isLoadingFields;
        /// <summary>
        /// DeleteField falls back to this field when the command passes none.
        /// </summary>
        private CsvFieldViewModel? _selectedField;
        /// <summary>
        /// Kept as RelayCommand rather than ICommand so setters can call RaiseCanExecuteChanged
        /// when the state behind CanTestConnection or CanGoNext changes.
        /// </summary>
        private readonly RelayCommand _testConnectionCommand;
        private readonly RelayCommand _nextCommand;
        private bool _omitEmptyFieldsWithoutDescription = true;
        private bool _isStepOneVisible = true;
        private string _fileLocation = string.Empty;
        /// <summary>
        /// Counted from the file's own folder, 1 meaning that folder; see GetFolderPath.
        /// </summary>
        private string _folderLevel = "1";
        private string _filterFilename = "*.*";
        /// <summary>
        /// These match the ParseInt fallback used in ToInfo; for TotalColumns, any value of 0 or
        /// less lets the header or first row decide the column count.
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
        /// Same as the fallback in ToInfo, so an unparsable entry saves as 100.
        /// </summary>
        private string _aggregationMaxInteractionsPerGroup = "100";
        private string _connectionTestMessage = string.Empty;
        private string _errorMessage = string.Empty;
        private string _fieldSearchText = string.Empty;
        /// <summary>
        /// JSON of ToInfo taken by CaptureCleanState; HasUnsavedChanges compares against it.
        /// </summary>
        private string _cleanState = string.Empty;

        /// <summary>
        /// Option lists and defaults are set before LoadDatasource so EnsureOption has lists to
        /// match against. The commands are created before it as well, because the FileLocation
        /// setter calls RaiseCanExecuteChanged on _testConnectionCommand and _nextCommand, which
        /// would still be null if loading came first.
        /// </summary>
        public CsvDatasourceViewModel(CsvDatasourceInfo? datasource = null)
        {
            Encodings = new ObservableCollection<string>
            {
                "UTF-8",
                "Shift-JIS",
                "UTF-16",
                "ASCII"
            };

            Delimiters = new ObservableCollection<string>
            {
                ",",
                "Tab",
                ";",
                "|",
                "Byte size",
                "Full"
            };

            SortFileByOptions = new ObservableCollection<string>
            {
                "Name",
                "Created time",
                "Updated time"
            };

            SelectedEncoding = Encodings[0];
            SelectedDelimiter = Delimiters[0];
            SelectedSortFileBy = SortFileByOptions[0];
            Fields = new ObservableCollection<CsvFieldViewModel>();
            // Attached before any field is added, so every field, loaded or added, gets its
            // PropertyChanged handler.
            Fields.CollectionChanged += FieldsCollectionChanged;
            FieldOptions = new ObservableCollection<FieldOptionViewModel>();
            // The default view wraps Fields itself, so list changes show through it; FilterField
            // hides rows that do not match FieldSearchText.
            FilteredFields = CollectionViewSource.GetDefaultView(Fields);
            FilteredFields.Filter = FilterField;
            // Puts the leading empty option into FieldOptions before any field exists.
            RefreshFieldOptions();
            BrowseFileCommand = new RelayCommand(BrowseFile);
            _testConnectionCommand = new RelayCommand(_ => TestConnection(), _ => CanTestConnection);
            TestConnectionCommand = _testConnectionCommand;
            _nextCommand = new RelayCommand(_ => Next(), _ => CanGoNext);
            NextCommand = _nextCommand;
            BackCommand = new RelayCommand(Back);
            AddFieldCommand = new RelayCommand(AddField);
            DeleteFieldCommand = new RelayCommand(DeleteField, CanDeleteField);
            ToggleAllFieldsCommand = new RelayCommand(ToggleAllFields);
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);

            if (datasource is not null)
            {
                LoadDatasource(datasource);
            }

            // Taken after LoadDatasource, so a just-loaded datasource counts as unchanged and only
            // later edits make HasUnsavedChanges true.
            CaptureCleanState();
        }

        public event EventHandler? FileBrowseRequested;

        public event EventHandler<DialogCloseRequestedEventArgs>? CloseRequested;

        /// <summary>
        /// Compares serialized output, so edits that normalize to the same value are not changes:
        /// with a saved FolderLevel of 1, typing "01" or "0" still serializes as 1. Reordering
        /// fields changes the JSON and does count. ToInfo and serialization run on every read.
        /// </summary>
        public bool HasUnsavedChanges =>
            !string.Equals(_cleanState, BuildStateSnapshot(), StringComparison.Ordinal);

        [Required(ErrorMessage = "Required")]
        public string FileLocation
        {
            get => _fileLocation;
            set
            {
                // SetConnectionProperty also clears the test result and re-queries both commands;
                // the rest runs only when the text actually changed.
                if (!SetConnectionProperty(ref _fileLocation, value))
                    return;

                // FolderPath is derived from the file's directory, so bindings must read it again.
                OnPropertyChanged(nameof(FolderPath));
            }
        }

        public bool FolderSync
        {
            get => _folderSync;
            set
            {
                if (!SetProperty(ref _folderSync, value))
                    return;

                OnPropertyChanged(nameof(FolderSyncVisibility));
                OnPropertyChanged(nameof(FolderLevelEnabled));
                // Whether a folder is scanned changes what GetTargetFiles returns, so a passed
                // test no longer applies.
                ResetConnectionTest();
            }
        }

        public string FolderLevel
        {
            get => _folderLevel;
            set
            {
                if (!SetProperty(ref _folderLevel, value))
                    return;

                OnPropertyChanged(nameof(FolderPath));
                ResetConnectionTest();
            }
        }

        public bool MustHaveSameFilename
        {
            get => _mustHaveSameFilename;
            set
            {
                if (!SetProperty(ref _mustHaveSameFilename, value))
                    return;

                ResetConnectionTest();
            }
        }

        public bool EnableFilterFilename
        {
            get => _enableFilterFilename;
            set
            {
                if (!SetProperty(ref _enableFilterFilename, value))
                    return;

                OnPropertyChanged(nameof(FilterFilenameEnabled));
                ResetConnectionTest();
            }
        }

        public bool FilterFilenameEnabled => EnableFilterFilename;

        public bool FolderLevelEnabled => FolderSync;

        public string FilterFilename
        {
            get => _filterFilename;
            set
            {
                if (!SetProperty(ref _filterFilename, value))
                    return;

                ResetConnectionTest();
            }
        }

        /// <summary>
        /// Plain auto-properties: setting them raises no PropertyChanged and does not clear the
        /// connection test, so LoadDatasource raises their notifications itself.
        /// </summary>
        public string SelectedSortFileBy { get; set; }

        public string SelectedEncoding { get; set; }

        public string SelectedDelimiter { get; set; }

        public string StartRowIndexFrom
        {
            get => _startRowIndexFrom;
            set
            {
                if (!SetProperty(ref _startRowIndexFrom, value))
                    return;

                OnPropertyChanged(nameof(TotalColumnsEnabled));
                ResetConnectionTest();
            }
        }

        public bool TotalColumnsEnabled => NoHeader;

        public string StartRowIndexTo
        {
            get => _startRowIndexTo;
            set
            {
                if (!SetProperty(ref _startRowIndexTo, value))
                    return;

                ResetConnectionTest();
            }
        }

        public bool NoHeader
        {
            get => _noHeader;
            set
            {
                if (!SetProperty(ref _noHeader, value))
                    return;

                OnPropertyChanged(nameof(TotalColumnsEnabled));
                ResetConnectionTest();
            }
        }

        public string TotalColumns
        {
            get => _totalColumns;
            set
            {
                if (!SetProperty(ref _totalColumns, value))
                    return;

                ResetConnectionTest();
            }
        }

        /// <summary>
        /// Computed on every read; see GetFolderPath.
        /// </summary>
        public string FolderPath => GetFolderPath();

        public string FilterQuery
        {
            get => _filterQuery;
            set => SetProperty(ref _filterQuery, value);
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
                if (!SetProperty(ref _enableAggregation, value))
                    return;

                OnPropertyChanged(nameof(AggregationVisibility));
            }
        }

        public Visibility AggregationVisibility =>
            EnableAggregation ? Visibility.Visible : Visibility.Collapsed;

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

        public Visibility FolderSyncVisibility =>
            FolderSync ? Visibility.Visible : Visibility.Collapsed;

        public bool IsTestingConnection
        {
            get => _isTestingConnection;
            private set
            {
                if (!SetProperty(ref _isTestingConnection, value))
                    return;

                OnPropertyChanged(nameof(TestConnectionIconPath));
                OnPropertyChanged(nameof(TestConnectionIconVisibility));
                OnPropertyChanged(nameof(CanTestConnection));
                _testConnectionCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Only checks that a path is typed; whether the file exists is checked by the test itself.
        /// </summary>
        public bool CanTestConnection =>
            !IsTestingConnection && !string.IsNullOrWhiteSpace(FileLocation);

        /// <summary>
        /// Touches the file system on every evaluation and does not require a passed connection
        /// test.
        /// </summary>
        public bool CanGoNext => File.Exists(FileLocation);

        public bool IsConnectionTestSuccessful
        {
            get => _isConnectionTestSuccessful;
            private set
            {
                if (!SetProperty(ref _isConnectionTestSuccessful, value))
                    return;

                OnPropertyChanged(nameof(TestConnectionIconPath));
                OnPropertyChanged(nameof(TestConnectionIconVisibility));
                // CanGoNext does not read this flag, but re-querying lets the Next button re-check
                // the file at the same time.
                _nextCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Spinner while testing, success image after a passed test, and an empty path otherwise,
        /// which TestConnectionIconVisibility pairs with Collapsed.
        /// </summary>
        public string TestConnectionIconPath
        {
            get
            {
                if (IsTestingConnection)
                    return "/Resources/Icons/loading.gif";

                return IsConnectionTestSuccessful ? "/Resources/Icons/success.png" : string.Empty;
            }
        }

        public Visibility TestConnectionIconVisibility =>
            IsTestingConnection || IsConnectionTestSuccessful
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// The step flags are changed only by SetStep, which keeps them opposite, so Next shows
        /// with step one and Back and Save with step two.
        /// </summary>
        public Visibility StepOneVisibility => _isStepOneVisible ? Visibility.Visible : Visibility.Collapsed;

        public Visibility StepTwoVisibility => _isStepTwoVisible ? Visibility.Visible : Visibility.Collapsed;

        public Visibility BackButtonVisibility => _isStepTwoVisible ? Visibility.Visible : Visibility.Collapsed;

        public Visibility NextButtonVisibility => _isStepOneVisible ? Visibility.Visible : Visibility.Collapsed;

        public Visibility SaveButtonVisibility => _isStepTwoVisible ? Visibility.Visible : Visibility.Collapsed;

        public string ConnectionTestMessage
        {
            get => _connectionTestMessage;
            private set => SetProperty(ref _connectionTestMessage, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetProperty(ref _errorMessage, value);
        }

        public string FieldSearchText
        {
            get => _fieldSearchText;
            set
            {
                if (!SetProperty(ref _fieldSearchText, value))
                    return;

                // Re-runs FilterField over every field so the list follows the new search text.
                FilteredFields.Refresh();
            }
        }

        public bool AllFieldsSelected
        {
            // An empty list reads as false, so ToggleAllFields on an empty list calls
            // SetAllFields(true), which changes nothing.
            get => Fields.Count > 0 && Fields.All(field => field.IsSelected);
            set => SetAllFields(value);
        }

        public CsvFieldViewModel? SelectedField
        {
            get => _selectedField;
            set
            {
                if (!SetProperty(ref _selectedField, value))
                    return;

                // The command is exposed as ICommand, so it is cast back to reach
                // RaiseCanExecuteChanged; CanDeleteField depends on SelectedField.
                if (DeleteFieldCommand is RelayCommand relayCommand)
                {
                    relayCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public ObservableCollection<string> Encodings { get; }

        public ObservableCollection<string> Delimiters { get; }

        public ObservableCollection<string> SortFileByOptions { get; }

        public ObservableCollection<CsvFieldViewModel> Fields { get; }

        public ObservableCollection<FieldOptionViewModel> FieldOptions { get; }

        public ICollectionView FilteredFields { get; }

        public ICommand BrowseFileCommand { get; }

        public ICommand TestConnectionCommand { get; }

        public ICommand NextCommand { get; }

        public ICommand BackCommand { get; }

        public ICommand AddFieldCommand { get; }

        public ICommand DeleteFieldCommand { get; }

        public ICommand ToggleAllFieldsCommand { get; }

        public ICommand SaveCommand { get; }

        public ICommand CancelCommand { get; }

        /// <summary>
        /// If the same path is applied again, the setter finds no change and raises nothing, so
        /// these notifications still make CanGoNext re-check File.Exists, for example after the
        /// file has been created meanwhile.
        /// </summary>
        public void ApplyFileLocation(string fileName)
        {
            FileLocation = fileName;
            OnPropertyChanged(nameof(FileLocation));
            OnPropertyChanged(nameof(CanGoNext));
            _nextCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Text settings are parsed with fallbacks: FolderLevel "0" or "x" becomes 1,
        /// StartRowIndexFrom "x" becomes -1 while "-5" stays -5, and
        /// AggregationMaxInteractionsPerGroup "0" becomes 100. Fields are copied into new
        /// CsvFieldInfo objects, so later edits to the view models do not change a returned info.
        /// </summary>
        public CsvDatasourceInfo ToInfo()
        {
            return new CsvDatasourceInfo
            {
                Name = Name,
                FileLocation = FileLocation,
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
                SortFileBy = SelectedSortFileBy,
                Encoding = SelectedEncoding,
                Delimiter = SelectedDelimiter,
                StartRowIndexFrom = ParseInt(StartRowIndexFrom, -1),
                StartRowIndexTo = ParseInt(StartRowIndexTo, -1),
                NoHeader = NoHeader,
                TotalColumns = ParseInt(TotalColumns, -1),
                Fields = Fields.Select(field => new CsvFieldInfo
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
        /// No dialog is opened here; FileBrowseRequested is raised, and ApplyFileLocation is the
        /// method that takes a chosen path and refreshes Next.
        /// </summary>
        private void BrowseFile()
        {
            FileBrowseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// async void because it runs from a command; exceptions from the background work are
        /// caught below. A pass means the file exists and, with folder sync, that the folder could
        /// be listed; no CSV content is read.
        /// </summary>
        private async void TestConnection()
        {
            ErrorMessage = string.Empty;
            ConnectionTestMessage = string.Empty;
            // Cleared first so a failing rerun does not leave the earlier success icon showing.
            IsConnectionTestSuccessful = false;

            if (!ValidateRequiredFields())
                return;

            try
            {
                IsTestingConnection = true;
                ConnectionTestMessage = "Testing connection...";

                // File checks and folder listing run off the UI thread; an exception there
                // resurfaces at the await and lands in the catch.
                await Task.Run(() =>
                {
                    ValidateFileLocation();
                    GetTargetFiles();
                });

                IsConnectionTestSuccessful = true;
                ConnectionTestMessage = "Connected successfully.";
            }
            catch (Exception ex)
            {
                IsConnectionTestSuccessful = false;
                ConnectionTestMessage = string.Empty;
                ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs after success and failure alike, and the IsTestingConnection setter
                // re-enables the test command.
                IsTestingConnection = false;
            }
        }

        private async void Next()
        {
            // The fields are read before switching steps, so step two opens with the refreshed
            // columns. If reading fails, Fields keeps the earlier fields, and the error is shown. A
            // second press while the fields are still being read is ignored, so two reads never
            // fill the list at once.
            if (_isLoadingFields)
                return;

            _isLoadingFields = true;
            // LoadFieldsAsync handles read errors itself, so control returns here and the flag is
            // reset.
            await LoadFieldsAsync();
            _isLoadingFields = false;
            SetStep(false);
        }

        private void Back()
        {
            SetStep(true);
        }

        /// <summary>
        /// Only a non-blank file location is required before CloseRequested is raised with true.
        /// </summary>
        private void Save()
        {
            if (!ValidateRequiredFields())
                return;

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

        /// <summary>
        /// The comparison in HasUnsavedChanges is ordinal over this string, so it relies on ToInfo
        /// producing the same text for the same settings.
        /// </summary>
        private string BuildStateSnapshot()
        {
            return JsonConvert.SerializeObject(ToInfo(), Formatting.None);
        }

        /// <summary>
        /// Goes through the public setters, so connection setters clear the test state and raise
        /// their own notifications; numbers are turned back into text, so a stored FolderLevel of 3
        /// becomes "3". The datasource opens on step two because its fields are already known.
        /// </summary>
        private void LoadDatasource(CsvDatasourceInfo datasource)
        {
            FileLocation = datasource.FileLocation;
            FolderSync = datasource.FolderSync;
            FolderLevel = datasource.FolderLevel.ToString();
            MustHaveSameFilename = datasource.MustHaveSameFilename;
            EnableFilterFilename = datasource.EnableFilterFilename;
            // A blank stored filter becomes "*.*", the same default the field starts with.
            FilterFilename = string.IsNullOrWhiteSpace(datasource.FilterFilename) ? "*.*" : datasource.FilterFilename;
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
            // EnsureOption maps stored text to the list entry ignoring case and appends unknown
            // values, so a stored "utf-8" selects "UTF-8", and an unknown encoding name is added
            // to Encodings and selected, which GetEncoding then reads as UTF-8.
            SelectedSortFileBy = EnsureOption(SortFileByOptions, datasource.SortFileBy);
            SelectedEncoding = EnsureOption(Encodings, datasource.Encoding);
            SelectedDelimiter = EnsureOption(Delimiters, datasource.Delimiter);
            StartRowIndexFrom = datasource.StartRowIndexFrom.ToString();
            StartRowIndexTo = datasource.StartRowIndexTo.ToString();
            NoHeader = datasource.NoHeader;
            TotalColumns = datasource.TotalColumns.ToString();
            // Clear raises a Reset, and each Add runs FieldsCollectionChanged, which attaches the
            // field handler and rebuilds FieldOptions once per field.
            Fields.Clear();

            // New view models are built from the stored fields, so edits in the dialog do not
            // touch the passed datasource's field objects.
            foreach (var field in datasource.Fields)
            {
                Fields.Add(new CsvFieldViewModel
                {
                    IsSelected = field.IsSelected,
                    FieldName = field.FieldName,
                    Description = field.Description,
                    DefaultValue = field.DefaultValue,
                    DataType = field.DataType
                });
            }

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
            // These three are auto-properties that raise nothing when set, so this is the only
            // notification bindings get for the loaded values.
            OnPropertyChanged(nameof(SelectedSortFileBy));
            OnPropertyChanged(nameof(SelectedEncoding));
            OnPropertyChanged(nameof(SelectedDelimiter));
            OnPropertyChanged(nameof(AllFieldsSelected));
            OnPropertyChanged(nameof(CanGoNext));
            _nextCommand.RaiseCanExecuteChanged();
            SetStep(false);
            // Final rebuild once every field and aggregation value is in place, keeping stored
            // group-by, sort-by and outcome names listed even when no field carries them.
            RefreshFieldOptions();
        }

        /// <summary>
        /// New fields start selected with DataType "Custom"; a later Next keeps them, since
        /// AppendMissingExistingFields re-adds any field the file does not name.
        /// </summary>
        private void AddField()
        {
            var field = new CsvFieldViewModel
            {
                IsSelected = true,
                FieldName = CreateNewFieldName(),
                Description = string.Empty,
                DefaultValue = string.Empty,
                DataType = "Custom"
            };

            Fields.Add(field);
            SelectedField = field;
            // Re-applies the search filter; while a search text is active, the new field stays
            // hidden unless it matches.
            FilteredFields.Refresh();
            OnPropertyChanged(nameof(AllFieldsSelected));
            RefreshFieldOptions();
        }

        /// <summary>
        /// Compares ignoring case and takes the lowest free number: with "NEW_FIELD" and
        /// "new_field_2" present it returns "new_field_1", because "new_field" is already taken.
        /// </summary>
        private string CreateNewFieldName()
        {
            if (!Fields.Any(field => string.Equals(field.FieldName, "new_field", StringComparison.OrdinalIgnoreCase)))
                return "new_field";

            var index = 1;
            while (true)
            {
                var candidate = $"new_field_{index}";
                if (!Fields.Any(field => string.Equals(field.FieldName, candidate, StringComparison.OrdinalIgnoreCase)))
                    return candidate;

                index++;
            }
        }

        /// <summary>
        /// A field passed as the command parameter wins over SelectedField; the selection is
        /// cleared after any removal, which also re-queries the command's CanExecute.
        /// </summary>
        private void DeleteField(object? parameter)
        {
            var field = parameter as CsvFieldViewModel ?? SelectedField;
            if (field is null)
                return;

            // Removing a field that is no longer listed does nothing, and the rest still runs.
            Fields.Remove(field);
            SelectedField = null;
            FilteredFields.Refresh();
            OnPropertyChanged(nameof(AllFieldsSelected));
            RefreshFieldOptions();
        }

        /// <summary>
        /// Mirrors DeleteField: enabled when either source of a field is present.
        /// </summary>
        private bool CanDeleteField(object? parameter)
        {
            return parameter is CsvFieldViewModel || SelectedField is not null;
        }

        private void ToggleAllFields()
        {
            // With every field selected this clears all boxes; otherwise, including when only some
            // are selected, it selects all.
            SetAllFields(!AllFieldsSelected);
        }

        /// <summary>
        /// Each IsSelected change also reaches FieldPropertyChanged, which raises AllFieldsSelected
        /// per field; the final call covers an empty list.
        /// </summary>
        private void SetAllFields(bool isSelected)
        {
            foreach (var field in Fields)
            {
                field.IsSelected = isSelected;
            }

            OnPropertyChanged(nameof(AllFieldsSelected));
        }

        /// <summary>
        /// Existing fields are indexed by name ignoring case, the first of duplicate names winning,
        /// so their selection, description, default value and type survive a re-read. Example: with
        /// "id" (description "key") and a custom "new_field" listed and a header of ID,name, the
        /// result is ID with "key", then name with defaults, then new_field appended; "id" is not
        /// re-added because ID matches it.
        /// </summary>
        private async Task LoadFieldsAsync()
        {
            // Copied before Clear so the old view models can be reused after it.
            var existingFieldSnapshot = Fields.ToList();
            var existingFields = existingFieldSnapshot
                .Where(field => !string.IsNullOrWhiteSpace(field.FieldName))
                .GroupBy(field => field.FieldName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // The list stays empty while the read runs; it is refilled after the await, which
            // resumes on the calling context.
            Fields.Clear();
            ErrorMessage = string.Empty;

            try
            {
                // ReadFieldsFromCsv runs on a pool thread and reads the settings properties from
                // there; only the returned list is added to Fields.
                var fields = await Task.Run(ReadFieldsFromCsv);

                foreach (var field in fields)
                {
                    RestoreFieldMetadata(field, existingFields);
                    Fields.Add(field);
                }

                AppendMissingExistingFields(existingFieldSnapshot);

                FilteredFields.Refresh();
                OnPropertyChanged(nameof(AllFieldsSelected));
                RefreshFieldOptions();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                // The earlier fields are put back, so a failed read does not lose them on save.
                AppendMissingExistingFields(existingFieldSnapshot);
            }
        }

        /// <summary>
        /// Appends, in snapshot order, each old field whose name is not already in Fields, ignoring
        /// case. A field with a blank name is always appended, as it cannot be matched, and of two
        /// old fields sharing a name only the first returns. When the read itself throws, Fields is
        /// still empty, so the whole old list comes back.
        /// </summary>
        private void AppendMissingExistingFields(IEnumerable<CsvFieldViewModel> existingFields)
        {
            foreach (var existingField in existingFields)
            {
                var alreadyPresent = !string.IsNullOrWhiteSpace(existingField.FieldName)
                    && Fields.Any(field =>
                        string.Equals(field.FieldName, existingField.FieldName, StringComparison.OrdinalIgnoreCase));

                if (!alreadyPresent)
                {
                    Fields.Add(existingField);
                }
            }
        }

        /// <summary>
        /// With no target files the result is empty whatever the delimiter. "Full" yields one
        /// "content" field, and "Byte size" yields TotalColumns numbered fields (1 when
        /// TotalColumns is 0 or less) without opening a file; every other delimiter reads the first
        /// file's header or first row.
        /// </summary>
        private List<CsvFieldViewModel> ReadFieldsFromCsv()
        {
            var files = GetTargetFiles();
            if (files.Length == 0)
                return [];

            if (SelectedDelimiter == "Full")
            {
                return
                [
                    new CsvFieldViewModel
                    {
                        IsSelected = true,
                        FieldName = "content",
                        Description = string.Empty,
                        DefaultValue = string.Empty,
                        DataType = "Full"
                    }
                ];
            }

            var totalColumns = ParseInt(TotalColumns, -1);

            if (SelectedDelimiter == "Byte size")
            {
                var count = totalColumns > 0 ? totalColumns : 1;
                return Enumerable.Range(1, count)
                    .Select(index => new CsvFieldViewModel
                    {
                        IsSelected = true,
                        FieldName = index.ToString(),
                        Description = string.Empty,
                        DefaultValue = string.Empty,
                        DataType = "Byte size"
                    })
                    .ToList();
            }

            var columnNames = ReadColumnsWithSep(files[0]);

            // A positive TotalColumns overrides the file: with header a,b,c, TotalColumns 5 gives
            // a,b,c,4,5 and TotalColumns 2 gives a,b. Names are 1-based column numbers when
            // NoHeader is set or a header cell is blank.
            var columns = totalColumns > 0 ? totalColumns : columnNames.Length;
            var fields = new List<CsvFieldViewModel>();

            for (var index = 0; index < columns; index++)
            {
                var fieldName = NoHeader
                    ? (index + 1).ToString()
                    : index < columnNames.Length && !string.IsNullOrWhiteSpace(columnNames[index])
                        ? columnNames[index]
                        : (index + 1).ToString();

                fields.Add(new CsvFieldViewModel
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

        private string[] ReadColumnsWithSep(string filePath)
        {
            // The third argument lets a byte order mark in the file override the selected
            // encoding; without one, GetEncoding decides.
            using var reader = new StreamReader(filePath, GetEncoding(), true);
            // Quotes are removed and cells trimmed, and the column-count check is off so rows of
            // different widths do not throw.
            using var csv = GetSep().Reader(options => options with
            {
                HasHeader = !NoHeader,
                Unescape = true,
                Trim = SepTrim.All,
                DisableColCountCheck = true
            }).From(reader);

            // With a header, its names are all that is needed and no data row is read.
            if (!NoHeader)
                return csv.Header.ColNames.Select(CleanSepField).ToArray();

            // Without a header, only the first row is read and its cells returned; an empty file
            // returns no columns, and ReadFieldsFromCsv then builds no fields unless TotalColumns
            // is positive.
            foreach (var row in csv)
            {
                var columns = new string[row.ColCount];
                for (var i = 0; i < row.ColCount; i++)
                    columns[i] = CleanSepField(row[i].ToString());

                return columns;
            }

            return [];
        }

        /// <summary>
        /// Comma is the fallback, which also covers an unknown delimiter appended by EnsureOption;
        /// "Byte size" and "Full" never reach here because ReadFieldsFromCsv returns earlier for
        /// them.
        /// </summary>
        private Sep GetSep()
        {
            return SelectedDelimiter switch
            {
                "Tab" => Sep.New('\t'),
                ";" => Sep.New(';'),
                "|" => Sep.New('|'),
                _ => Sep.New(',')
            };
        }

        private static string CleanSepField(string value)
        {
            // Trims whitespace, then any byte order mark character at either end, so a mark left
            // on the first header name does not become part of the field name.
            return value.Trim().Trim('\uFEFF');
        }

        private Encoding GetEncoding()
        {
            // Code-page encodings such as Shift-JIS are not built into .NET and must be registered
            // before Encoding.GetEncoding can return them.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // UTF-16 maps to little-endian Encoding.Unicode; an unknown name falls back to UTF-8.
            return SelectedEncoding switch
            {
                "Shift-JIS" => Encoding.GetEncoding("shift_jis"),
                "UTF-16" => Encoding.Unicode,
                "ASCII" => Encoding.ASCII,
                _ => Encoding.UTF8
            };
        }

        /// <summary>
        /// Without folder sync only the chosen file is returned, after checking that it exists.
        /// With folder sync, one of three rules picks files: the chosen file's exact name ignoring
        /// case, else the ';'-separated filter patterns, else every .csv and .txt file; the result
        /// is then sorted by name, creation time or last write time.
        /// </summary>
        private string[] GetTargetFiles()
        {
            ValidateFileLocation();

            if (!FolderSync)
                return [FileLocation];

            var folderPath = GetFolderPath();
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                throw new DirectoryNotFoundException("Folder not found: " + folderPath);

            // ParsePositiveInt returns 1 or more, so this is always true and the search covers all
            // subfolders of the folder path.
            var recursive = ParsePositiveInt(FolderLevel, 1) > 0;
            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            IEnumerable<string> files;

            if (MustHaveSameFilename)
            {
                var filename = Path.GetFileName(FileLocation);
                files = Directory
                    .GetFiles(folderPath, "*.*", searchOption)
                    .Where(file => string.Equals(Path.GetFileName(file), filename, StringComparison.OrdinalIgnoreCase));
            }
            else if (EnableFilterFilename && !string.IsNullOrWhiteSpace(FilterFilename))
            {
                // Each pattern is searched on its own and the results are joined without removing
                // duplicates: with "*.csv;data*", a file named data.csv is listed twice.
                files = FilterFilename
                    .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .SelectMany(pattern => Directory.GetFiles(folderPath, pattern, searchOption));
            }
            else
            {
                files = Directory
                    .GetFiles(folderPath, "*.*", searchOption)
                    .Where(IsCsvOrTextFile);
            }

            // Name order compares full paths ignoring case; OrderBy computes each file's time once
            // and keeps listing order for equal times.
            files = SelectedSortFileBy switch
            {
                "Created time" => files.OrderBy(file => new FileInfo(file).CreationTime),
                "Updated time" => files.OrderBy(file => new FileInfo(file).LastWriteTime),
                _ => files.OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            };

            return files.ToArray();
        }

        private static bool IsCsvOrTextFile(string file)
        {
            var extension = Path.GetExtension(file);
            return string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Level 1 is the file's own directory and each further level climbs one parent, stopping
        /// at the root: for C:\data\a\b\f.csv, level 3 gives C:\data and level 9 gives C:\. A blank
        /// path, or one with no directory part, gives an empty string, which GetTargetFiles rejects
        /// as a missing folder.
        /// </summary>
        private string GetFolderPath()
        {
            if (string.IsNullOrWhiteSpace(FileLocation))
                return string.Empty;

            var directory = Path.GetDirectoryName(FileLocation);
            if (string.IsNullOrWhiteSpace(directory))
                return string.Empty;

            var levelCount = ParsePositiveInt(FolderLevel, 1);
            for (var level = 2; level <= levelCount; level++)
            {
                var parent = Directory.GetParent(directory);
                if (parent is null)
                    break;

                directory = parent.FullName;
            }

            return directory;
        }

        private void ValidateFileLocation()
        {
            // Runs on the background thread during tests and reads; the thrown message becomes
            // ErrorMessage in the callers' catch blocks.
            if (!File.Exists(FileLocation))
                throw new FileNotFoundException("File not found: " + FileLocation);
        }

        /// <summary>
        /// Only the file location is checked, and ErrorMessage is cleared when it passes.
        /// </summary>
        private bool ValidateRequiredFields()
        {
            if (string.IsNullOrWhiteSpace(FileLocation))
            {
                ErrorMessage = "File location is required.";
                return false;
            }

            ErrorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Used by FileLocation, the setting that both CanTestConnection and CanGoNext depend on.
        /// </summary>
        private bool SetConnectionProperty(ref string field, string value)
        {
            if (!SetProperty(ref field, value))
                return false;

            ResetConnectionTest();
            OnPropertyChanged(nameof(CanTestConnection));
            OnPropertyChanged(nameof(CanGoNext));
            _testConnectionCommand.RaiseCanExecuteChanged();
            _nextCommand.RaiseCanExecuteChanged();
            return true;
        }

        /// <summary>
        /// Hides the success icon and message; ErrorMessage is left as it was.
        /// </summary>
        private void ResetConnectionTest()
        {
            IsConnectionTestSuccessful = false;
            ConnectionTestMessage = string.Empty;
        }

        /// <summary>
        /// A blank search shows everything; otherwise the trimmed text must appear, ignoring case,
        /// in the name, description or data type, so "str" matches every column read with type
        /// "String".
        /// </summary>
        private bool FilterField(object? item)
        {
            if (item is not CsvFieldViewModel field || string.IsNullOrWhiteSpace(FieldSearchText))
                return true;

            var query = FieldSearchText.Trim();
            return field.FieldName.Contains(query, StringComparison.OrdinalIgnoreCase)
                || field.Description.Contains(query, StringComparison.OrdinalIgnoreCase)
                || field.DataType.Contains(query, StringComparison.OrdinalIgnoreCase);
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
        /// Handlers follow the list's contents, so only listed fields report changes;
        /// AllFieldsSelected and FieldOptions are refreshed on every change, so adding n fields one
        /// at a time rebuilds FieldOptions n times.
        /// </summary>
        private void FieldsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems is not null)
            {
                foreach (CsvFieldViewModel field in e.OldItems)
                {
                    field.PropertyChanged -= FieldPropertyChanged;
                }
            }

            if (e.NewItems is not null)
            {
                foreach (CsvFieldViewModel field in e.NewItems)
                {
                    // Clear raises Reset without the old items, so a field put back after it may
                    // still hold the handler; it is detached first so it is attached only once.
                    field.PropertyChanged -= FieldPropertyChanged;
                    field.PropertyChanged += FieldPropertyChanged;
                }
            }

            OnPropertyChanged(nameof(AllFieldsSelected));
            RefreshFieldOptions();
        }

        /// <summary>
        /// Only selection and name changes matter; description or type edits affect neither
        /// AllFieldsSelected nor FieldOptions.
        /// </summary>
        private void FieldPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CsvFieldViewModel.IsSelected))
            {
                OnPropertyChanged(nameof(AllFieldsSelected));
            }

            if (e.PropertyName == nameof(CsvFieldViewModel.FieldName))
            {
                RefreshFieldOptions();
            }
        }

        /// <summary>
        /// The three aggregation choices are read before Clear and written back after, and any
        /// choice that no longer names a field is appended as its own option, so a renamed or
        /// deleted column stays selected. The first option has no FieldName set and precedes every
        /// nonblank field name in list order; duplicate names are listed as often as they occur.
        /// </summary>
        private void RefreshFieldOptions()
        {
            var groupByField = AggregationGroupByField;
            var sortByField = AggregationSortByField;
            var outcomeField = AggregationOutcomeField;

            FieldOptions.Clear();
            FieldOptions.Add(new FieldOptionViewModel());

            foreach (var field in Fields.Where(field => !string.IsNullOrWhiteSpace(field.FieldName)))
            {
                FieldOptions.Add(new FieldOptionViewModel { FieldName = field.FieldName });
            }

            AddFieldOptionIfMissing(groupByField);
            AddFieldOptionIfMissing(sortByField);
            AddFieldOptionIfMissing(outcomeField);

            // If a binding changed any of the three while the options were cleared, the captured
            // values are restored here.
            AggregationGroupByField = groupByField;
            AggregationSortByField = sortByField;
            AggregationOutcomeField = outcomeField;
        }

        /// <summary>
        /// Blank values and names already listed, ignoring case, are skipped.
        /// </summary>
        private void AddFieldOptionIfMissing(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            if (FieldOptions.Any(option => string.Equals(option.FieldName, value, StringComparison.OrdinalIgnoreCase)))
                return;

            FieldOptions.Add(new FieldOptionViewModel { FieldName = value });
        }

        /// <summary>
        /// Matching ignores case and keeps the name as read from the file, so an old "id" comes
        /// back as "ID" if the header now says ID. A blank old DataType leaves the newly read type,
        /// such as "String", in place.
        /// </summary>
        private static void RestoreFieldMetadata(CsvFieldViewModel field, IReadOnlyDictionary<string, CsvFieldViewModel> existingFields)
        {
            if (!existingFields.TryGetValue(field.FieldName, out var existingField))
                return;

            field.IsSelected = existingField.IsSelected;
            field.Description = existingField.Description;
            field.DefaultValue = existingField.DefaultValue;

            if (!string.IsNullOrWhiteSpace(existingField.DataType))
            {
                field.DataType = existingField.DataType;
            }
        }

        private static int ParseInt(string value, int fallback)
        {
            // Any text that is not a whole int, including blanks and values beyond int range,
            // gives the fallback: "12" gives 12, "-3" gives -3, "1.5" gives the fallback.
            return int.TryParse(value, out var parsed) ? parsed : fallback;
        }

        private static int ParsePositiveInt(string value, int fallback)
        {
            // Zero and negatives also give the fallback: "0" and "-2" give the fallback, "4" gives
            // 4.
            return int.TryParse(value, out var parsed) && parsed > 0 ? parsed : fallback;
        }

        /// <summary>
        /// A match returns the list's own spelling, so exact comparisons such as SelectedDelimiter
        /// == "Full" succeed for a stored "full"; a blank value selects the first option.
        /// </summary>
        private static string EnsureOption(ObservableCollection<string> options, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return options.FirstOrDefault() ?? string.Empty;

            var match = options.FirstOrDefault(option => string.Equals(option, value, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
                return match;

            options.Add(value);
            return value;
        }
    }
}
