/*
 * Draws a pair of lips whose opening follows Value, as a microphone level display. Setting Value
 * only moves the target. A 16 ms timer eases the drawn opening toward it and repaints, and OnPaint
 * reads the current opening to push the inner lip edges apart. The timer is disposed with the
 * control.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QUAVARIO;

/// <summary>Subtle voice-activity indicator.</summary>
public sealed class MouthLevelControl : Control {
    private readonly System.Windows.Forms.Timer animation = new() { Interval = 16 };
    private float opening, target;
    private int level;

    public int Value {
        get => level;
        // Levels below 2 count as silence; the square root makes quiet input open the mouth
        // visibly, e.g. 25 gives 0.5 and 100 gives 1.
        set { level = Math.Clamp(value, 0, 100); target = level < 2 ? 0 : MathF.Sqrt(level / 100f); }
    }

    public MouthLevelControl() {
        DoubleBuffered = true;
        Size = new(92, 44);
        MinimumSize = new(64, 36);
        AccessibleName = "Mikrofonlautstärke";
        AccessibleRole = AccessibleRole.Indicator;
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        animation.Tick += (_, _) => {
            // Each tick covers 35% of the remaining gap, so the movement slows as it nears the
            // target.
            var next = opening + (target - opening) * 0.35f;
            // Snaps to the target once steps become tiny, so the timer stops invalidating when at
            // rest.
            if (MathF.Abs(next - opening) < 0.001f) next = target;
            if (next != opening) { opening = next; Invalidate(); }
        };
        animation.Start();
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        const float sourceWidth = 400;
        // Shapes are defined on a 400-unit-wide design, scaled to at most 80% of the control and
        // centred. At the default width of 92, the mouth is 73.6 wide with scale 0.184, so full
        // opening moves each inner edge about 7 pixels.
        var width = Math.Min(Width * 0.8f, sourceWidth);
        var left = (Width - width) / 2;
        var right = left + width;
        var mid = Width / 2f;
        var scale = width / sourceWidth;
        var middle = Height / 2f;
        var amplitude = opening * 38 * scale;
        using var upper = new GraphicsPath();
        // The upper lip's outer edge rises to two peaks with a dip at the centre; the last two
        // curves trace the inner edge back at amplitude above the centre line.
        upper.AddBezier(left, middle, left + width * .2f, middle - 38 * scale - amplitude, mid - width * .15f, middle - 90 * scale - amplitude, mid, middle - 53 * scale - amplitude);
        upper.AddBezier(mid, middle - 53 * scale - amplitude, mid + width * .15f, middle - 90 * scale - amplitude, right - width * .2f, middle - 38 * scale - amplitude, right, middle);
        upper.AddBezier(right, middle, right - width * .26f, middle - amplitude, mid + width * .15f, middle - amplitude, mid, middle - amplitude);
        upper.AddBezier(mid, middle - amplitude, mid - width * .15f, middle - amplitude, left + width * .26f, middle - amplitude, left, middle);
        upper.CloseFigure();
        using var lower = new GraphicsPath();
        // At zero opening both inner edges lie on the centre line, closing the mouth.
        lower.AddBezier(left, middle, left + width * .2f, middle + 105 * scale + amplitude, right - width * .2f, middle + 105 * scale + amplitude, right, middle);
        lower.AddBezier(right, middle, right - width * .25f, middle + amplitude, left + width * .25f, middle + amplitude, left, middle);
        lower.CloseFigure();
        using var topBrush = new LinearGradientBrush(new PointF(0, 0), new(0, middle), Color.FromArgb(255, 112, 120), Color.FromArgb(230, 55, 70));
        using var bottomBrush = new LinearGradientBrush(new PointF(0, middle), new PointF(0, Height), Color.FromArgb(238, 65, 78), Color.FromArgb(255, 100, 112));
        e.Graphics.FillPath(topBrush, upper);
        e.Graphics.FillPath(bottomBrush, lower);
    }

    protected override void Dispose(bool disposing) { if (disposing) animation.Dispose(); base.Dispose(disposing); }
}
