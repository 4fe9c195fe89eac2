using CommunityToolkit.Mvvm.ComponentModel;

namespace TorvoTor.Views.Controls;

/// <summary>
/// One stage of a linear multi-step progress list.
/// 
/// Lifecycle: <see cref="State"/> moves it Todo → Active → Done/Failed, with the <see cref="Detail"/>
/// line carrying transient context while Active and optionally a completion summary once Done
/// (<see cref="KeepDoneDetail"/>).
/// 
/// Detail visibility is folded into one bindable <see cref="ShowDetail"/> (Active/Failed, or Done with
/// <see cref="KeepDoneDetail"/>), notified whenever detail or state changes.
/// </summary>
public partial class StepItem : ObservableObject
{
    public StepItem(int number, string title) { Number = number; Title = title; }

    /// <summary>1-based position.</summary>
    public int    Number { get; }
    public string Title  { get; }
    /// <summary>
    /// Number is 1-based, so the first step has Number 1, not 0.
    /// </summary>
    public bool IsFirst  => Number == 1;

    /// <summary>
    /// Keep a finished step's <see cref="Detail"/> (usually a short summary) visible once Done.
    /// When false (the default) a Done step hides its detail.
    /// </summary>
    public bool KeepDoneDetail { get; init; }

    /// <summary>Transient hint line while Active; optionally kept once Done (see
    /// <see cref="KeepDoneDetail"/>).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDetail))]
    private string? detail;

    /// <summary>
    /// Every property derived from State must be listed here, or bound views keep stale values.
    /// KeepDoneDetail is init-only, so it never needs to raise ShowDetail itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTodo), nameof(IsActive), nameof(IsDone), nameof(IsFailed), nameof(ShowDetail))]
    private StepState state = StepState.Todo;

    /// <summary>
    /// These flags hold no state of their own. Their change notifications come only from the State
    /// field above.
    /// </summary>
    public bool IsTodo   => State == StepState.Todo;
    public bool IsActive => State == StepState.Active;
    public bool IsDone   => State == StepState.Done;
    public bool IsFailed => State == StepState.Failed;

    /// <summary>Single source of truth for the line's visibility: there is a detail, and the step is
    /// Active or Failed, or Done while it explicitly keeps its summary.</summary>
    public bool ShowDetail => !string.IsNullOrEmpty(Detail)
        && (IsActive || IsFailed || (IsDone && KeepDoneDetail));
}
