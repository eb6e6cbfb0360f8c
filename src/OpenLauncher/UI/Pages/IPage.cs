/*
 * Lets a page refresh itself whenever MainWindow shows it.
 */
namespace OpenLauncher.UI.Pages;

/// <summary>页面显示（切到标签、从页面栈返回）时被调用。</summary>
public interface IPage
{
    void OnShown();
}
