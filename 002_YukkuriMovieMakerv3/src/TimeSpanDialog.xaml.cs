/*
 * A modal window whose two buttons end it: one sets DialogResult to true, the other to false, and
 * WPF closes a window opened with ShowDialog once DialogResult is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace YukkuriMovieMaker_v3
{
	/// <summary>
	/// TimeSpanDialog.xaml の相互作用ロジック
	/// </summary>
	public partial class TimeSpanDialog : Window
	{
		public TimeSpan TimeSpanResult { get; set; }
		public TimeSpanDialog()
		{
			InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}

		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}
		
	}
}
