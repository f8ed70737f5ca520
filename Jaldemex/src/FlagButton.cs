/*
 * Draws a small national flag over the rounded setup-button background, choosing the design by the
 * two-letter code passed to the constructor. OnPaint first lets the base class paint its surface
 * and text. It then fills an inset rectangle using two local helpers, one for filled rectangles
 * and one for white five-pointed stars. Every position is a fraction of that rectangle, so the
 * flag scales with the button, and a code with no matching case leaves only the base surface.
 */
using System.Drawing.Drawing2D;
namespace Jaldemex;

internal sealed class FlagButton : SetupButton
{
    /// <summary>
    /// Fixed at construction and compared case-sensitively in OnPaint, so a lower-case code matches
    /// no case.
    /// </summary>
    private readonly string _country;
    public FlagButton(string country) { _country = country; }
    internal string Country => _country;
    protected override void OnPaint(PaintEventArgs e)
    {
        // Runs first so the flag covers the base gradient; the base text is drawn too and ends up
        // underneath the flag.
        base.OnPaint(e);
        var g = e.Graphics;
        // Inset by 6 pixels per side: a 60 by 40 button gives a 48 by 28 flag at (6, 6), leaving
        // the base border visible.
        var flag = new Rectangle(ClientRectangle.X + 6, ClientRectangle.Y + 6, ClientRectangle.Width - 12, ClientRectangle.Height - 12);
        // Creates and disposes one brush per call, so each fill releases its brush straight away.
        void Fill(Color color, float x, float y, float width, float height) { using var b = new SolidBrush(color); g.FillRectangle(b, x, y, width, height); }
        void Star(float cx, float cy, float radius)
        {
            // Ten vertices alternate between the full radius and 40% of it, stepping 36 degrees
            // clockwise from straight up. For example, i = 0 lands at (cx, cy - radius) and i = 1
            // at an inner point, giving five tips.
            var points = Enumerable.Range(0, 10).Select(i =>
            {
                double angle = -Math.PI / 2 + i * Math.PI / 5;
                float rr = i % 2 == 0 ? radius : radius * .4f; return new PointF(cx + (float)Math.Cos(angle) * rr, cy + (float)Math.Sin(angle) * rr);
            }).ToArray();
            g.FillPolygon(Brushes.White, points);
        }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        switch (_country)
        {
            case "BR":
                Fill(Color.FromArgb(0, 152, 65), flag.X, flag.Y, flag.Width, flag.Height);
                // Diamond whose tips sit 2 pixels in from the top and bottom edges and 3 pixels in
                // from the sides.
                g.FillPolygon(Brushes.Gold, [new PointF(flag.X + flag.Width * .5f, flag.Y + 2), new PointF(flag.X + flag.Width - 3, flag.Y + flag.Height * .5f), new PointF(flag.X + flag.Width * .5f, flag.Y + flag.Height - 2), new PointF(flag.X + 3, flag.Y + flag.Height * .5f)]);
                g.FillEllipse(Brushes.RoyalBlue, flag.X + flag.Width * .34f, flag.Y + flag.Height * .23f, flag.Width * .32f, flag.Height * .54f);
                // White 2-pixel arc starting at 192 degrees and sweeping 158, drawn across the
                // blue disc.
                using (var pen = new Pen(Color.White, 2)) g.DrawArc(pen, flag.X + flag.Width * .34f, flag.Y + flag.Height * .36f, flag.Width * .32f, flag.Height * .3f, 192, 158);
                break;
            case "PT":
                Fill(Color.FromArgb(0, 107, 60), flag.X, flag.Y, flag.Width * .4f, flag.Height); Fill(Color.FromArgb(205, 31, 43), flag.X + flag.Width * .4f, flag.Y, flag.Width * .6f, flag.Height);
                g.FillEllipse(Brushes.Gold, flag.X + flag.Width * .29f, flag.Y + flag.Height * .22f, flag.Width * .22f, flag.Height * .56f); Fill(Color.White, flag.X + flag.Width * .34f, flag.Y + flag.Height * .30f, flag.Width * .12f, flag.Height * .32f); Fill(Color.Red, flag.X + flag.Width * .37f, flag.Y + flag.Height * .33f, flag.Width * .06f, flag.Height * .23f);
                break;
            case "AR":
                Fill(Color.SkyBlue, flag.X, flag.Y, flag.Width, flag.Height); Fill(Color.White, flag.X, flag.Y + flag.Height / 3f, flag.Width, flag.Height / 3f); g.FillEllipse(Brushes.Goldenrod, flag.X + flag.Width * .45f, flag.Y + flag.Height * .37f, flag.Width * .1f, flag.Height * .26f);
                break;
            case "ES":
                Fill(Color.FromArgb(190, 28, 36), flag.X, flag.Y, flag.Width, flag.Height); Fill(Color.Gold, flag.X, flag.Y + flag.Height * .25f, flag.Width, flag.Height * .5f); Fill(Color.DarkRed, flag.X + flag.Width * .25f, flag.Y + flag.Height * .38f, flag.Width * .08f, flag.Height * .27f);
                break;
            case "CL":
                // The star is centred in the blue canton, which covers the left 34% of the top
                // half, and its radius is 17% of the flag height.
                Fill(Color.White, flag.X, flag.Y, flag.Width, flag.Height); Fill(Color.FromArgb(213, 43, 47), flag.X, flag.Y + flag.Height * .5f, flag.Width, flag.Height * .5f); Fill(Color.RoyalBlue, flag.X, flag.Y, flag.Width * .34f, flag.Height * .5f); Star(flag.X + flag.Width * .17f, flag.Y + flag.Height * .25f, flag.Height * .17f);
                break;
            case "US":
                // Even indices 0 to 12 paint seven red stripes, each a thirteenth of the height,
                // with the white fill showing between them as six more. The canton then covers
                // part of the stripes and gets a 3 by 4 grid of stars with a fixed 1.3-pixel
                // radius.
                Fill(Color.White, flag.X, flag.Y, flag.Width, flag.Height); for (int i = 0; i < 13; i += 2) Fill(Color.FromArgb(186, 35, 53), flag.X, flag.Y + flag.Height * i / 13f, flag.Width, flag.Height / 13f); Fill(Color.FromArgb(39, 58, 105), flag.X, flag.Y, flag.Width * .43f, flag.Height * .56f); for (int y = 0; y < 3; y++) for (int x = 0; x < 4; x++) Star(flag.X + 4 + x * flag.Width * .095f, flag.Y + 4 + y * flag.Height * .17f, 1.3f);
                break;
            case "RU":
                Fill(Color.White, flag.X, flag.Y, flag.Width, flag.Height); Fill(Color.FromArgb(41, 75, 174), flag.X, flag.Y + flag.Height / 3f, flag.Width, flag.Height / 3f); Fill(Color.FromArgb(209, 38, 51), flag.X, flag.Y + flag.Height * 2 / 3f, flag.Width, flag.Height / 3f);
                break;
        }
    }
}
