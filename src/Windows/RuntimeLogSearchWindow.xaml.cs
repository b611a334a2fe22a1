/*
 * Keeps a single search window for the runtime log and turns its find buttons into searches of the
 * editor it was opened for. ShowFor closes the open window if it belongs to another editor,
 * creates one owned by that editor's window when none is open, and then brings it forward with the
 * keyword selected. The Closed handler clears the shared field, so the next ShowFor makes a fresh
 * window.
 */
using System.Windows;
using ObdeNix.AIBridge.Controls;
using ObdeNix.AIBridge.Services;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Find box for a runtime log: one window at a time, which searches the editor it was opened
    /// for.
    /// </summary>
    public partial class RuntimeLogSearchWindow : Window
    {
        private static RuntimeLogSearchWindow? _openWindow;
        private readonly RuntimeLogTextEditor _editor;

        private RuntimeLogSearchWindow(RuntimeLogTextEditor editor)
        {
            InitializeComponent();
            _editor = editor;
            Closed += (_, _) =>
            {
                // Checked so that a closed window never clears a newer window from the field.
                if (ReferenceEquals(_openWindow, this))
                    _openWindow = null;
            };
        }

        public static void ShowFor(RuntimeLogTextEditor editor)
        {
            if (_openWindow != null && !ReferenceEquals(_openWindow._editor, editor))
                _openWindow.Close();

            if (_openWindow == null)
            {
                _openWindow = new RuntimeLogSearchWindow(editor) { Owner = Window.GetWindow(editor) };
                _openWindow.Show();
            }

            _openWindow.Activate();
            _openWindow.KeywordTextBox.Focus();
            _openWindow.KeywordTextBox.SelectAll();
        }

        private void FindNext_Click(object sender, RoutedEventArgs e) => Find(true);

        private void FindPrevious_Click(object sender, RoutedEventArgs e) => Find(false);

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Find(bool searchDown)
        {
            StatusText.Text = _editor.Search(KeywordTextBox.Text, searchDown)
                ? string.Empty
                : LocalizationService.GetString("RuntimeLogSearchNotFound", "The keyword was not found.");
        }
    }
}
