using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SynoNia.Views;

/// <summary>A bounded column of recent GitHub/Discord activity cards, oldest falling off as
/// new ones arrive, each clickable to its thread; ordinary cards clear themselves over time,
/// mentions stay until someone opens them.</summary>
public partial class NoticeStack : UserControl
{
    /// <summary>
    /// Newest cards go at the end and the oldest sit at index 0, so trimming from the front keeps
    /// the latest three.
    /// </summary>
    public const int Max = 3;
    private static readonly TimeSpan Keep = TimeSpan.FromSeconds(8);
    public ObservableCollection<NoticeItem> Items { get; } = [];

    public event Action? Emptied;

    public NoticeStack()
    {
        InitializeComponent();
        List.ItemsSource = Items;
    }

    /// <param name="timed">false for cards that stay until clicked or displaced.</param>
    public void Add(NoticeItem item, bool timed = true)
    {
        // Trimming after adding means the new card always survives. Trimming never empties the
        // stack, so Emptied can't fire here.
        Items.Add(item);
        while (Items.Count > Max) Items.RemoveAt(0);
        // Untimed cards and mentions get no timer. They leave only by click, ×, Clear, or being
        // pushed out by newer cards.
        if (!timed || item.Mention) return;
        var timer = new DispatcherTimer { Interval = Keep };
        timer.Tick += (_, _) =>
        {
            // Hovering the stack pauses the countdown.
            if (IsMouseOver) return;
            // While hovered the timer keeps ticking every 8 s, and the card goes on the first tick
            // with no hover. It stops first so it can't tick again.
            timer.Stop();
            Remove(item);
        };
        timer.Start();
    }

    /// <summary>Forget every card, so the next arrival shows nothing stale.</summary>
    public void Clear()
    {
        // An already-empty stack raises no Emptied.
        if (Items.Count == 0) return;
        Items.Clear();
        Emptied?.Invoke();
    }

    private void Remove(NoticeItem item)
    {
        // A timer can fire for a card already displaced or cleared. Emptied fires only when an
        // actual removal leaves the stack empty.
        if (!Items.Remove(item)) return;
        if (Items.Count == 0) Emptied?.Invoke();
    }

    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: NoticeItem item }) return;
        // Removed before opening, so a throwing Open still clears the card.
        Remove(item);
        try { item.Open(); }
        catch { /* opening a URL shouldn't be able to take the stack down */ }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // the card's own click — opening the thread — must not fire too
        if (sender is FrameworkElement { Tag: NoticeItem item }) Remove(item);
    }
}
