/*
 * Shows a test window for one prompt, all of its behaviour coming from a PromptTestViewModel built
 * on that prompt.
 */
using System.Windows;
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Windows
{
    /// <summary>
    /// Interaction logic for PromptTestWindow.xaml
    /// </summary>
    public partial class PromptTestWindow : Window
    {
        public PromptTestWindow(PromptInfo prompt)
        {
            InitializeComponent();
            DataContext = new PromptTestViewModel(prompt);
        }
    }
}
