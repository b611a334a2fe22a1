/*
 * Steps the user through creating or editing a prompt in a single window. ShowStep switches which
 * panel and which navigation buttons are visible, while every step binds to the same
 * PromptEditorViewModel, so moving back and forth keeps what was entered. Save asks the view model
 * to validate and store the prompt, and it closes the window with true only when that succeeds.
 */
using System;
using System.Windows;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Interaction logic for PromptWizardWindow.xaml: three steps (prompt, API settings,
    /// datasources) over one PromptEditorViewModel.
    /// </summary>
    public partial class PromptWizardWindow : Window
    {
        private readonly PromptEditorViewModel _viewModel;
        /// <summary>
        /// Current step, from 1 to 3; Back moves to _step - 1, and ShowStep hides Back on step 1.
        /// </summary>
        private int _step = 1;

        public PromptWizardWindow(PromptInfo? prompt)
        {
            InitializeComponent();
            _viewModel = new PromptEditorViewModel(new PromptDatasourceDialogService(this), prompt);
            DataContext = _viewModel;
            BackButton.Click += (_, _) => ShowStep(_step - 1);
            NextToApiButton.Click += (_, _) => ShowStep(2);
            NextToDatasourceButton.Click += (_, _) => ShowStep(3);
            SaveButton.Click += (_, _) => Save();
        }

        /// <summary>
        /// The stored prompt, set when the dialog closes with true.
        /// </summary>
        public PromptInfo? SavedPrompt { get; private set; }

        /// <summary>
        /// Each panel and each forward button is visible on exactly one step, while Back shows on
        /// steps 2 and 3. For example, ShowStep(2) shows ApiStepPanel, Back and
        /// NextToDatasourceButton.
        /// </summary>
        private void ShowStep(int step)
        {
            _step = step;
            PromptStepPanel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            ApiStepPanel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            DatasourceStepPanel.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
            BackButton.Visibility = step > 1 ? Visibility.Visible : Visibility.Collapsed;
            NextToApiButton.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            NextToDatasourceButton.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            SaveButton.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A failed validation keeps the wizard open and shows why.
        /// </summary>
        private void Save()
        {
            // Only InvalidOperationException is caught, so any other exception propagates;
            // DialogResult is set only after SavedPrompt holds the stored prompt.
            try
            {
                SavedPrompt = _viewModel.SavePrompt();
                DialogResult = true;
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    LocalizationService.GetString("MessageTitle", "Message"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}
