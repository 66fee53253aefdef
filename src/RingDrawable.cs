using Microsoft.Maui.Graphics;

namespace Tempo;

/// <summary>
/// Draws the progress ring: an accent arc for the time remaining plus a
/// head dot at the tip.
/// </summary>
public sealed class RingDrawable : IDrawable
{
	/// <summary>Remaining fraction 0..1 (drives the arc length).</summary>
	public double Remaining { get; set; } = 1.0;

	public Color Accent { get; set; } = Color.FromArgb("#FB7233");
	public Color Track { get; set; } = Color.FromArgb("#1FFFFFFF");
	public Color InnerTrack { get; set; } = Color.FromArgb("#12FFFFFF");
	public Color Head { get; set; } = Color.FromArgb("#F4F4F6");
	public bool ShowHead { get; set; } = true;
	public double TotalProgress { get; set; }

	public void Draw(ICanvas canvas, RectF r)
	{
		var s = Math.Min(r.Width, r.Height);
		// Below 8 units there is no room for the ring, so nothing is drawn.
		if (s < 8) return;

		// Stroke scales with size and is clamped to 5..30; for example, s = 200 gives 9.6.
		var stroke = Math.Clamp(s * 0.048f, 5f, 30f);
		var cx = r.Center.X;
		var cy = r.Center.Y;
		// Keeps the stroke inside the bounds with 3 units to spare; for s = 200, outer = 100 - 4.8
		// - 3 = 92.2.
		var outer = s / 2f - stroke / 2f - 3f;
		if (outer <= stroke) return;

		canvas.Antialias = true;
		canvas.StrokeLineCap = LineCap.Round;
		canvas.StrokeSize = stroke;

		// 1) Background track.
		canvas.StrokeColor = Track;
		canvas.DrawCircle(cx, cy, outer);

		var remaining = Math.Clamp(Remaining, 0, 1);
		if (remaining > 0.0005)
		{
			canvas.StrokeColor = Accent;
			// Values within 0.0005 of full draw a whole circle with no head dot.
			if (remaining >= 0.9995)
			{
				canvas.DrawCircle(cx, cy, outer);
			}
			else
			{
				// Remaining arc: runs clockwise from the head back round to
				// 12 o'clock, so it shrinks as time counts down.
				var start = 90.0f - (float)((1.0 - remaining) * 360.0);
				canvas.DrawArc(cx - outer, cy - outer, outer * 2, outer * 2,
					start, -270.0f, true, false);
			}

			// Head dot at the leading edge.
			if (ShowHead && remaining < 0.9995)
			{
				// Angle counts counter-clockwise from 3 o'clock; remaining = 0.75 gives 0°, the 3 o'clock
				// point.
				double headAngle = (90.0 - (1.0 - remaining) * 360.0) * Math.PI / 180.0;
				var hx = cx + (float)(outer * Math.Cos(headAngle));
				// Subtracted because screen y grows downward.
				var hy = cy - (float)(outer * Math.Sin(headAngle));
				canvas.FillColor = Head;
				canvas.FillCircle(hx, hy, stroke * 0.34f);
			}
		}

		// 2) Inner ring for the total progress.
		var innerR = outer - stroke * 1.35f;
		// The inner ring is skipped when its radius would be 10 units or less.
		if (innerR > 10)
		{
			var inner = Math.Max(2f, stroke * 0.2f);
			canvas.StrokeSize = inner;
			canvas.StrokeColor = InnerTrack;
			canvas.DrawCircle(cx, cy, innerR);

			var t = Math.Clamp(TotalProgress, 0, 1);
			if (t > 0.0005)
			{
				canvas.StrokeColor = Accent.WithAlpha(0.6f);
				if (t >= 0.9995)
				{
					canvas.DrawCircle(cx, cy, innerR);
				}
				else
				{
					canvas.DrawArc(cx - innerR, cy - innerR, innerR * 2, innerR * 2,
						90.0f, 90.0f - (float)(t * 360.0), true, false);
				}
			}
		}
	}
}
