using System.Windows;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Interaction logic for GroupInfoWindow.xaml
    /// </summary>
    public partial class GroupInfoWindow : Window
    {
        private readonly GroupInfoDialogViewModel _viewModel;

        public GroupInfoWindow(PromptGroupInfo group)
        {
            InitializeComponent();
            _viewModel = new GroupInfoDialogViewModel(group);
            // Setting DialogResult closes the modal window.
            _viewModel.CloseRequested += (_, dialogResult) => DialogResult = dialogResult;
            DataContext = _viewModel;
        }

        /// <summary>
        /// The saved group; null until Save succeeds.
        /// </summary>
        public PromptGroupInfo? Group => _viewModel.Group;
    }
}
