using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace tomoto {
	/// <summary>
	/// A checklist of suggested stopwords, all checked at first. stopwords holds the checked words
	/// once the window closes.
	/// </summary>
	public partial class FilterStopwords : Window {
		public List<string> stopwords;

		public FilterStopwords(List<string> candidates) {
			InitializeComponent();
			foreach (var word in candidates) {
				LBWords.Items.Add(new CheckBox { Content = word, IsChecked = true });
			}
		}

		private void BtnOk_Click(object sender, RoutedEventArgs e) {
			Close();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			stopwords = LBWords.Items.Cast<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Content).ToList();
		}
	}
}
