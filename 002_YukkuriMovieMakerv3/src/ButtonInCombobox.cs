/*
 * Makes a combo box close its drop-down whenever a button placed among its items is clicked.
 * Buttons already present at load time are wired in the Loaded handler, and buttons added later
 * are wired as the items collection changes.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace YukkuriMovieMaker_v3
{
    public class ButtonInComboBox : ComboBox
    {
        public ButtonInComboBox() : base()
        {
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            if (Items != null)
            {
                foreach (object item in Items)
                {
                    if (item is ButtonBase buttonBase)
                    {
                        ModifyButtonItem(buttonBase);
                    }
                }
            }
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);

            // NewItems is null for changes that add nothing, such as removals or resets, so only
            // newly added items are inspected.
            if (e.NewItems != null)
            {
                foreach (object item in e.NewItems)
                {
                    if (item is ButtonBase buttonBase)
                    {
                        ModifyButtonItem(buttonBase);
                    }
                }
            }
        }

        private void ModifyButtonItem(ButtonBase button)
        {
            // Each call attaches another handler, but the handler only sets IsDropDownOpen to
            // false, so wiring a button twice just repeats the same close.
            button.Click += new RoutedEventHandler((sender, args) =>
            {
                IsDropDownOpen = false;
            });
        }
    }
}
