/*
 * Holds CSV datasource settings in two forms. CsvFieldViewModel is a bindable field row whose
 * setters go through SetProperty, while CsvDatasourceInfo, CsvFieldInfo and
 * DatasourceAggregationInfo are plain property bags with no change notifications or validation.
 * CsvFieldViewModel and CsvFieldInfo carry the same five field values.
 */
using System.Collections.Generic;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services;

namespace ObdeNix.AIBridge.ViewModels
{
    /// <summary>
    /// Bindable counterpart of CsvFieldInfo; each setter hands its backing field to SetProperty
    /// from ViewModelBase, so bound controls hear about assignments.
    /// </summary>
    public sealed class CsvFieldViewModel : ViewModelBase
    {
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

    /// <summary>
    /// String members start as empty strings and Aggregation and Fields start as fresh instances,
    /// so a new object has no null members unless a caller assigns one.
    /// </summary>
    public sealed class CsvDatasourceInfo
    {
        public string Name { get; set; } = string.Empty;

        public string FileLocation { get; set; } = string.Empty;

        public bool FolderSync { get; set; }

        public int FolderLevel { get; set; } = 1;

        public string FolderPath { get; set; } = string.Empty;

        public bool MustHaveSameFilename { get; set; }

        public bool EnableFilterFilename { get; set; }

        public string FilterFilename { get; set; } = string.Empty;

        public string FilterQuery { get; set; } = string.Empty;

        public bool NoHeader { get; set; }

        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Starts true, unlike the other flags here, which start false.
        /// </summary>
        public bool OmitEmptyFieldsWithoutDescription { get; set; } = true;

        public string SortFileBy { get; set; } = string.Empty;

        public string Encoding { get; set; } = string.Empty;

        public string Delimiter { get; set; } = string.Empty;

        /// <summary>
        /// StartRowIndexFrom, StartRowIndexTo and TotalColumns all start at -1, while FolderLevel
        /// starts at 1; nothing here checks ranges or that From is not after To.
        /// </summary>
        public int StartRowIndexFrom { get; set; } = -1;

        public int StartRowIndexTo { get; set; } = -1;

        public int TotalColumns { get; set; } = -1;

        public DatasourceAggregationInfo Aggregation { get; set; } = new DatasourceAggregationInfo();

        /// <summary>
        /// Entries are not checked for duplicate field names here.
        /// </summary>
        public List<CsvFieldInfo> Fields { get; set; } = new List<CsvFieldInfo>();
    }

    public sealed class CsvFieldInfo
    {
        public bool IsSelected { get; set; }

        public string FieldName { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string DefaultValue { get; set; } = string.Empty;

        public string DataType { get; set; } = string.Empty;
    }

    /// <summary>
    /// Grouping options for a datasource; MaxInteractionsPerGroup starts at 100 and no bound is
    /// enforced here.
    /// </summary>
    public sealed class DatasourceAggregationInfo
    {
        public bool EnableAggregation { get; set; }

        public string GroupByField { get; set; } = string.Empty;

        public string SortByField { get; set; } = string.Empty;

        public string OutcomeField { get; set; } = string.Empty;

        public string OutcomeValue { get; set; } = string.Empty;

        public int MaxInteractionsPerGroup { get; set; } = 100;
    }
}
