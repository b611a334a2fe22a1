/*
 * Edits one text datasource for a dialog and tracks whether it was changed. After loading the
 * given settings, the constructor serializes the ToInfo result to JSON as a clean snapshot.
 * HasUnsavedChanges serializes again and compares the two strings ordinally. Save and Cancel only
 * raise CloseRequested, and the caller reads ToInfo after a true result.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Newtonsoft.Json;

namespace ObdeNix.AIBridge.ViewModels;

/// <summary>
/// View model of the text datasource dialog: the text itself, how it is split into records
/// (Paragraph, Line or Full) and the field name each record is given.
/// </summary>
public sealed class TextDatasourceViewModel : ViewModelBase
{
    /// <summary>
    /// Taken last in the constructor, after every property is loaded; taken earlier, the loaded
    /// values themselves would count as unsaved changes.
    /// </summary>
    private readonly string _cleanState;
    private string _name = string.Empty;
    private string _description = string.Empty;
    private string _content = string.Empty;
    private string _selectedSplitMode;
    private string _fieldName = string.Empty;

    public TextDatasourceViewModel(TextDatasourceInfo? datasource)
    {
        SplitModes = new ObservableCollection<string> { "Paragraph", "Line", "Full" };
        // Written to the field directly, so no PropertyChanged is raised during construction; a
        // null datasource keeps Paragraph.
        _selectedSplitMode = SplitModes[0];
        SaveCommand = new RelayCommand(() => CloseRequested?.Invoke(this, new DialogCloseRequestedEventArgs(true)));
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(this, new DialogCloseRequestedEventArgs(false)));

        if (datasource != null)
        {
            Name = datasource.Name;
            Description = datasource.Description;
            Content = datasource.Content;
            FieldName = datasource.FieldName;
            // A mode not in the list is added, so it survives a round trip.
            if (!string.IsNullOrWhiteSpace(datasource.SplitMode) && !SplitModes.Contains(datasource.SplitMode))
                SplitModes.Add(datasource.SplitMode);

            // A blank or whitespace-only mode falls back to the first entry, Paragraph. Because
            // the snapshot is taken after this, reopening such a datasource still starts with
            // HasUnsavedChanges false.
            SelectedSplitMode = string.IsNullOrWhiteSpace(datasource.SplitMode) ? SplitModes[0] : datasource.SplitMode;
        }

        _cleanState = BuildStateSnapshot();
    }

    public event EventHandler<DialogCloseRequestedEventArgs>? CloseRequested;

    /// <summary>
    /// Only the serialized values are compared, so an edit that is typed back to the loaded value
    /// makes this false again.
    /// </summary>
    public bool HasUnsavedChanges => !string.Equals(_cleanState, BuildStateSnapshot(), StringComparison.Ordinal);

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

    public string Content
    {
        get => _content;
        set => SetProperty(ref _content, value);
    }

    public ObservableCollection<string> SplitModes { get; }

    public string SelectedSplitMode
    {
        get => _selectedSplitMode;
        set => SetProperty(ref _selectedSplitMode, value);
    }

    /// <summary>
    /// Blank means "content".
    /// </summary>
    public string FieldName
    {
        get => _fieldName;
        set => SetProperty(ref _fieldName, value);
    }

    public ICommand SaveCommand { get; }

    public ICommand CancelCommand { get; }

    public TextDatasourceInfo ToInfo()
    {
        return new TextDatasourceInfo
        {
            Name = Name,
            Description = Description,
            Content = Content,
            SplitMode = SelectedSplitMode,
            FieldName = FieldName
        };
    }

    /// <summary>
    /// Compact serialization of the same object ToInfo returns, so every saved field, and only
    /// those, counts toward HasUnsavedChanges.
    /// </summary>
    private string BuildStateSnapshot() => JsonConvert.SerializeObject(ToInfo(), Formatting.None);
}
