using System.Windows;
using System.Windows.Threading;

namespace v2rayN.Common;

/// <summary>
/// A number that counts toward its target with an ease-out over 600 ms, calling render with each
/// shown value on the UI thread.
/// </summary>
public class FdTicker
{
    private static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(600);

    private readonly Action<double> _render;
    private readonly DispatcherTimer _timer;
    private double _from, _shown, _target;
    private DateTime _start;

    public FdTicker(Action<double> render)
    {
        _render = render;
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, _) => Tick(), dispatcher);
        _timer.Stop();
    }

    public void SetTarget(double value) => OnUi(() =>
    {
        _from = _shown;
        _target = value;
        _start = DateTime.UtcNow;
        _timer.Start();
    });

    /// <summary>Shows the value at once, without counting.</summary>
    public void Reset(double value) => OnUi(() =>
    {
        _timer.Stop();
        _from = _shown = _target = value;
        _render(value);
    });

    private void Tick()
    {
        var t = Math.Min(1, (DateTime.UtcNow - _start) / Duration);
        _shown = _from + (_target - _from) * (1 - Math.Pow(1 - t, 3));
        if (t >= 1) _timer.Stop();
        _render(_shown);
    }

    private void OnUi(Action a)
    {
        if (_timer.Dispatcher.CheckAccess()) a();
        else _timer.Dispatcher.BeginInvoke(a);
    }
}
