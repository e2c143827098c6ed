namespace Patcher.Controls;

/// <summary>
/// A Panel painted through a back buffer, so the artwork behind the pages doesn't flicker when
/// they switch or resize.
/// </summary>
public class BufferedPanel : Panel
{
    public BufferedPanel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
}
