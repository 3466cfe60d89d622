using System.Drawing;
using System.Windows.Forms;

namespace SOLMEVIO.Tools.WinFormsKit;

// Stand-in for the maker's WinFormsKit ScreenFit: sizes a window to the screen it opens on and
// centres it there.
public static class ScreenFit
{
    /// <summary>The screen under the mouse pointer, where the user is looking when the program starts.</summary>
    public static Screen CursorTarget => Screen.FromPoint(Cursor.Position);

    public static void Init(Form form, Size preferred, Size minimum, Screen target)
    {
        var area = target.WorkingArea;
        // The minimum wins over a small screen, so the window's controls always fit.
        var size = new Size(Math.Max(minimum.Width, Math.Min(preferred.Width, area.Width)),
            Math.Max(minimum.Height, Math.Min(preferred.Height, area.Height)));
        form.MinimumSize = minimum;
        form.StartPosition = FormStartPosition.Manual;
        form.Size = size;
        form.Location = new Point(area.Left + (area.Width - size.Width) / 2, area.Top + (area.Height - size.Height) / 2);
    }
}
