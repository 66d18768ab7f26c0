// Stand-in for AutoCAD's .NET API (AutoCAD is the host and cannot be had here):
// the ribbon types of Autodesk.Windows as plain classes.
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    /// <summary>The host's ribbon, set by the host, and the event raised as ribbon items come up.</summary>
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; }

#pragma warning disable CS0067 // the host raises no item events
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
#pragma warning restore CS0067
    }

    public class RibbonItemEventArgs : EventArgs
    {
        public RibbonItemEventArgs(RibbonItem item)
        {
            Item = item;
        }

        public RibbonItem Item { get; }
    }

    public class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
        public RibbonTab ActiveTab { get; set; }
    }

    public class RibbonTab
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string Id { get; set; }
        public bool IsActive { get; set; }
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public bool IsVisible { get; set; } = true;
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public enum RibbonItemSize
    {


        /// <summary>
        /// Large is the only member here, so it is the value 0; Autodesk.Windows also defines
        /// Standard.
        /// </summary>
        Large,
    }

    public class RibbonItem
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public string KeyTip { get; set; }
        public RibbonItemSize Size { get; set; }
        public object ToolTip { get; set; }
        public bool IsToolTipEnabled { get; set; }
    }

    /// <summary>A button; its images and orientation are WPF types.</summary>
    public class RibbonButton : RibbonItem
    {
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
        public Orientation Orientation { get; set; }
    }

    public class RibbonListButton : RibbonButton
    {
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
        public RibbonItem Current { get; set; }
        public bool IsSplit { get; set; }
    }

    public class RibbonSplitButton : RibbonListButton
    {
    }

    public class RibbonMenuButton : RibbonListButton
    {
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public object ExpandedContent { get; set; }
        public ImageSource ExpandedImage { get; set; }
        public bool IsHelpEnabled { get; set; }
    }
}
