using CefSharp;

namespace DalroTia.Resources.Helper;

/// <summary>
/// 浏览器右键菜单：清空默认菜单，不显示右键菜单
/// </summary>
public class MenuHandler : IContextMenuHandler
{
    public void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
    {
        // An empty model makes the browser skip showing the menu.
        model.Clear();
    }

    /// <summary>
    /// False leaves command handling to the default. With the model cleared, there are no commands
    /// to run.
    /// </summary>
    public bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
    {
        return false;
    }

    public void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
    {

    }

    /// <summary>
    /// False lets the default runner handle the menu, and it shows nothing for an empty model.
    /// </summary>
    public bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
    {
        return false;
    }
}
