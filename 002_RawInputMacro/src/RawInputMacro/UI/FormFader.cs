/*
 * Takes a dialog off the screen while a screen capture or a screen test runs, so the capture does
 * not see the dialog, and brings it back afterwards. A modal dialog cannot be hidden (that ends
 * ShowDialog), so it is faded out and moved off the screen, which also works where the windowing
 * system ignores opacity (X without a compositor).
 */
namespace RawInputMacro.UI;

public static class FormFader
{
    public static void RunWithFade(Form form, Action action)
    {
        double opacity = form.Opacity;
        Point location = form.Location;
        form.Opacity = 0d;
        form.Location = new Point(-32000, -32000);
        // Lets the windowing system repaint what the dialog covered before the action looks at it.
        for (int i = 0; i < 4; i++)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }

        try
        {
            action();
        }
        finally
        {
            form.Location = location;
            form.Opacity = opacity;
        }
    }
}
