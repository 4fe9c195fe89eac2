using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace TorvoTor.Views.Controls;

/// <summary>
/// 单页向导的步骤导航列表。输入一组步骤标题，用来回答“现在到了第几步、下一步是什么”。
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

    /// <summary>按标题顺序建步骤，序号从 1 起；keepDoneDetails 保留完成态备注。</summary>
    public static ObservableCollection<StepItem> Build(
        IEnumerable<string> titles, bool keepDoneDetails = false)
    {
        var items = new ObservableCollection<StepItem>(
            titles.Select((t, i) => new StepItem(i + 1, t) { KeepDoneDetail = keepDoneDetails }));
        SetCurrent(items, 0);
        return items;
    }

    /// <summary>把下标之前标完成、下标处设为进行中、之后待办。
    /// 已有步骤失败时保持原样，避免后续进度事件把失败态冲掉。</summary>
    public static void SetCurrent(IList<StepItem> items, int index)
    {
        if (items.Any(i => i.IsFailed)) return;
        for (var i = 0; i < items.Count; i++)
            items[i].State = i < index ? StepState.Done
                : i == index ? StepState.Active
                : StepState.Todo;
    }

    /// <summary>把当前进行中（或最后）的步骤置为失败并附上原因。</summary>
    public static void Fail(IList<StepItem> items, string message)
    {
        var target = items.FirstOrDefault(i => i.IsActive) ?? items.LastOrDefault();
        if (target is null) return;
        target.Detail = message;
        target.State = StepState.Failed;
    }
}
