using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace TorvoTor.Views.Controls;

/// <summary>
/// The step list of a one-page wizard. Given the steps' titles, it answers "which step is this, and what comes next".
/// </summary>
public partial class StepList : UserControl
{
    public static readonly StyledProperty<IList<StepItem>?> ItemsProperty =
        AvaloniaProperty.Register<StepList, IList<StepItem>?>(nameof(Items));

    public StepList() => InitializeComponent();

    public IList<StepItem>? Items
    {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    /// <summary>Builds the steps in the titles' order, numbered from 1; keepDoneDetails keeps a finished step's detail.</summary>
    public static ObservableCollection<StepItem> Build(
        IEnumerable<string> titles, bool keepDoneDetails = false)
    {
        var items = new ObservableCollection<StepItem>(
            titles.Select((t, i) => new StepItem(i + 1, t) { KeepDoneDetail = keepDoneDetails }));
        // The first step starts active. Empty titles give an empty collection.
        SetCurrent(items, 0);
        return items;
    }

    /// <summary>Marks the steps before the index done, the one at the index active and the rest to do.
    /// Once a step has failed nothing changes, so that later progress does not wipe out the failure.</summary>
    public static void SetCurrent(IList<StepItem> items, int index)
    {
        if (items.Any(i => i.IsFailed)) return;
        // An index at or past Count marks every step done, and a negative index leaves every step
        // to do.
        for (var i = 0; i < items.Count; i++)
            items[i].State = i < index ? StepState.Done
                : i == index ? StepState.Active
                : StepState.Todo;
    }

    /// <summary>Marks the active (or else the last) step failed, with the reason.</summary>
    public static void Fail(IList<StepItem> items, string message)
    {
        // When no step is active, as after SetCurrent went past the end and marked all done, the
        // failure lands on the last step. An empty list leaves nothing to mark.
        var target = items.FirstOrDefault(i => i.IsActive) ?? items.LastOrDefault();
        if (target is null) return;
        target.Detail = message;
        target.State = StepState.Failed;
    }
}
