using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The banner at the top of the launcher. Its art is not part of this project, so it paints a plain
/// placeholder in the form's dark palette.
/// </summary>
internal sealed class LauncherHero : Control
{
	internal LauncherHero()
	{
		BackColor = Color.FromArgb(30, 28, 24);
	}
}
