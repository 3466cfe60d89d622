using System.Windows.Forms;

namespace SOLMEVIO.Tools.WinFormsKit;

// Stand-in for the maker's WinFormsKit ThemeManager. The maker's styles the window; this one
// leaves it in the system's own colours, which WinForms already draws, so there is nothing to do.
public static class ThemeManager
{
    public static void Attach(Form form)
    {
    }
}
