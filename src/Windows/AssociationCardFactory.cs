using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using selvanex.App.Association;

namespace selvanex.App.Windows;

/// <summary>联想命中卡片：对方会话、等级行、词库行与备忘摘要，点击打开该备忘。</summary>
internal static class AssociationCardFactory
{
    /// <summary>为一条联想命中建卡片；点击整张卡片时以该命中调用 <paramref name="onOpen"/>。</summary>
    public static Border Create(AssociationHit hit, Action<AssociationHit> onOpen)
    {
        var stack = new StackPanel();
        stack.Children.Add(UiFactory.Text(hit.Memo.ObjectName, 13, "#111827", FontWeights.SemiBold, false));
        stack.Children.Add(UiFactory.Text(hit.LevelText, 11, "#9F1239", margin: new Thickness(0, 2, 0, 0)));
        stack.Children.Add(UiFactory.Text(hit.KeywordText, 11, "#6B7280", margin: new Thickness(0, 2, 0, 0)));
        stack.Children.Add(UiFactory.Text(hit.Memo.Summary, 12, margin: new Thickness(0, 4, 0, 0)));
        var card = UiFactory.Card(stack);
        card.Cursor = Cursors.Hand;
        card.ToolTip = hit.MatchedMessage;
        // The whole card is the click target; it also works in the non-activating alert window.
        card.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            onOpen(hit);
        };
        return card;
    }
}
