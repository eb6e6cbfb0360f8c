using System;
using System.Windows;
using OpenLauncher.UI.Pages;

namespace OpenLauncher.UI
{
    public class MainWindow : Window
    {
        public enum ToastKind { Info, Ok, Error }
        public static MainWindow Current { get; private set; }
        public LaunchPage LaunchPage => throw new NotImplementedException("[ui]");
        public DownloadPage DownloadPage => throw new NotImplementedException("[ui]");
        public SettingsPage SettingsPage => throw new NotImplementedException("[ui]");
        public System.Windows.Controls.ContentControl DialogHost => throw new NotImplementedException("[ui]");
        public void GoTab(string name, object arg = null) => throw new NotImplementedException("[ui]");
        public void Push(FrameworkElement page) => throw new NotImplementedException("[ui]");
        public void Back() => throw new NotImplementedException("[ui]");
        public void ToggleTasks(bool show) => throw new NotImplementedException("[ui]");
        public void Toast(string text, ToastKind kind) => throw new NotImplementedException("[ui]");
        public void ShowDialogContent(FrameworkElement content) => throw new NotImplementedException("[ui]");
        public void CloseDialogContent(FrameworkElement content) => throw new NotImplementedException("[ui]");
        public void ApplyBackground() => throw new NotImplementedException("[ui]");
    }
}
