/*
 * Previews the first rows of a delimited text file and lets the user mark which columns hold the
 * document contents and which hold metadata. Each change to the separator, encoding or header
 * option rereads the file through UpdateGrid. UpdateGrid rebuilds all columns with fresh header
 * combo boxes, so every role choice is reset. Each header combo change runs UpdateTypeColumns,
 * which rebuilds typeColumns from the headers and enables OK only once some column is marked as
 * contents. After the dialog closes, options and typeColumns carry the result, and Cancel sets
 * typeColumns to null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.VisualBasic.FileIO;

namespace tomoto
{
    // CSV Dialog for text input
    public partial class CSVDlg : Window
    {
        private string textFilePath;
        /// <summary>
        /// Shared ItemsSource of every header combo box. Index 0 means unassigned, index 1 is
        /// contents, and later entries are metadata slots appended on demand.
        /// </summary>
        private ObservableCollection<string> columnTypes = new ObservableCollection<string>();
        /// <summary>
        /// Maps combo index minus one to column indices, so key 0 is contents and key n is metadata
        /// n; e.g. columns 0 and 2 marked Contents give {0: [0, 2]}.
        /// </summary>
        public Dictionary<int, List<int>> typeColumns = new Dictionary<int, List<int>>();
        public CSVParsingOption options = new CSVParsingOption(",", System.Text.Encoding.Default, false);

        public CSVDlg(string textFilePath)
        {
            columnTypes.Add("-----");
            columnTypes.Add("Contents");
            columnTypes.Add("Metadata 1");
            this.textFilePath = textFilePath;

            InitializeComponent();
            // With no backslash in the path, LastIndexOf gives -1 and the whole path becomes the
            // title suffix.
            this.Title = this.Title + " - " + textFilePath.Substring(textFilePath.LastIndexOf("\\") + 1);

            UpdateGrid();
        }

        private void UpdateGrid()
        {
            // Skips the work while the grid isn't created yet.
            if (this.GridPreview == null) return;
            this.GridPreview.Columns.Clear();
            this.GridPreview.Items.Clear();

            int colCount = 0;
            var data = new List<string[]>();
            string error = null;
            try
            {
                using (var parser = new TextFieldParser(textFilePath, options.encoding))
                {
                    parser.TextFieldType = FieldType.Delimited;
                    parser.SetDelimiters(options.separator);

                    if (options.excludeHeader)
                    {
                        parser.ReadFields();
                    }
                    // Reads at most 10 records after the optional header. colCount tracks the
                    // widest one, so shorter rows leave the extra columns without a value.
                    for (int i = 0; i < 10 && !parser.EndOfData; i++)
                    {
                        var fields = parser.ReadFields();
                        if (fields.Length > colCount)
                        {
                            colCount = fields.Length;
                        }
                        data.Add(fields);
                    }
                }
            }
            // A separator the parser refuses (none yet, or a line break) or a line it cannot split is
            // shown as the message, with the rows read before it.
            catch (ArgumentException e)
            {
                error = e.Message;
            }
            catch (MalformedLineException e)
            {
                error = e.Message;
            }

            for (int i = 0; i < colCount; i++)
            {
                var column = new DataGridTextColumn();
                var header = new ComboBox() { ItemsSource = columnTypes, SelectedIndex = 0 };
                header.SelectionChanged += GridHeader_SelectionChanged;
                column.Header = header;
                // The binding path is the column index as text, matching the keys each row object
                // gets below.
                column.Binding = new System.Windows.Data.Binding(i.ToString());
                this.GridPreview.Columns.Add(column);
            }
            foreach (var row in data)
            {
                // Rows are ExpandoObjects filled through their dictionary interface, so a column
                // can bind to the key "0", "1" and so on.
                var item = new ExpandoObject() as IDictionary<string, Object>;
                for (int i = 0; i < row.Length; i++)
                {
                    item.Add(i.ToString(), row[i]);
                }
                this.GridPreview.Items.Add(item);
            }

            // The new headers all start at "-----", so this empties typeColumns and disables OK. A
            // read error then replaces the role description.
            UpdateTypeColumns();
            if (error != null) this.TypeDesc.Text = error;
        }

        private void UpdateTypeColumns()
        {
            typeColumns.Clear();
            int column = -1;
            foreach (DataGridColumn c in this.GridPreview.Columns)
            {
                column++;
                ComboBox combo = c.Header as ComboBox;
                // Index 0 is the unassigned entry and is skipped.
                if (combo.SelectedIndex > 0)
                {
                    if (!typeColumns.ContainsKey(combo.SelectedIndex - 1))
                    {
                        typeColumns[combo.SelectedIndex - 1] = new List<int>();
                    }
                    typeColumns[combo.SelectedIndex - 1].Add(column);
                }
            }

            string desc = "";
            foreach (var cols in typeColumns)
            {
                // Produces one line per role, e.g. "Contents : 0, 2".
                desc += columnTypes[cols.Key + 1] + " : " + string.Join(", ", cols.Value) + "\n";
            }
            this.TypeDesc.Text = desc.Trim();
            this.BtnOk.IsEnabled = typeColumns.ContainsKey(0);
        }

        private void GridHeader_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = sender as ComboBox;
            if (combo == null) return;
            // Picking the last entry appends the next metadata slot, so a free one always remains;
            // with three entries, choosing "Metadata 1" (index 2) adds "Metadata 2".
            if (combo.SelectedIndex >= columnTypes.Count - 1)
            {
                columnTypes.Add("Metadata " + (columnTypes.Count - 1));
            }
            UpdateTypeColumns();
        }

        private void CBSeparator_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.CBSeparator == null || this.TBCustomSeparator == null) return;
            options.separator = this.CBSeparator.SelectedValue.ToString();
            // An empty selected value stands for the custom choice: the text box is enabled and
            // its text becomes the separator.
            this.TBCustomSeparator.IsEnabled = options.separator.Length == 0;
            if (this.TBCustomSeparator.IsEnabled)
            {
                options.separator = this.TBCustomSeparator.Text;
            }
            // Turns the typed two-character escapes backslash-t, backslash-r and backslash-n into
            // the real control characters.
            switch (options.separator)
            {
                case "\\t": options.separator = "\t"; break;
                case "\\r": options.separator = "\r"; break;
                case "\\n": options.separator = "\n"; break;
            }
            UpdateGrid();
        }

        private void CBEncoding_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.CBEncoding == null) return;
            options.encoding = System.Text.Encoding.Default;
            // An empty value keeps the system default encoding; otherwise the value is used as an
            // encoding name.
            if (this.CBEncoding.SelectedValue.ToString().Length > 0)
            {
                options.encoding = System.Text.Encoding.GetEncoding(this.CBEncoding.SelectedValue.ToString());
            }
            UpdateGrid();
        }

        private void CBExcludeHeader_Click(object sender, RoutedEventArgs e)
        {
            if (this.CBExcludeHeader == null) return;
            options.excludeHeader = this.CBExcludeHeader.IsChecked.Value;
            UpdateGrid();
        }

        private void TBCustomSeparator_LostFocus(object sender, RoutedEventArgs e)
        {
            // Applies the custom separator when the box loses focus, with the same escape
            // conversion as the combo handler.
            options.separator = this.TBCustomSeparator.Text;
            switch (options.separator)
            {
                case "\\t": options.separator = "\t"; break;
                case "\\r": options.separator = "\r"; break;
                case "\\n": options.separator = "\n"; break;
            }
            UpdateGrid();
        }

        private void GridPreview_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void GridPreview_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves typeColumns null, while OK keeps the mapping and options built so far.
            typeColumns = null;
            Close();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
