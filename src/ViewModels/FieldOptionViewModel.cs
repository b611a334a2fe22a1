/*
 * Choice-list entry for a field; a blank or whitespace name shows a fixed placeholder label
 * instead.
 */
namespace ObdeNix.AIBridge.ViewModels;

public sealed class FieldOptionViewModel {
    public string FieldName { get; set; } = string.Empty;

    public string DisplayName
        => string.IsNullOrWhiteSpace(FieldName) ? "-- Không chọn --" : FieldName;
}
