/*
 * Mirrors the five saved members of JsonFieldInfo as bindable properties for one grid row, and
 * every setter goes through ViewModelBase.SetProperty, which the program's view models use to
 * report whether a value really changed.
 */
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Json;

/// <summary>
/// One row of the JSON data source's field grid, like CsvFieldViewModel.
/// </summary>
public sealed class JsonFieldViewModel : ViewModelBase
{
    /// <summary>
    /// Fields start as false and empty strings, matching JsonFieldInfo's defaults, so a new row
    /// never shows a null text.
    /// </summary>
    private bool _isSelected;
    private string _fieldName = string.Empty;
    private string _description = string.Empty;
    private string _defaultValue = string.Empty;
    private string _dataType = string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string FieldName
    {
        get => _fieldName;
        set => SetProperty(ref _fieldName, value);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string DefaultValue
    {
        get => _defaultValue;
        set => SetProperty(ref _defaultValue, value);
    }

    public string DataType
    {
        get => _dataType;
        set => SetProperty(ref _dataType, value);
    }
}
