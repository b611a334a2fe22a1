/*
 * Backs a two-step dialog that edits a JSON datasource definition. Step one holds the file,
 * folder, encoding, sort and record-range settings. Next reads field names and types from the
 * chosen file or folder on a worker task through JsonDatasourceReader, merges them with the fields
 * already edited, and switches to step two, where fields and aggregation settings are edited. Save
 * checks the file location and raises CloseRequested with true; Cancel raises it with false.
 * Unsaved changes are found by comparing a JSON snapshot of ToInfo with one taken when
 * construction ends, and FieldOptions is rebuilt whenever the field list or a field name changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Newtonsoft.Json;
using ObdeNix.AIBridge.Json;
using ObdeNix.AIBridge.Services.Runtime;


namespace ObdeNix.AIBridge.ViewModels
{
    public sealed class JsonDatasourceViewModel : ViewModelBase
    {
        private bool _folderSync;
        private bool _mustHaveSameFilename;
        private bool _enableFilterFilename;
        private bool _omitEmptyFieldsWithoutDescription = true;
        /// <summary>
        /// The dialog starts on step one; SetStep always sets this flag and the step-two flag to
        /// opposite values.
        /// </summary>
        private bool _isStepOneVisible = true;
        private bool _isStepTwoVisible;
        private bool _enableAggregation;
        /// <summary>
        /// Set only while Next is awaiting LoadFieldsAsync, so a repeated Next press returns at
        /// once.
        /// </summary>
        private bool _isLoadingFields;
        private string _fileLocation = string.Empty;
        private string _rootPath = string.Empty;
        /// <summary>
        /// Numeric settings are kept as text for binding and are parsed only in ToInfo,
        /// GetFolderPath and the file search, each with its own fallback.
        /// </summary>
        private string _folderLevel = "1";
        private string _filterFilename = "*.json;*.jsonl;*.ndjson";
        private string _startRecordIndexFrom = "-1";
        private string _startRecordIndexTo = "-1";
        private string _filterQuery = string.Empty;
        private string _name = string.Empty;
        private string _description = string.Empty;
        private string _aggregationGroupByField = string.Empty;
        private string _aggregationSortByField = string.Empty;
        private string _aggregationOutcomeField = string.Empty;
        private string _aggregationOutcomeValue = string.Empty;
        private string _aggregationMaxInteractionsPerGroup = "100";
        private string _errorMessage = string.Empty;
        private string _fieldSearchText = string.Empty;
        /// <summary>
        /// JSON of ToInfo taken at the end of the constructor; HasUnsavedChanges compares against
        /// it.
        /// </summary>
        private string _cleanState = string.Empty;
        private JsonFieldViewModel? _selectedField;
        /// <summary>
        /// Kept as a RelayCommand, not ICommand, so connection changes can call
        /// RaiseCanExecuteChanged on it directly.
        /// </summary>
        private readonly RelayCommand _nextCommand;

        /// <summary>
        /// With a datasource the dialog opens filled and on step two; without one it opens empty on
        /// step one. In both cases the clean state is captured last, so the loaded values count as
        /// unchanged.
        /// </summary>
        public JsonDatasourceViewModel(JsonDatasourceInfo? datasource = null)
        {
            Encodings = new ObservableCollection<string>( new[] { "UTF-8", "Shift-JIS", "UTF-16", "ASCII" } );
            SortFileByOptions = new ObservableCollection<string>( new[] { "Name", "Created time", "Updated time" } );
            SelectedEncoding = Encodings[0];
            SelectedSortFileBy = SortFileByOptions[0];
            Fields = new ObservableCollection<JsonFieldViewModel>();
            // Subscribed before any field is added, so every field gets its PropertyChanged
            // handler through FieldsCollectionChanged.
            Fields.CollectionChanged += FieldsCollectionChanged;
            FieldOptions = new ObservableCollection<FieldOptionViewModel>();
            // FilteredFields is the default view over Fields, so adding or removing fields shows
            // through it, and FilterField decides which rows are visible.
            FilteredFields = CollectionViewSource.GetDefaultView( Fields );
            FilteredFields.Filter = FilterField;
            RefreshFieldOptions();

            BrowseFileCommand = new RelayCommand( BrowseFile );
            _nextCommand = new RelayCommand( _ => Next(), _ => CanGoNext );
            NextCommand = _nextCommand;
            BackCommand = new RelayCommand( Back );
            AddFieldCommand = new RelayCommand( AddField );
            DeleteFieldCommand = new RelayCommand( DeleteField, CanDeleteField );
            ToggleAllFieldsCommand = new RelayCommand( ToggleAllFields );
            SaveCommand = new RelayCommand( Save );
            CancelCommand = new RelayCommand( Cancel );
            // Loading runs after all commands exist, because setters such as FileLocation call
            // _nextCommand.RaiseCanExecuteChanged.
            if ( datasource != null )
            {
                LoadDatasource( datasource );
            }

            CaptureCleanState();
        }

        public event EventHandler? FileBrowseRequested;

        public event EventHandler<DialogCloseRequestedEventArgs>? CloseRequested;

        /// <summary>
        /// Compares with ordinal rules the JSON of the current ToInfo against the captured one.
        /// Values are compared after parsing, so changing FolderLevel from "1" to "abc" counts as
        /// no change, since both give 1.
        /// </summary>
        public bool HasUnsavedChanges => !string.Equals( _cleanState, BuildStateSnapshot(), StringComparison.Ordinal );

        [Required( ErrorMessage = "Required" )]
        public string FileLocation
        {
            get => _fileLocation;
            set
            {
                // SetConnectionProperty also re-raises CanGoNext and the Next command state;
                // FolderPath depends on the file's directory, so it is raised too.
                if ( !SetConnectionProperty( ref _fileLocation, value ) )
                {
                    return;
                }

                OnPropertyChanged( nameof ( FolderPath ) );
            }
        }

        public string RootPath
        {
            get => _rootPath;
            set => SetProperty( ref _rootPath, value );
        }

        public bool FolderSync
        {
            get => _folderSync;
            set
            {
                if ( !SetProperty( ref _folderSync, value ) )
                {
                    return;
                }

                OnPropertyChanged( nameof ( FolderSyncVisibility ) );
                OnPropertyChanged( nameof ( FolderLevelEnabled ) );
            }
        }

        public string FolderLevel
        {
            get => _folderLevel;
            set
            {
                if ( !SetProperty( ref _folderLevel, value ) )
                {
                    return;
                }

                // FolderPath walks up from the file's directory by this level, so it is raised on
                // each change.
                OnPropertyChanged( nameof ( FolderPath ) );
            }
        }

        public bool MustHaveSameFilename
        {
            get => _mustHaveSameFilename;
            set => SetProperty( ref _mustHaveSameFilename, value );
        }

        public bool EnableFilterFilename
        {
            get => _enableFilterFilename;
            set
            {
                if ( !SetProperty( ref _enableFilterFilename, value ) )
                {
                    return;
                }

                OnPropertyChanged( nameof ( FilterFilenameEnabled ) );
            }
        }

        public bool FilterFilenameEnabled => EnableFilterFilename;
        public bool FolderLevelEnabled => FolderSync;

        public string FilterFilename
        {
            get => _filterFilename;
            set => SetProperty( ref _filterFilename, value );
        }

        /// <summary>
        /// Plain auto-property with no change notification; LoadDatasource raises it by name after
        /// setting it.
        /// </summary>
        public string SelectedSortFileBy { get; set; }

        public ObservableCollection<string> Encodings { get; }

        public string SelectedEncoding { get; set; }

        public string StartRecordIndexFrom
        {
            get => _startRecordIndexFrom;
            set => SetProperty( ref _startRecordIndexFrom, value );
        }

        public string StartRecordIndexTo
        {
            get => _startRecordIndexTo;
            set => SetProperty( ref _startRecordIndexTo, value );
        }

        /// <summary>
        /// Computed on every read from FileLocation and FolderLevel; see GetFolderPath.
        /// </summary>
        public string FolderPath => GetFolderPath();

        public string FilterQuery
        {
            get => _filterQuery;
            set => SetProperty( ref _filterQuery, value );
        }

        public string Name
        {
            get => _name;
            set => SetProperty( ref _name, value );
        }

        public string Description
        {
            get => _description;
            set => SetProperty( ref _description, value );
        }

        public bool OmitEmptyFieldsWithoutDescription
        {
            get => _omitEmptyFieldsWithoutDescription;
            set => SetProperty( ref _omitEmptyFieldsWithoutDescription, value );
        }

        public bool EnableAggregation
        {
            get => _enableAggregation;
            set
            {
                if ( !SetProperty( ref _enableAggregation, value ) )
                {
                    return;
                }

                OnPropertyChanged( nameof ( AggregationVisibility ) );
            }
        }

        public Visibility AggregationVisibility => EnableAggregation ? Visibility.Visible : Visibility.Collapsed;

        public string AggregationGroupByField
        {
            get => _aggregationGroupByField;
            set => SetProperty( ref _aggregationGroupByField, value );
        }

        public string AggregationSortByField
        {
            get => _aggregationSortByField;
            set => SetProperty( ref _aggregationSortByField, value );
        }

        public string AggregationOutcomeField
        {
            get => _aggregationOutcomeField;
            set => SetProperty( ref _aggregationOutcomeField, value );
        }

        public string AggregationOutcomeValue
        {
            get => _aggregationOutcomeValue;
            set => SetProperty( ref _aggregationOutcomeValue, value );
        }

        public string AggregationMaxInteractionsPerGroup
        {
            get => _aggregationMaxInteractionsPerGroup;
            set => SetProperty( ref _aggregationMaxInteractionsPerGroup, value );
        }

        public Visibility FolderSyncVisibility => FolderSync ? Visibility.Visible : Visibility.Collapsed;
        public Visibility StepOneVisibility => _isStepOneVisible ? Visibility.Visible : Visibility.Collapsed;
        public Visibility StepTwoVisibility => _isStepTwoVisible ? Visibility.Visible : Visibility.Collapsed;
        public Visibility BackButtonVisibility => _isStepTwoVisible ? Visibility.Visible : Visibility.Collapsed;
        public Visibility NextButtonVisibility => _isStepOneVisible ? Visibility.Visible : Visibility.Collapsed;
        public Visibility SaveButtonVisibility => _isStepTwoVisible ? Visibility.Visible : Visibility.Collapsed;

        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetProperty( ref _errorMessage, value );
        }

        public string FieldSearchText
        {
            get => _fieldSearchText;
            set
            {
                if ( !SetProperty( ref _fieldSearchText, value ) )
                {
                    return;
                }

                // The filter reads FieldSearchText, so the view is refreshed after each change to
                // apply the new text.
                FilteredFields.Refresh();
            }
        }

        public bool AllFieldsSelected
        {
            // False for an empty list even though no field is unselected; setting it selects or
            // clears every field.
            get => Fields.Count > 0 && Fields.All( field => field.IsSelected );
            set => SetAllFields( value );
        }

        public JsonFieldViewModel? SelectedField
        {
            get => _selectedField;
            set
            {
                if ( !SetProperty( ref _selectedField, value ) )
                {
                    return;
                }

                // Delete can run with a selected field, so its availability is re-evaluated
                // whenever the selection changes.
                if ( DeleteFieldCommand is RelayCommand command )
                {
                    command.RaiseCanExecuteChanged();
                }
            }
        }

        public ObservableCollection<string> SortFileByOptions { get; }
        public ObservableCollection<JsonFieldViewModel> Fields { get; }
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
        /// Checks the disk on each read, so a file that is created or removed later is only noticed
        /// when CanGoNext or the Next command state is raised again.
        /// </summary>
        public bool CanGoNext => File.Exists( FileLocation );

        /// <summary>
        /// The setter raises nothing when the same path is applied again, so the explicit raises
        /// here re-check CanGoNext even then, for example after the file has been created.
        /// </summary>
        public void ApplyFileLocation( string fileName )
        {
            FileLocation = fileName;
            OnPropertyChanged( nameof ( FileLocation ) );
            OnPropertyChanged( nameof ( CanGoNext ) );
            _nextCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Builds the saved definition. FolderLevel falls back to 1 and MaxInteractionsPerGroup to
        /// 100 for text that is not a positive integer ("0" gives 1); the record indexes accept any
        /// integer and fall back to -1. Fields are copied into new JsonFieldInfo objects, hidden
        /// rows included.
        /// </summary>
        public JsonDatasourceInfo ToInfo()
        {
            return new JsonDatasourceInfo
            {
                Name = Name,
                FileLocation = FileLocation,
                RootPath = RootPath,
                FolderSync = FolderSync,
                FolderLevel = ParsePositiveInt( FolderLevel, 1 ),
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
                    MaxInteractionsPerGroup = ParsePositiveInt( AggregationMaxInteractionsPerGroup, 100 )
                },
                Encoding = SelectedEncoding,
                SortFileBy = SelectedSortFileBy,
                StartRecordIndexFrom = ParseInt( StartRecordIndexFrom, -1 ),
                StartRecordIndexTo = ParseInt( StartRecordIndexTo, -1 ),
                Fields = Fields.Select( field => new JsonFieldInfo
                {
                    IsSelected = field.IsSelected,
                    FieldName = field.FieldName,
                    Description = field.Description,
                    DefaultValue = field.DefaultValue,
                    DataType = field.DataType
                } ).ToList()
            };
        }

        /// <summary>
        /// The view handles the event and is expected to call ApplyFileLocation with the chosen
        /// path.
        /// </summary>
        private void BrowseFile()
        {
            FileBrowseRequested?.Invoke( this, EventArgs.Empty );
        }

        /// <summary>
        /// async void because it is the command's action; LoadFieldsAsync catches its own
        /// exceptions, and the step changes to two after the read, even when it failed.
        /// </summary>
        private async void Next()
        {
            // A second press while the fields are still being read is ignored, so two reads never
            // fill the list at once.
            if ( _isLoadingFields )
            {
                return;
            }

            _isLoadingFields = true;
            await LoadFieldsAsync();
            _isLoadingFields = false;
            SetStep( false );
        }

        private void Back()
        {
            SetStep( true );
        }

        /// <summary>
        /// Only a blank file location blocks saving; whether the file exists is not checked here.
        /// </summary>
        private void Save()
        {
            if ( !ValidateRequiredFields() )
            {
                return;
            }

            CloseRequested?.Invoke( this, new DialogCloseRequestedEventArgs( true ) );
        }

        private void Cancel()
        {
            CloseRequested?.Invoke( this, new DialogCloseRequestedEventArgs( false ) );
        }

        private void CaptureCleanState()
        {
            _cleanState = BuildStateSnapshot();
        }

        /// <summary>
        /// Single-line JSON of ToInfo, so any field that reaches the saved definition takes part in
        /// change detection.
        /// </summary>
        private string BuildStateSnapshot()
        {
            return JsonConvert.SerializeObject( ToInfo(), Formatting.None );
        }

        /// <summary>
        /// Goes through the property setters, so change notifications and the Next state follow.
        /// Encoding and sort values not in the lists are added to them by EnsureOption. A blank
        /// FilterFilename falls back to the default JSON patterns.
        /// </summary>
        private void LoadDatasource( JsonDatasourceInfo datasource )
        {
            SelectedEncoding = EnsureOption( Encodings, datasource.Encoding );
            FileLocation = datasource.FileLocation;
            RootPath = datasource.RootPath;
            FolderSync = datasource.FolderSync;
            FolderLevel = datasource.FolderLevel.ToString();
            MustHaveSameFilename = datasource.MustHaveSameFilename;
            EnableFilterFilename = datasource.EnableFilterFilename;
            FilterFilename = string.IsNullOrWhiteSpace( datasource.FilterFilename ) ? "*.json;*.jsonl;*.ndjson" : datasource.FilterFilename;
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
            SelectedSortFileBy = EnsureOption( SortFileByOptions, datasource.SortFileBy );
            StartRecordIndexFrom = datasource.StartRecordIndexFrom.ToString();
            StartRecordIndexTo = datasource.StartRecordIndexTo.ToString();
            // Fields are replaced by new view models rather than shared with the datasource, so
            // edits do not reach it until ToInfo is called.
            Fields.Clear();

            foreach ( var field in datasource.Fields )
            {
                Fields.Add( new JsonFieldViewModel
                {
                    IsSelected = field.IsSelected,
                    FieldName = field.FieldName,
                    Description = field.Description,
                    DefaultValue = field.DefaultValue,
                    DataType = field.DataType
                } );
            }

            // Setters raise notifications only when the value differs, and the encoding and sort
            // properties raise none, so every bound value is raised again here.
            FilteredFields.Refresh();
            OnPropertyChanged( nameof ( FolderPath ) );
            OnPropertyChanged( nameof ( RootPath ) );
            OnPropertyChanged( nameof ( FilterQuery ) );
            OnPropertyChanged( nameof ( Name ) );
            OnPropertyChanged( nameof ( Description ) );
            OnPropertyChanged( nameof ( OmitEmptyFieldsWithoutDescription ) );
            OnPropertyChanged( nameof ( EnableAggregation ) );
            OnPropertyChanged( nameof ( AggregationVisibility ) );
            OnPropertyChanged( nameof ( AggregationGroupByField ) );
            OnPropertyChanged( nameof ( AggregationSortByField ) );
            OnPropertyChanged( nameof ( AggregationOutcomeField ) );
            OnPropertyChanged( nameof ( AggregationOutcomeValue ) );
            OnPropertyChanged( nameof ( AggregationMaxInteractionsPerGroup ) );
            OnPropertyChanged( nameof ( SelectedEncoding ) );
            OnPropertyChanged( nameof ( SelectedSortFileBy ) );
            OnPropertyChanged( nameof ( AllFieldsSelected ) );
            OnPropertyChanged( nameof ( CanGoNext ) );
            _nextCommand.RaiseCanExecuteChanged();
            // An existing datasource already has its fields, so the dialog goes straight to step
            // two.
            SetStep( false );
            RefreshFieldOptions();
        }

        /// <summary>
        /// The new field is selected, marked "Custom" and made the current row; FieldOptions is
        /// rebuilt so its name can be picked for aggregation.
        /// </summary>
        private void AddField()
        {
            var field = new JsonFieldViewModel
            {
                IsSelected = true,
                FieldName = CreateNewFieldName(),
                Description = string.Empty,
                DefaultValue = string.Empty,
                DataType = "Custom"
            };

            Fields.Add( field );
            SelectedField = field;
            FilteredFields.Refresh();
            OnPropertyChanged( nameof ( AllFieldsSelected ) );
            RefreshFieldOptions();
        }

        /// <summary>
        /// Picks the first name not taken, ignoring case: "new_field", then "new_field_1",
        /// "new_field_2" and so on. With "new_field" and "NEW_FIELD_1" present the result is
        /// "new_field_2".
        /// </summary>
        private string CreateNewFieldName()
        {
            const string baseName = "new_field";

            if ( !Fields.Any( field => string.Equals( field.FieldName, baseName, StringComparison.OrdinalIgnoreCase ) ) )
            {
                return baseName;
            }

            var index = 1;

            while ( true )
            {
                var fieldName = $"{baseName}_{index}";

                if ( !Fields.Any( field => string.Equals( field.FieldName, fieldName, StringComparison.OrdinalIgnoreCase ) ) )
                {
                    return fieldName;
                }

                index++;
            }
        }

        /// <summary>
        /// A field passed by the command, such as from a row button, wins over the current
        /// selection; with neither, nothing happens.
        /// </summary>
        private void DeleteField( object? parameter )
        {
            var field = parameter as JsonFieldViewModel ?? SelectedField;

            if ( field == null )
            {
                return;
            }

            Fields.Remove( field );
            // The removed field may have been the selection; clearing it also re-evaluates the
            // Delete command.
            SelectedField = null;
            FilteredFields.Refresh();
            OnPropertyChanged( nameof ( AllFieldsSelected ) );
            RefreshFieldOptions();
        }

        private bool CanDeleteField( object? parameter )
        {
            return parameter is JsonFieldViewModel || SelectedField != null;
        }

        private void ToggleAllFields()
        {
            // If all fields are selected this clears them all; otherwise, even when only some are,
            // it selects them all.
            SetAllFields( !AllFieldsSelected );
        }

        /// <summary>
        /// Each field raises its own IsSelected change, which FieldPropertyChanged forwards; the
        /// final raise also covers an empty list.
        /// </summary>
        private void SetAllFields( bool isSelected )
        {
            foreach ( var field in Fields )
            {
                field.IsSelected = isSelected;
            }

            OnPropertyChanged( nameof ( AllFieldsSelected ) );
        }

        /// <summary>
        /// Re-reads fields while keeping the user's work. A copy of the current list is taken
        /// before clearing, and a name-keyed lookup that ignores case keeps the first field for
        /// each name, so metadata edited on "Id" carries over to a read field named "id".
        /// </summary>
        private async Task LoadFieldsAsync()
        {
            var existingFieldSnapshot = Fields.ToList();
            var existingFields = existingFieldSnapshot
                .Where( field => !string.IsNullOrWhiteSpace( field.FieldName ) )
                .GroupBy( field => field.FieldName, StringComparer.OrdinalIgnoreCase )
                .ToDictionary( group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase );

            // Cleared before the read so that read fields are not mixed with old rows; the old
            // rows come back through the copy.
            Fields.Clear();
            ErrorMessage = string.Empty;

            try
            {
                // The file system work runs on a worker task; the read fields are added to Fields
                // after the await returns.
                var readFields = await Task.Run( ReadFieldsFromJson );

                foreach ( var field in readFields )
                {
                    RestoreFieldMetadata( field, existingFields );
                    Fields.Add( field );
                }

                // Old fields with no matching read field, such as custom ones added by hand, are
                // appended after the read ones.
                AppendMissingExistingFields( existingFieldSnapshot );

                FilteredFields.Refresh();
                OnPropertyChanged( nameof ( AllFieldsSelected ) );
                RefreshFieldOptions();
            }
            catch ( Exception ex )
            {
                // On failure the earlier fields are put back and the message is shown. Next still
                // switches to step two afterwards.
                ErrorMessage = ex.Message;
                AppendMissingExistingFields( existingFieldSnapshot );
            }
        }

        /// <summary>
        /// Adds back each old field whose name is not already in the list, ignoring case. Old
        /// fields with a blank name are always added back. If the file yields "id" and "name" and
        /// the old list had "id" and "score", only "score" is appended.
        /// </summary>
        private void AppendMissingExistingFields( IEnumerable<JsonFieldViewModel> existingFields )
        {
            foreach ( var existingField in existingFields )
            {
                if ( !string.IsNullOrWhiteSpace( existingField.FieldName ) &&
                    Fields.Any( field => string.Equals( field.FieldName, existingField.FieldName, StringComparison.OrdinalIgnoreCase ) ) )
                {
                    continue;
                }

                Fields.Add( existingField );
            }
        }

        /// <summary>
        /// Throws through GetTargetFiles when the file or folder is missing; LoadFieldsAsync turns
        /// that into ErrorMessage. With no matching files the result is empty, so step two shows
        /// only the fields kept from before.
        /// </summary>
        private System.Collections.Generic.List<JsonFieldViewModel> ReadFieldsFromJson()
        {
            var files = GetTargetFiles();

            if ( files.Length == 0 )
            {
                return new System.Collections.Generic.List<JsonFieldViewModel>();
            }

            // Each discovered field arrives selected with empty description and default value;
            // RestoreFieldMetadata then overlays earlier edits.
            return JsonDatasourceReader.DiscoverFields(
                    files,
                    RootPath,
                    JsonDatasourceReader.GetEncoding( SelectedEncoding ),
                    ParseInt( StartRecordIndexFrom, -1 ),
                    ParseInt( StartRecordIndexTo, -1 ) )
                .Select( field => new JsonFieldViewModel
                {
                    IsSelected = true,
                    FieldName = field.Name,
                    Description = string.Empty,
                    DefaultValue = string.Empty,
                    DataType = field.DataType
                } )
                .ToList();
        }

        /// <summary>
        /// Without folder sync only the chosen file is read. With it, files are gathered under the
        /// derived folder by one of three rules: same file name as FileLocation, the
        /// semicolon-separated name patterns, or any file that JsonDatasourceReader.IsJsonFile
        /// accepts.
        /// </summary>
        private string[] GetTargetFiles()
        {
            // The chosen file must exist even in folder mode, because it also fixes the folder
            // and, for same-name matching, the file name.
            ValidateFileLocation();

            if ( !FolderSync )
            {
                return new[] { FileLocation };
            }

            var folderPath = GetFolderPath();

            if ( string.IsNullOrWhiteSpace( folderPath ) || !Directory.Exists( folderPath ) )
            {
                throw new DirectoryNotFoundException( "Folder not found: " + folderPath );
            }

            var searchOption = ParsePositiveInt( FolderLevel, 1 ) > 0
                ? SearchOption.AllDirectories
                : SearchOption.TopDirectoryOnly;

            IEnumerable<string> files;

            if ( MustHaveSameFilename )
            {
                var fileName = Path.GetFileName( FileLocation );
                files = Directory.GetFiles( folderPath, "*.*", searchOption )
                    .Where( file => string.Equals( Path.GetFileName( file ), fileName, StringComparison.OrdinalIgnoreCase ) );
            }
            else if ( EnableFilterFilename && !string.IsNullOrWhiteSpace( FilterFilename ) )
            {
                // "*.json; *.jsonl" is split and trimmed into two patterns, each searched
                // separately and the results joined.
                files = FilterFilename.Split( ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries )
                    .SelectMany( pattern => Directory.GetFiles( folderPath, pattern, searchOption ) );
            }
            else
            {
                files = Directory.GetFiles( folderPath, "*.*", searchOption )
                    .Where( JsonDatasourceReader.IsJsonFile );
            }

            // Sorts by creation time, last write time, or by full path ignoring case for "Name"
            // and any other value.
            files = SelectedSortFileBy switch
            {
                "Created time" => files.OrderBy( file => new FileInfo( file ).CreationTime ),
                "Updated time" => files.OrderBy( file => new FileInfo( file ).LastWriteTime ),
                _ => files.OrderBy( file => file, StringComparer.OrdinalIgnoreCase )
            };

            return files.ToArray();
        }

        /// <summary>
        /// Starts at the file's own directory for level 1 and goes up one parent per extra level,
        /// stopping at the root. For C:\data\a\b\x.json and level 3 the result is C:\data. Blank
        /// paths or paths without a directory give an empty string.
        /// </summary>
        private string GetFolderPath()
        {
            if ( string.IsNullOrWhiteSpace( FileLocation ) )
            {
                return string.Empty;
            }

            var folderPath = Path.GetDirectoryName( FileLocation );

            if ( string.IsNullOrWhiteSpace( folderPath ) )
            {
                return string.Empty;
            }

            // Text that is not a positive integer counts as 1, which keeps the file's own
            // directory.
            var levelsToGoUp = ParsePositiveInt( FolderLevel, 1 );

            for ( var level = 2; level <= levelsToGoUp; level++ )
            {
                var parent = Directory.GetParent( folderPath );

                if ( parent == null )
                {
                    break;
                }

                folderPath = parent.FullName;
            }

            return folderPath;
        }

        private void ValidateFileLocation()
        {
            if ( !File.Exists( FileLocation ) )
            {
                throw new FileNotFoundException( "File not found: " + FileLocation );
            }
        }

        /// <summary>
        /// Also clears any earlier message, such as one left by a failed field read, when the check
        /// passes.
        /// </summary>
        private bool ValidateRequiredFields()
        {
            if ( string.IsNullOrWhiteSpace( FileLocation ) )
            {
                ErrorMessage = "File location is required.";
                return false;
            }

            ErrorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Used for properties that decide whether Next can run; it returns whether the value
        /// changed, so callers can raise dependent properties only then.
        /// </summary>
        private bool SetConnectionProperty( ref string field, string value )
        {
            if ( !SetProperty( ref field, value ) )
            {
                return false;
            }

            OnPropertyChanged( nameof ( CanGoNext ) );
            _nextCommand.RaiseCanExecuteChanged();
            return true;
        }

        /// <summary>
        /// Items that are not fields and a blank search always pass. Otherwise the trimmed text is
        /// matched, ignoring case, inside the name, description or data type, so " id " matches a
        /// field named "userId".
        /// </summary>
        private bool FilterField( object item )
        {
            if ( item is not JsonFieldViewModel field || string.IsNullOrWhiteSpace( FieldSearchText ) )
            {
                return true;
            }

            var search = FieldSearchText.Trim();

            return field.FieldName.Contains( search, StringComparison.OrdinalIgnoreCase ) ||
                field.Description.Contains( search, StringComparison.OrdinalIgnoreCase ) ||
                field.DataType.Contains( search, StringComparison.OrdinalIgnoreCase );
        }

        /// <summary>
        /// The five visibility properties are computed from the two flags, so each is raised after
        /// the flags change.
        /// </summary>
        private void SetStep( bool showStepOne )
        {
            _isStepOneVisible = showStepOne;
            _isStepTwoVisible = !showStepOne;
            OnPropertyChanged( nameof ( StepOneVisibility ) );
            OnPropertyChanged( nameof ( StepTwoVisibility ) );
            OnPropertyChanged( nameof ( BackButtonVisibility ) );
            OnPropertyChanged( nameof ( NextButtonVisibility ) );
            OnPropertyChanged( nameof ( SaveButtonVisibility ) );
        }

        /// <summary>
        /// Keeps one PropertyChanged subscription per field in the list and keeps AllFieldsSelected
        /// and FieldOptions in step with adds and removals.
        /// </summary>
        private void FieldsCollectionChanged( object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e )
        {
            // Removed fields are detached so that edits to them no longer affect this view model.
            if ( e.OldItems != null )
            {
                foreach ( JsonFieldViewModel field in e.OldItems )
                {
                    field.PropertyChanged -= FieldPropertyChanged;
                }
            }

            if ( e.NewItems != null )
            {
                foreach ( JsonFieldViewModel field in e.NewItems )
                {
                    // Clear raises Reset without the old items, so a field put back after it may
                    // still hold the handler; it is detached first so it is attached only once.
                    field.PropertyChanged -= FieldPropertyChanged;
                    field.PropertyChanged += FieldPropertyChanged;
                }
            }

            OnPropertyChanged( nameof ( AllFieldsSelected ) );
            RefreshFieldOptions();
        }

        private void FieldPropertyChanged( object? sender, PropertyChangedEventArgs e )
        {
            // Toggling one field can change whether all are selected.
            if ( e.PropertyName == nameof ( JsonFieldViewModel.IsSelected ) )
            {
                OnPropertyChanged( nameof ( AllFieldsSelected ) );
            }

            // A renamed field changes the names offered for aggregation.
            if ( e.PropertyName == nameof ( JsonFieldViewModel.FieldName ) )
            {
                RefreshFieldOptions();
            }
        }

        /// <summary>
        /// Rebuilds the options from scratch: a default-constructed option first, then one per
        /// field with a non-blank name. The three aggregation values are read before clearing and
        /// written back after, and each gets its own option if no field has that name, so a saved
        /// group-by field stays selectable even when it is not in the current fields.
        /// </summary>
        private void RefreshFieldOptions()
        {
            var groupByField = AggregationGroupByField;
            var sortByField = AggregationSortByField;
            var outcomeField = AggregationOutcomeField;
            FieldOptions.Clear();
            FieldOptions.Add( new FieldOptionViewModel() );

            foreach ( var field in Fields.Where( field => !string.IsNullOrWhiteSpace( field.FieldName ) ) )
            {
                FieldOptions.Add( new FieldOptionViewModel
                {
                    FieldName = field.FieldName
                } );
            }
            AddFieldOptionIfMissing( groupByField );
            AddFieldOptionIfMissing( sortByField );
            AddFieldOptionIfMissing( outcomeField );

            AggregationGroupByField = groupByField;
            AggregationSortByField = sortByField;
            AggregationOutcomeField = outcomeField;
        }

        /// <summary>
        /// Skips blank values and names already present, ignoring case, so "ID" is not added when
        /// "id" is listed.
        /// </summary>
        private void AddFieldOptionIfMissing( string value )
        {
            if ( string.IsNullOrWhiteSpace( value ) )
            {
                return;
            }

            if ( FieldOptions.Any( option => string.Equals( option.FieldName, value, StringComparison.OrdinalIgnoreCase ) ) )
            {
                return;
            }

            FieldOptions.Add( new FieldOptionViewModel
            {
                FieldName = value
            } );
        }

        /// <summary>
        /// Copies selection, description and default value from the earlier field with the same
        /// name, ignoring case. The data type is taken from the earlier field only when it is not
        /// blank, so a blank earlier type leaves the discovered one in place. Read fields with no
        /// earlier match keep their defaults.
        /// </summary>
        private static void RestoreFieldMetadata( JsonFieldViewModel field, System.Collections.Generic.IReadOnlyDictionary<string, JsonFieldViewModel> existingFields )
        {
            if ( !existingFields.TryGetValue( field.FieldName, out var existingField ) )
            {
                return;
            }

            field.IsSelected = existingField.IsSelected;
            field.Description = existingField.Description;
            field.DefaultValue = existingField.DefaultValue;

            if ( !string.IsNullOrWhiteSpace( existingField.DataType ) )
            {
                field.DataType = existingField.DataType;
            }
        }

        /// <summary>
        /// Any integer, negative included, is accepted; text that does not parse gives the
        /// fallback.
        /// </summary>
        private static int ParseInt( string value, int fallback )
        {
            return int.TryParse( value, out var result ) ? result : fallback;
        }

        /// <summary>
        /// Zero, negative numbers and text that does not parse all give the fallback, so "0" and
        /// "-2" both give 1 when 1 is the fallback.
        /// </summary>
        private static int ParsePositiveInt( string value, int fallback )
        {
            return int.TryParse( value, out var result ) && result > 0 ? result : fallback;
        }

        /// <summary>
        /// A blank value gives the first option. A value matching an option, ignoring case, returns
        /// the stored spelling, so "utf-8" gives "UTF-8". An unknown value is appended to the
        /// options so the saved setting can still be shown and kept.
        /// </summary>
        private static string EnsureOption( ObservableCollection<string> options, string value )
        {
            if ( string.IsNullOrWhiteSpace( value ) )
            {
                return options.FirstOrDefault() ?? string.Empty;
            }

            var existing = options.FirstOrDefault( option => string.Equals( option, value, StringComparison.OrdinalIgnoreCase ) );

            if ( existing != null )
            {
                return existing;
            }

            options.Add( value );
            return value;
        }

    }
}
