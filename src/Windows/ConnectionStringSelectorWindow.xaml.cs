/*
 * Lets the user pick a connection string and exposes the choice after the dialog ends.
 */
using System.Windows;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Interaction logic for ConnectionStringSelectorWindow.xaml
    /// </summary>
    public partial class ConnectionStringSelectorWindow : Window
    {
        public ConnectionStringSelectorWindow(ConnectionStringSelectorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            viewModel.CloseRequested += (_, args) =>
            {
                // Copied only on a true result, so a cancelled dialog leaves
                // SelectedConnectionString null. Setting DialogResult on a modal window closes it,
                // so no Close call is needed.
                if (args.DialogResult == true)
                    SelectedConnectionString = viewModel.SelectedConnectionString;

                DialogResult = args.DialogResult;
            };
        }

        public ConnectionStringOptionViewModel? SelectedConnectionString { get; private set; }
    }
}
