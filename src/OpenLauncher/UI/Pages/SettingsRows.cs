/*
 * Plain data rows for settings lists: mirror entries with an enabled flag, and key entries whose
 * RemovableVis turns Removable into a Visibility for the remove control.
 */
using System.Windows;
using System.Windows.Controls;
using OpenLauncher.Content;
using OpenLauncher.Core;
using OpenLauncher.Game;

namespace OpenLauncher.UI.Pages
{
    public class MirrorRow { public string Name { get; set; } public string Title { get; set; } public string Detail { get; set; } public bool Enabled { get; set; } }
    public class KeyRow { public string Xml { get; set; } public string Fingerprint { get; set; } public string Origin { get; set; } public bool Removable { get; set; } public Visibility RemovableVis => Removable ? Visibility.Visible : Visibility.Collapsed; }
}
