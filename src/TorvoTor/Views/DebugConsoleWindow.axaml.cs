/*
 * Shows a debug console bound to its view model: it attaches on open, detaches before a real
 * close, keeps the log list scrolled to the newest row, and evaluates the typed expression on
 * Enter. The first close is cancelled so detaching can finish. The window then closes again with a
 * flag set, so the handler lets it pass.
 */
using TorvoTor.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Collections.Specialized;

namespace TorvoTor.Views;

public partial class DebugConsoleWindow : Window
{
    private readonly DebugConsoleViewModel _vm;
    /// <summary>
    /// Merges a burst of added rows into one background scroll, and is reset when the posted work
    /// runs.
    /// </summary>
    private bool _scrollQueued;
    private bool _closingForReal;

    public DebugConsoleWindow(DebugConsoleViewModel vm)
    {
        InitializeComponent();

        _vm = vm;
        DataContext = vm;
        vm.OnRequestClose += Close;
        vm.Rows.CollectionChanged += OnRowsChanged;

        Opened += async (_, _) => await vm.AttachAsync();
        Closing += async (_, e) =>
        {
            if (_closingForReal || vm.IsDetached)
                return;
            // The close is cancelled up front because it cannot wait for the awaited detach.
            e.Cancel = true;
            await vm.DetachAsync();
            _closingForReal = true;
            Close();
        };
    }

    /// <summary>
    /// This constructor leaves _vm null, and the handlers below check for that.
    /// </summary>
    public DebugConsoleWindow()
    {
        InitializeComponent();
    }

    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != NotifyCollectionChangedAction.Add)
            return;
        if (_scrollQueued)
            return;
        _scrollQueued = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _scrollQueued = false;
            int last = _vm?.Rows.Count ?? 0;
            if (last > 0)
                LogList.ScrollIntoView(last - 1);
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void OnEvalKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return)
            return;

        // Make sure binding commits before evaluating (Enter doesn't always pump UpdateSource on
        // non-2-way bindings even though we are 2-way; the binding will usually have already
        // committed by the time KeyDown fires, but this guards the rare case).
        if (_vm is null) return;
        if (sender is TextBox tb)
            _vm.Expression = tb.Text ?? string.Empty;

        if (_vm.EvaluateCommand.CanExecute(null))
            _vm.EvaluateCommand.Execute(null);
        e.Handled = true;
    }
}
