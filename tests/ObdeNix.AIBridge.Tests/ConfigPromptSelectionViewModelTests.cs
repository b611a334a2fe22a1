using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Tests;

public class ConfigPromptSelectionViewModelTests
{
    private static ConfigPromptSelectionViewModel Create(bool allowEmpty = false)
    {
        var prompts = new List<PromptInfo>
        {
            new() { Id = "p1", Name = "Orders", GroupId = "g1" },
            new() { Id = "p2", Name = "Stock" },
            new() { Id = "p3", Name = "Lost", GroupId = "gone" }
        };
        // Only g1 exists, so p3's group "gone" is unknown.
        var groups = new List<PromptGroupInfo> { new() { Id = "g1", Name = "Sales", Index = 1 } };
        return new ConfigPromptSelectionViewModel("Export", "Select", "Export", prompts, groups, allowEmpty);
    }

    [Fact]
    public void Confirm_ReturnsTheIdsOfTheCheckedPrompts()
    {
        var viewModel = Create();
        bool? closedWith = null;
        viewModel.CloseRequested += (_, result) => closedWith = result;

        // A prompt whose group is unknown falls back to Default, beside the ungrouped one.
        Assert.Equal(new[] { "Default", "Sales" }, viewModel.Groups.Select(group => group.Name));
        // Default comes first and keeps the input order of its prompts.
        Assert.Equal(new[] { "p2", "p3" }, viewModel.Groups[0].Prompts.Select(prompt => prompt.Id));

        // All prompts start checked; unchecking p2 leaves p3 and p1.
        viewModel.Groups[0].Prompts[0].IsSelected = false;
        viewModel.ConfirmCommand.Execute(null);

        Assert.True(closedWith);
        // Ids come in display order, Default before Sales, not in input order.
        Assert.Equal(new[] { "p3", "p1" }, viewModel.SelectedPromptIds);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Confirm_WithNothingChecked_IsRefusedUnlessAllowEmpty(bool allowEmpty)
    {
        var viewModel = Create(allowEmpty);
        bool? closedWith = null;
        viewModel.CloseRequested += (_, result) => closedWith = result;

        // Unchecks every prompt at once.
        viewModel.IsAllSelected = false;
        viewModel.ConfirmCommand.Execute(null);

        Assert.Empty(viewModel.SelectedPromptIds);
        // Without allowEmpty the command cannot execute, and Execute then leaves the dialog open
        // (closedWith stays null).
        Assert.Equal(allowEmpty, viewModel.ConfirmCommand.CanExecute(null));
        Assert.Equal(allowEmpty ? true : null, closedWith);
    }
}
