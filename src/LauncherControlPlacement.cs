/*
 * Extension method that sets a control's location and returns the same control, so placement can
 * be chained inline.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Belvetra.Launcher;

static class LauncherControlPlacement
{
    public static T withPosition<T>(this T control, int x, int y) where T : Control
    {
        control.Location = new Point(x, y);
        return control;
    }
}
