using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The banner at the top of the launcher. Its art is not part of this project, so it paints a plain
/// placeholder in the form's dark palette.
/// </summary>
internal sealed class LauncherHero : Control
{
	protected override void OnPaint(PaintEventArgs e)
	{
		e.Graphics.Clear(Color.FromArgb(30, 28, 24));
		using (var line = new Pen(Color.FromArgb(100, 81, 47))) e.Graphics.DrawLine(line, 0, Height - 1, Width, Height - 1);
	}
}
