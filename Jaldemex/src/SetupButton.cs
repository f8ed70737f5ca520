/*
 * Gives the wizard a flat, owner-drawn button whose rounded gradient, border and text are all
 * painted in OnPaint, with the Primary flag switching between a gold palette and a dark one.
 */
namespace Jaldemex;

/// <summary>Flat action surface for the setup/update wizard.</summary>
internal class SetupButton : Button
{
    /// <summary>
    /// Read only while painting, so a change shows on the next repaint.
    /// </summary>
    internal bool Primary;
    internal SetupButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        Font = new("Segoe UI", 10, FontStyle.Bold);
        ForeColor = Color.FromArgb(235, 226, 206);
        BackColor = Color.FromArgb(29, 37, 49);
        // UserPaint hands all drawing to OnPaint, and double buffering keeps the gradient from
        // flickering.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Inset 1 pixel and shrunk by 3 so the 1-pixel border pen stays inside the client area.
        var r = new Rectangle(1, 1, Width - 3, Height - 3);
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddRoundedRectangle(r, new Size(8, 8));
        // An angle of 90 runs the gradient from top to bottom.
        using var gradient = new System.Drawing.Drawing2D.LinearGradientBrush(r, Primary ? Color.FromArgb(221, 184, 105) : BackColor, Primary ? Color.FromArgb(166, 119, 49) : Color.FromArgb(22, 29, 40), 90);
        e.Graphics.FillPath(gradient, path);
        using var border = new Pen(Primary ? Color.FromArgb(237, 206, 135) : Color.FromArgb(59, 69, 85));
        e.Graphics.DrawPath(border, path);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Primary ? Color.FromArgb(24, 21, 15) : ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
