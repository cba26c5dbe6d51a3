/*
 * Shows a modal choice dialog with one button per option string and returns the zero-based index
 * of the clicked button, or -1 if the window closes without a click. When a remember dictionary is
 * supplied, a checkbox appears, and a checked click stores the message, index and button text
 * under the dialog's ID. Later ShowRememberDialog calls with that ID return the stored index
 * without showing the window.
 */
namespace YukkuriMovieMaker_v3
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public partial class RememberMessageBox : Window
    {
        private SerializableObservableDictionary<int, ValuePair<string, int, string>> Remember;

        private int ID;
        /// <summary>
        /// Stays -1 unless Button_Click runs, so closing through the title bar yields -1.
        /// </summary>
        public int Result = -1;

        public RememberMessageBox(Window owner, int id, SerializableObservableDictionary<int, ValuePair<string, int, string>> remember,
            string title, string message, string[] option)
        {
            InitializeComponent();

            Title = title;
            Message.Text = message;
            if (owner != null)
            {
                // Any exception from setting Owner is swallowed, leaving the dialog unowned rather
                // than failing construction.
                try
                {
                    Owner = owner;
                }
                catch (Exception)
                { }
            }
            else
            {
                ShowInTaskbar = true;
            }
            foreach (string s in option)
            {
                Options.Children.Add(new Button() { Content = s, ToolTip = s, MinWidth = 80 });
            }
            Remember = remember;
            ID = id;
            if (remember != null)
            {
                IsRemember.Visibility = Visibility.Visible;
            }
            else
            {
                IsRemember.Visibility = Visibility.Collapsed;
            }
        }

        public int ShowRememberDialog()
        {
            if (Remember != null && Remember.ContainsKey(ID))
            {
                return Remember[ID].Value2;
            }
            else
            {
                ShowDialog();
                return Result;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Button order in Options matches the option array, so with options {"Yes","No"}
            // clicking No gives 1.
            Result = Options.Children.IndexOf((Button)sender);

            if (IsRemember.IsChecked == true && Remember != null)
            {
                Remember.Add(ID, new ValuePair<string, int, string>() { Value1 = Message.Text, Value2 = Result, Value3 = (string)((Button)sender).Content, });
            }
            Hide();
            Close();
        }
    }
}
