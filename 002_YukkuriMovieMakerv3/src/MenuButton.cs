/*
 * A toggle button that opens its ContextMenu as a drop-down below itself. Checking the button
 * opens the menu and unchecking closes it. Closing the menu in any way unchecks the button again.
 * The click and close handlers are hooked in Loaded, and the close hook is added only if a
 * ContextMenu is set by then.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace YukkuriMovieMaker_v3
{
    class MenuButton : System.Windows.Controls.Primitives.ToggleButton
    {

        public MenuButton()
        {
            this.Loaded += MenuButton_Loaded;
        }

        private void MenuButton_Loaded(object sender, RoutedEventArgs e)
        {
            this.Click += MenuButton_Click;
            if (this.ContextMenu != null)
            {
                this.ContextMenu.Closed += ContextMenu_Closed;
            }
        }
        
        void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            // Resetting the toggle keeps it in step with the menu, so the next click checks the
            // button and opens the menu again.
            this.IsChecked = false;
        }
        
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.ContextMenu != null)
            {
                // Placement is set on every click, so the menu always drops down directly under
                // this button.
                ContextMenu.PlacementTarget = this;
                ContextMenu.Placement = PlacementMode.Bottom;
                if (IsChecked == true)
                    this.ContextMenu.IsOpen = true;
                else
                    this.ContextMenu.IsOpen =false;
            }
        }

    }
}
