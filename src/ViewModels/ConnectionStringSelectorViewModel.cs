/*
 * Holds the connection options for a pick-one dialog. Choosing an entry through
 * SelectedConnectionString enables OK. Both OK and Cancel report back only through CloseRequested,
 * with a DialogCloseRequestedEventArgs carrying true or false, and the caller reads
 * SelectedConnectionString after a true result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ObdeNix.AIBridge.ViewModels;

/// <summary>
/// Lists the MongoDB connections already known to the program so one can be reused; OK is enabled
/// once one is selected.
/// </summary>
public sealed class ConnectionStringSelectorViewModel : ViewModelBase
{
    private readonly RelayCommand _okCommand;
    private ConnectionStringOptionViewModel? _selectedConnectionString;

    public ConnectionStringSelectorViewModel(IEnumerable<ConnectionStringOptionViewModel> connectionStrings)
    {
        ConnectionStrings = new ObservableCollection<ConnectionStringOptionViewModel>(connectionStrings);
        _okCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, new DialogCloseRequestedEventArgs(true)), _ => SelectedConnectionString != null);
        OkCommand = _okCommand;
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(this, new DialogCloseRequestedEventArgs(false)));
    }

    public event EventHandler<DialogCloseRequestedEventArgs>? CloseRequested;

    public ObservableCollection<ConnectionStringOptionViewModel> ConnectionStrings { get; }

    public ConnectionStringOptionViewModel? SelectedConnectionString
    {
        get => _selectedConnectionString;
        set
        {
            // Only a real change re-queries OK's CanExecute, so setting the selection back to null
            // disables OK again.
            if (SetProperty(ref _selectedConnectionString, value))
                _okCommand.RaiseCanExecuteChanged();
        }
    }

    public ICommand OkCommand { get; }

    public ICommand CancelCommand { get; }
}
