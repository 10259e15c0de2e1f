// Stands in for MaterialDesignThemes.Wpf.SnackbarMessageQueue (MaterialDesignThemes is not served): the same constructor and Enqueue, with Current/Shown for the shell's view to bind.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

/// <summary>Short messages shown one at a time, each for the duration given: bind a text to
/// <see cref="Current"/> and its visibility to <see cref="Shown"/>.</summary>
public sealed class SnackbarMessageQueue : INotifyPropertyChanged
{
    private readonly Queue<object> waiting = new();
    private readonly DispatcherTimer timer;

    public SnackbarMessageQueue(TimeSpan messageDuration)
    {
        timer = new DispatcherTimer { Interval = messageDuration };
        timer.Tick += (_, _) => Next();
    }

    /// <summary>The message on show; null when none is.</summary>
    public object? Current { get; private set; }
    public bool Shown => Current != null;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Shown at once if nothing is on show, else after the ones before it. Any thread.</summary>
    public void Enqueue(object content)
    {
        if (!timer.Dispatcher.CheckAccess()) { timer.Dispatcher.BeginInvoke(() => Enqueue(content)); return; }
        waiting.Enqueue(content);
        if (Current == null) Next();
    }

    private void Next()
    {
        timer.Stop();
        Current = waiting.Count > 0 ? waiting.Dequeue() : null;
        if (Current != null) timer.Start();
        PropertyChanged?.Invoke(this, new(nameof(Current)));
        PropertyChanged?.Invoke(this, new(nameof(Shown)));
    }
}
