using System.Windows;
using System.Windows.Media;
using MeldeRen.Core.Download;

namespace MeldeRen.App.Controls;

/// <summary>El mapa de la descarga: cada tramo y lo hecho de él, sobre el total.</summary>
public sealed class SegmentBar : FrameworkElement
{
    private IReadOnlyList<SegmentState> _segments = [];
    private long _units;
    private bool _completed;

    public SegmentBar()
    {
        Height = 10;
        SnapsToDevicePixels = true;
    }

    public void Update(IReadOnlyList<SegmentState> segments, long mapUnits, bool completed)
    {
        _segments = segments;
        _units = mapUnits;
        _completed = completed;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var back = TryFindResource("Brush.Raised") as Brush ?? Brushes.LightGray;
        var fill = TryFindResource("Brush.Acc") as Brush ?? Brushes.SeaGreen;
        var width = ActualWidth;
        var height = ActualHeight;
        dc.DrawRectangle(back, null, new Rect(0, 0, width, height));
        if (_completed)
        {
            dc.DrawRectangle(fill, null, new Rect(0, 0, width, height));
            return;
        }
        if (_units <= 0) return;
        foreach (var s in _segments)
        {
            var done = s.Length >= 0 ? Math.Min(s.Done, s.Length) : s.Done;
            if (done <= 0) continue;
            var x = width * s.Start / _units;
            var w = Math.Max(1, width * done / _units);
            dc.DrawRectangle(fill, null, new Rect(x, 0, Math.Min(w, width - x), height));
        }
    }
}
