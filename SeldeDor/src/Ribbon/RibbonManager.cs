using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Windows;
using Autodesk.AutoCAD.ApplicationServices;

namespace SeldeDor.Ribbon
{
    /// <summary>
    /// Builds the plugin tab and its panels from the command list, and removes those panels again.
    /// The tab is always looked up by its title, so every instance shares one tab.
    /// </summary>
    public class RibbonManager
    {
        #region Constants

        private const string PluginRibbonTabTitle = "Dorrevia OBNERA";

        #endregion

        #region Private Fields

        private readonly List<RibbonCommandData> commandDataList;

        private readonly string customerName;

        private RibbonPanel ribbonPanel;

        /// <summary>
        /// This is true only while ComponentManagerItemInitialized is rebuilding the panels.
        /// </summary>
        private bool itemEventHandling = false;

        #endregion

        #region Constructor

        public RibbonManager(string customerName, List<RibbonCommandData> commandDataList)
        {
            this.customerName = customerName;
            this.commandDataList = commandDataList;
            // If the ribbon does not exist yet, this only subscribes to ItemInitialized, and the
            // panels are built once the ribbon initializes.
            CreateRibbonPanel();
        }

        #endregion

        #region Public Functions

        public void RemoveRibbon()
        {
            // A removed ribbon is not rebuilt when the ribbon initializes again.
            ComponentManager.ItemInitialized -= this.ComponentManagerItemInitialized;
            try
            {
                // - PanelName can be null for individual RibbonButton commands
                if (ComponentManager.Ribbon != null)
                {
                    // A panel shared by several entries is removed on the first call. Later calls
                    // find nothing and return without changes.
                    foreach (var data in commandDataList)
                    {
                        if (!string.IsNullOrEmpty(data.PanelName))
                        {
                            this.RemovePluginRibbonPanel(data.PanelName);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region AutoCAD Ribbon Functions

        private void ComponentManagerItemInitialized(object sender, RibbonItemEventArgs e)
        {
            // Wait until all Items are loaded and no longer event is fired.
            // Because events arrives on the several ways, do check whether Item.Name is empty or not.
            // When Item.Name is empty and Item.Text is also empty, plugin can create panel in Ribbon Menu.
            // This Item.Name is assigned by AutoCAD so it is possible to avoid duplicate events.

            if (string.IsNullOrEmpty(e.Item.Name) && string.IsNullOrEmpty(e.Item.Text))
            {
                // This guards against the handler re-entering while a rebuild triggers further
                // ItemInitialized events.
                if (itemEventHandling == false)
                {
                    itemEventHandling = true;
                    if (ComponentManager.Ribbon != null)
                    {
                        // The handler must unsubscribe before rebuilding. CreateRibbonPanel
                        // subscribes again in its finally block, and without this a second
                        // subscription would be added on each rebuild.
                        ComponentManager.ItemInitialized -= this.ComponentManagerItemInitialized;
                        this.CreateRibbonPanel();
                    }
                    itemEventHandling = false;
                }
            }
        }

        /// <summary>
        /// Draws Ribbon Panel and adds to the Ribbon Menu.
        /// </summary>
        private void CreateRibbonPanel()
        {
            try
            {
                if (ComponentManager.Ribbon == null)
                {
                    return;
                }

                foreach (var commandData in commandDataList)
                {
                    // - Some button don't use panel, RibbonButton for example. Nulls are allowed
                    // - Each RibbonButton is in the same panel, the customer's one when the first
                    //   entry has no panel name
                    if (!string.IsNullOrEmpty(commandData.PanelName) || this.ribbonPanel == null)
                        this.ribbonPanel = this.GetPluginRibbonPanel(commandData.PanelName);

                    if (commandData.CommandType == typeof(RibbonMenuButton))
                    {
                        // Throwing here ends the loop. The catch below swallows the exception, so
                        // entries after this one get no buttons.
                        throw new NotImplementedException("Ribbon menu buttons not supported.");
                    }
                    else if (commandData.CommandType == typeof(RibbonSplitButton))
                    {
                        // The split button is matched by its text, which is the customer name. All
                        // split-button entries for one panel therefore end up in the same split
                        // button.
                        var ribbonListButton = this.GetRibbonSplitButton();
                        this.AddButtonToRibbonListButton(commandData: commandData, ribbonListButton: ribbonListButton);
                    }
                    else if (commandData.CommandType == typeof(RibbonButton))
                    {
                        AddButtonToPanel(commandData);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // This runs on every path, including the early return when the ribbon is not ready
                // yet. A later ribbon initialization then builds the panels.
                ComponentManager.ItemInitialized += this.ComponentManagerItemInitialized;
            }
        }

        /// <summary>
        /// Returns the panel titled @panelName from the plugin tab of the Ribbon Menu Control attached to AutoCAD Window(<seealso cref="RibbonPaletteSet"/>).
        /// </summary>
        /// <remarks> 
        /// The plugin tab and the panel are added when they don't exist yet.
        /// </remarks>
        /// <param name="panelName">
        /// Title of Panel or Name of ribbon panel source(<seealso cref="RibbonPanelSource.Title"/>) you want to create.
        /// </param>
        /// <returns>
        /// The existing or newly added panel.
        /// </returns>
        private RibbonPanel GetPluginRibbonPanel(string panelName)
        {
            // A null name, given for an entry without a panel, falls back to the customer name.
            if (panelName == null)
            {
                panelName = this.customerName;
            }

            var ribbonControl = ComponentManager.Ribbon;            
            // Setting IsActive on the plugin tab switches the ribbon to it. The user's tab is
            // saved here and restored at the end.
            var currentTab = ribbonControl.ActiveTab;

            RibbonTab pluginTab = new RibbonTab
            {
                Name = PluginRibbonTabTitle,
                Title = PluginRibbonTabTitle,
                Id = PluginRibbonTabTitle
            };

            bool existsTab = false;
            foreach (RibbonTab tab in ribbonControl.Tabs)
            {                

                if (tab.Title == PluginRibbonTabTitle)
                {
                    pluginTab = tab;
                    existsTab = true;
                    break;
                }
            }
            if (existsTab == false)
            {
                ribbonControl.Tabs.Add(pluginTab);
            }

            pluginTab.IsActive = true;

            // find existing or create new ribbon panel
            RibbonPanelSource ribbonPanelSource = new RibbonPanelSource
            {
                Title = panelName
            };

            RibbonPanel createdPanel = new RibbonPanel
            {
                Source = ribbonPanelSource
            };
            bool exists = false;
            foreach (RibbonPanel panel in pluginTab.Panels)
            {
                // Panels are identified by their source title only, so two entries with the same
                // panel name share one panel.
                if (panel.Source.Title == panelName)
                {
                    createdPanel = panel;
                    exists = true;
                    break;
                }
            }
            if (!exists)
            {
                pluginTab.Panels.Add(createdPanel);
            }

            createdPanel.IsVisible = true;

            ribbonControl.ActiveTab = currentTab;

            return createdPanel;
        }


        /// <summary>
        /// Return button from @ribbonPanel or new.
        /// </summary>
        /// <remarks>
        /// Create new button to add one command to the @ribbonPanel when the @ribbonPanel don't have the @commandData button already.
        /// </remarks>
        /// <param name="commandData">
        /// Data contains what command will be executed by ribbon button.
        /// </param>
        /// <returns>
        /// Ribbon button that link with command binary file(dll) set in the @commandData.
        /// </returns>
        private RibbonButton AddButtonToPanel(RibbonCommandData commandData)
        {
            var button = this.CreateNewButton(commandData);

            foreach (var item in ribbonPanel.Source.Items)
            {
                // When the button already exists, just return existing button.
                if (!string.IsNullOrEmpty(item.Name) && item.Name.Equals(button.Name) && (item as RibbonButton) != null)
                {
                    return item as RibbonButton;
                }
            }

            // If there is no command in ribbon panel, add button.
            ribbonPanel.Source.Items.Add(button);

            return button;
        }

        private RibbonMenuButton GetRibbonMenuButton()
        {
            var button = new RibbonMenuButton()
            {
                Text = customerName,
                ShowText = true,
                ShowImage = true,
                IsSplit = true,                
                Size = RibbonItemSize.Large

            };            

            foreach (var item in ribbonPanel.Source.Items)
            {
                // When the button already exists, just return existing button.
                if (item.Text.Equals(button.Text) && (item as RibbonMenuButton) != null)
                {
                    return item as RibbonMenuButton;
                }
            }

            ribbonPanel.Source.Items.Add(button);

            return button;
        }

        private RibbonSplitButton GetRibbonSplitButton()
        {
            var button = new RibbonSplitButton()
            {
                Text = customerName,
                ShowText = true,
                ShowImage = true,
                IsSplit = true,
                Size = RibbonItemSize.Large

            };

            foreach (var item in ribbonPanel.Source.Items)
            {
                // When the button already exists, just return existing button.
                if (item.Text.Equals(button.Text) && (item as RibbonSplitButton) != null)
                {
                    return item as RibbonSplitButton;
                }
            }

            ribbonPanel.Source.Items.Add(button);

            return button;
        }

        /// <summary>
        /// Adds a button for @commandData to @ribbonListButton unless a button with the same name exists.
        /// </summary>
        /// <param name="commandData">
        /// Data contains what command will be executed by ribbon button.
        /// </param>
        /// <param name="ribbonListButton">
        /// Corresponding RibbonListButton object ie RibbonSplitButton or RibbonMenuButton
        /// </param>
        private void AddButtonToRibbonListButton(RibbonCommandData commandData, RibbonListButton ribbonListButton)
        {
            if (ribbonListButton == null)
            {
                return;
            }

            var button = this.CreateNewButton(commandData);
            var exists = false;
            foreach (var item in ribbonListButton.Items)
            {
                // Here the names must be equal, so adding the same command twice leaves the split
                // button unchanged.
                if (item.Name.Equals(button.Name))
                {
                    exists = true;
                    break;
                }
            }

            if (!exists)
            {
                ribbonListButton.Items.Add(button);

                // Current is only set when the button was newly added. A command already present
                // keeps the existing selection.
                if(commandData.Current)
                {
                    ribbonListButton.Current = ribbonListButton.Items.First(b => b == button);
                }
            }            
        }

        private void EnableButtonTooltip(RibbonCommandData commandData, ref RibbonButton button)
        {
            var toolTip = new RibbonToolTip
            {
                Title = commandData.CommandName,
                Content = commandData.ShortTooltip,
                ExpandedContent = commandData.ExpandedTooltip,
                ExpandedImage = commandData.TooltipImage,
                IsHelpEnabled = false
            };

            button.ToolTip = toolTip;
            button.IsToolTipEnabled = true;
        }

        private RibbonButton CreateNewButton(RibbonCommandData commandData)
        {
            var ribbonButton = new RibbonButton();

            ribbonButton.CommandParameter = commandData.ExecCommand;
            ribbonButton.Text = commandData.CommandName;
            ribbonButton.Name = commandData.CommandName;
            ribbonButton.Description = commandData.ExpandedTooltip;
            ribbonButton.ShowText = true;
            ribbonButton.ShowImage = true;
            ribbonButton.LargeImage = commandData.LargeImage;
            ribbonButton.Image = commandData.SmallImage;
            ribbonButton.KeyTip = commandData.CommandName;
            ribbonButton.Size = RibbonItemSize.Large;
            ribbonButton.Orientation = System.Windows.Controls.Orientation.Vertical;
            // The command string is used both as the parameter and for the handler, so the button
            // runs the command given in ExecCommand.
            ribbonButton.CommandHandler = new RibbonCommand(commandData.ExecCommand);

            this.EnableButtonTooltip(commandData, ref ribbonButton);

            return ribbonButton;
        }

        private void RemovePluginRibbonPanel(string panelName)
        {
            if (panelName == null)
            {
                panelName = this.customerName;
            }

            var ribbonControl = ComponentManager.Ribbon;
            var currentTab = ribbonControl.ActiveTab;

            RibbonTab pluginTab = new RibbonTab
            {
                Name = PluginRibbonTabTitle,
                Title = PluginRibbonTabTitle,
                Id = PluginRibbonTabTitle
            };


            var anyMatchingTab = false;
            foreach (RibbonTab tab in ribbonControl.Tabs)
            {
                
                if (tab.Title == PluginRibbonTabTitle)
                {
                    pluginTab = tab;
                    anyMatchingTab = true;
                    break;
                }
            }
            // Without the plugin tab there is nothing to remove. The tab itself is never removed,
            // even when it is left empty.
            if (!anyMatchingTab)
            {
                return;
            }

            pluginTab.IsActive = true;

            // remove existing ribbon panel
            foreach (RibbonPanel panel in pluginTab.Panels)
            {
                if (panel.Source.Title == panelName)
                {                    
                    // The break is required because Panels was changed during the foreach. Going
                    // on with the enumeration would throw.
                    pluginTab.Panels.Remove(panel);
                    break;
                }
            }

            // Removal also activates the plugin tab, so the tab that was active before is
            // restored.
            ribbonControl.ActiveTab = currentTab;
        }

        #endregion
    }
}
