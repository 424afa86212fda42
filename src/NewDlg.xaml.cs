using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace tomoto {
	/// <summary>
	/// Collects the input, model and save path of a new model. MainWindow makes it once and shows it
	/// again each time, so closing only hides it until closeFinal is set.
	/// </summary>
	public partial class NewDlg : Window {
		public bool closeFinal;
		// Trainer arguments; left null when the dialog is cancelled.
		public string newArgs;
		public TomotoFile tmt;
		public string savePath;
		// Raw input file, its parsing options and its columns by type; null for a preprocessed input.
		public Tuple<string, CSVParsingOption, Dictionary<int, List<int>>> ppItems;
		public string ppLang;
		public bool ppSuggest;
		public string inputPath;
		public int totalIter;
		Tuple<string, CSVParsingOption, Dictionary<int, List<int>>> rawItems;

		public NewDlg() {
			InitializeComponent();
		}

		private void BtnRaw_Click(object sender, RoutedEventArgs e) {
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Filter = "Text Files (*.txt;*.csv)|*.txt;*.csv|All Files (*.*)|*.*";
			if (ofd.ShowDialog() == false) return;
			var csvDlg = new CSVDlg(ofd.FileName);
			csvDlg.Owner = this;
			csvDlg.ShowDialog();
			// typeColumns is null when the import is cancelled, and a window closed without a
			// Contents column gives nothing to preprocess either.
			if (csvDlg.typeColumns == null || !csvDlg.typeColumns.ContainsKey(0)) return;
			rawItems = new Tuple<string, CSVParsingOption, Dictionary<int, List<int>>>(ofd.FileName, csvDlg.options, csvDlg.typeColumns);
			TBRawPath.Text = ofd.FileName;
			RdRaw.IsChecked = true;
		}

		private void BtnPp_Click(object sender, RoutedEventArgs e) {
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Filter = "Preprocessed File (*.pp)|*.pp|All Files (*.*)|*.*";
			if (ofd.ShowDialog() == false) return;
			TBPpPath.Text = ofd.FileName;
			RdPp.IsChecked = true;
		}

		private void BtnSave_Click(object sender, RoutedEventArgs e) {
			SaveFileDialog sfd = new SaveFileDialog();
			sfd.Filter = "Tomoto Model (*.tmt)|*.tmt|All Files (*.*)|*.*";
			if (sfd.ShowDialog() == false) return;
			TBSavePath.Text = sfd.FileName;
		}

		private void BtnOk_Click(object sender, RoutedEventArgs e) {
			bool raw = RdRaw.IsChecked == true;
			int numTopics, numIter;
			if (raw ? rawItems == null : TBPpPath.Text.Length == 0) {
				MessageBox.Show(this, "Choose an input file.");
				return;
			}
			if (TBSavePath.Text.Length == 0) {
				MessageBox.Show(this, "Choose where to save the model.");
				return;
			}
			if (!Int32.TryParse(TBTopics.Text, out numTopics) || numTopics <= 0 || !Int32.TryParse(TBIter.Text, out numIter) || numIter <= 0) {
				MessageBox.Show(this, "The numbers of topics and iterations must be positive whole numbers.");
				return;
			}
			tmt = new TomotoFile(CBModel.Text);
			savePath = Path.GetFullPath(TBSavePath.Text);
			ppItems = raw ? rawItems : null;
			ppLang = CBLang.Text;
			ppSuggest = CBSuggest.IsChecked == true;
			inputPath = raw ? savePath + ".pp" : Path.GetFullPath(TBPpPath.Text);
			totalIter = numIter;
			// The trainer runs in core/, so both paths are absolute.
			newArgs = String.Format("{0} -k {1} -n {2} -i \"{3}\" -o \"{4}\"", tmt.modelType, numTopics, numIter, inputPath, savePath);
			Hide();
		}

		private void BtnCancel_Click(object sender, RoutedEventArgs e) {
			Hide();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			if (closeFinal) return;
			e.Cancel = true;
			Hide();
		}
	}
}
