/*
 * Bindable form of the field data, with the same five values. Each value lives in its own backing
 * field, and every setter passes a reference to that field to the base class's SetProperty.
 */
namespace ObdeNix.AIBridge.ViewModels;

public sealed class ExcelFieldViewModel : ViewModelBase {
    /// <summary>
    /// The backing fields start as false or empty strings, the same defaults the plain field data
    /// uses.
    /// </summary>
    private bool _isSelected;
    private string _fieldName = string.Empty;
    private string _description = string.Empty;
    private string _defaultValue = string.Empty;
    private string _dataType = string.Empty;

    public bool IsSelected {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string FieldName {
        get => _fieldName;
        set => SetProperty(ref _fieldName, value);
    }

    public string Description {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string DefaultValue {
        get => _defaultValue;
        set => SetProperty(ref _defaultValue, value);
    }

    public string DataType {
        get => _dataType;
        set => SetProperty(ref _dataType, value);
    }
}
