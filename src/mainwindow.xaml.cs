/*
 * Main window that runs model training in an external program and then shows the trained model's
 * results. CallProcess starts the program under the core folder and streams its output into the
 * log box. While it streams, it parses perplexity and topic counts into curTmt. After a run that
 * exits with code 0, the model is saved and reloaded through LoadTmt. UpdateResult then fills the
 * topic-word grid, the document list and viewer, the parameter charts and the perplexity chart.
 * The fields curTmt, curProcess, selectedDoc and maxWordsShowNum are shared by all these handlers,
 * and UI changes from worker threads go through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using Microsoft.Win32;


namespace tomoto {
	/// <summary>
	/// MainWindow.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class MainWindow : Window {
		/// <summary>
		/// The log box keeps only the last 8192 characters. For example, 8200 characters after
		/// appending a line drops the first 8.
		/// </summary>
		const int MAX_LOG_LEN = 8192;
		NewDlg newDlg = new NewDlg();
		/// <summary>
		/// The model shown in every tab. MenuNew replaces it, and LoadTmt replaces it again from a
		/// worker thread.
		/// </summary>
		TomotoFile curTmt;
		ObservableCollection<TopicRow> topicRows = new ObservableCollection<TopicRow>();

		/// <summary>
		/// The second Y axis of the perplexity chart, taken out in the constructor so UpdateResult
		/// can add it back only when topic counts exist.
		/// </summary>
		LiveCharts.Wpf.Axis topicAxis;
		Process curProcess;

		public MainWindow() {
			InitializeComponent();
			App.monitor.TrackScreenView("MainWindow");
			Title = Title + " v" + App.getRunningVersion().ToString().Substring(0, 3);
			topicAxis = ChartPerp.AxisY[1];
			ChartPerp.AxisY.RemoveAt(1);
		}

		/// <summary>
		/// Starts the core binary with the given arguments and redirected output, and clears and
		/// shows the log. A stdout line like "(12) Perp : 345.6" sets the progress bar to 12 and
		/// appends (12, 345.6) to perpList.
		/// </summary>
		private Process CallProcess(string args, EventHandler onExited = null) {
			Process proc = new Process();
			var procInfo = new ProcessStartInfo {
				WindowStyle = ProcessWindowStyle.Normal,
				FileName = "core/" + tomoto.PlatformCheck.GetBinPath(),
				Arguments = args,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true,
				WorkingDirectory = Environment.CurrentDirectory + "/core"
			};
			proc.StartInfo = procInfo;
			proc.EnableRaisingEvents = true;
			if (onExited != null) proc.Exited += onExited;
			TBLog.Text = "";
			TBLog.Visibility = Visibility.Visible;
			ChartPerp.Visibility = Visibility.Hidden;

			proc.OutputDataReceived += (sender, e) => {
				
				// A null Data marks the end of the stream and adds nothing.
				if (e.Data == null) return;
				// These handlers run on a reader thread, so control and curTmt updates are
				// marshalled to the UI thread.
				Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { 
					Match m;
					if ((m = Regex.Match(e.Data, @"^\(([0-9]+)\) *Perp *: *([-+eE.0-9]*)")).Success) {
						var iter = Int32.Parse(m.Groups[1].Value);
						// InvariantCulture makes "." the decimal point whatever the user's locale
						// is.
						var perp = Double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
						PrgProc.Value = iter;
						curTmt.perpList.Add(new KeyValuePair<int, float>(iter, (float)perp));
					} else if ((m = Regex.Match(e.Data, @"Topics *: *([0-9]+)")).Success) {
						// A "Topics : n" line is stored only while there are fewer topic counts
						// than perplexities, so each perplexity entry gets at most one count.
						if (curTmt.numTopicList.Count < curTmt.perpList.Count) {
							curTmt.numTopicList.Add(Int32.Parse(m.Groups[1].Value));
						}
					}
					String str = TBLog.Text + e.Data + "\n";
					if (str.Length > MAX_LOG_LEN) str = str.Substring(str.Length - MAX_LOG_LEN);
					TBLog.Text = str; TBLog.CaretIndex = str.Length; TBLog.ScrollToEnd();
				}));
			};
			proc.ErrorDataReceived += (sender, e) => {
				if (e.Data == null) return;
				Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
					String str = TBLog.Text + e.Data + "\n";
					if (str.Length > MAX_LOG_LEN) str = str.Substring(str.Length - MAX_LOG_LEN);
					TBLog.Text = str; TBLog.CaretIndex = str.Length; TBLog.ScrollToEnd();
				}));
			};
			// Asynchronous line reading can begin only after Start, and no data events fire before
			// it.
			proc.Start();
			proc.BeginOutputReadLine();
			proc.BeginErrorReadLine();
			return proc;
		}

		/// <summary>
		/// Shows the progress bar and status text, runs work on the thread pool, then resets the
		/// UI. Any exception becomes a message box. afterFinish runs after that reset, and only if
		/// work threw nothing. The int that work returns is ignored.
		/// </summary>
		private async void StartLongWork(string statusMsg, Func<int> work, Action afterFinish = null) {
			Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
				PrgProc.Visibility = Visibility.Visible;
				PrgProc.Value = 0.001;
				TBStatusMsg.Text = statusMsg;
			}));
			Exception error = null;
			try {
				await Task<int>.Factory.StartNew(work);
			} catch (Exception e) {
				// A file that cannot be read or parsed is reported, and nothing after it runs.
				error = e;
			}
			Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
				PrgProc.Visibility = Visibility.Hidden;
				PrgProc.Value = 0;
				TBStatusMsg.Text = "Ready";
				if (error != null) MessageBox.Show(this, error.Message);
			}));
			if (error == null && afterFinish != null) afterFinish();
		}

		/// <summary>
		/// Runs a training process and tracks it in curProcess so the Stop button can kill it. The
		/// success callback runs only when the exit code is 0.
		/// </summary>
		private void StartTraining(string args, Func<int> success=null) {
			BtnStopProc.Visibility = Visibility.Visible;
			PrgProc.Visibility = Visibility.Visible;
			PrgProc.Value = 0.001;
			TBStatusMsg.Text = "Training...";
			curProcess = CallProcess(args, (sender, e) => {
				// Exited is raised off the UI thread, so the success callback runs there. It may
				// start LoadTmt, which does its own dispatching. The process is taken from the sender,
				// since it may exit before CallProcess returns and curProcess is set.
				if (((Process)sender).ExitCode == 0) {
					success?.Invoke();
				}
				Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
					BtnStopProc.Visibility = Visibility.Hidden;
					PrgProc.Visibility = Visibility.Hidden;
					PrgProc.Value = 0;
					TBStatusMsg.Text = "Ready";
					if (((Process)sender).ExitCode == 0) {
						// After a clean exit the log is hidden. Any nonzero exit, including a kill
						// from Stop, leaves the log visible with a cancel marker.
						TBLog.Visibility = Visibility.Hidden;
					} else {
						TBLog.Text += "\n= Canceled =\n";
                    }
					curProcess = null;
				}));
			});
		}

		/// <summary>
		/// Does nothing when no training runs. Otherwise it stops reading output and kills the
		/// process. StartTraining's exit handler then resets the UI and clears curProcess.
		/// </summary>
		private void CloseProcess() {
			if (curProcess == null) return;

			curProcess.CancelOutputRead();
			curProcess.CancelErrorRead();
			curProcess.Kill();
		}


		/// <summary>
		/// Rejects typed text that contains anything other than digits, '-' or '.'. It checks
		/// characters only, not their order, so "1-2" is accepted.
		/// </summary>
		private void NumberValidationTextBox(object sender, TextCompositionEventArgs e) {
			Regex regex = new Regex("[^-0-9.]+");
			e.Handled = regex.IsMatch(e.Text);
		}

		/// <summary>
		/// Builds a line such as "Num. of Docs : 100,  k : 20" from the model's parameter pairs.
		/// </summary>
		private void UpdateModelLabel() {
			StModelType.Content = curTmt.modelType;
			StModelParams.Text = "Num. of Docs : " + curTmt.numDocs;
			foreach (var kv in curTmt.modelParams) {
				StModelParams.Text += ",  " + kv.Key + " : " + kv.Value;
			}
		}

		/// <summary>
		/// Hue is in degrees, and saturation and value run from 0 to 1. For hue 90, sat 0.3 and
		/// value 1: hi is 1 and f is 0.5, giving v=255, p=178 and q=217, so the color is
		/// (217,255,178). Convert.ToByte throws for channel results outside 0..255.
		/// </summary>
		public static Color ColorFromHSV(double hue, double saturation, double value) {
			int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
			double f = hue / 60 - Math.Floor(hue / 60);

			value = value * 255;
			byte v = Convert.ToByte(value);
			byte p = Convert.ToByte(value * (1 - saturation));
			byte q = Convert.ToByte(value * (1 - f * saturation));
			byte t = Convert.ToByte(value * (1 - (1 - f) * saturation));

			if (hi == 0)
				return Color.FromArgb(255, v, t, p);
			else if (hi == 1)
				return Color.FromArgb(255, q, v, p);
			else if (hi == 2)
				return Color.FromArgb(255, p, v, t);
			else if (hi == 3)
				return Color.FromArgb(255, p, q, v);
			else if (hi == 4)
				return Color.FromArgb(255, t, p, v);
			else
				return Color.FromArgb(255, v, p, q);
		}

		/// <summary>
		/// Gives 24 distinct hues that repeat every 24 topics. For i=19: (19%6)*60=60, plus 30
		/// since 19%12=7, plus 15 since 19%24=19, which gives hue 105.
		/// </summary>
		public static Color GetTopicColor(int i, double sat = 0.3) {
			int hue = (i % 6) * 60;
			if (i % 12 >= 6) hue += 30;
			if (i % 24 >= 12) hue += 15;
			return ColorFromHSV(hue, sat, 1);
        }

		/// <summary>
		/// Each topic gets two resources. "Topic#i" sets the text background of runs in the
		/// document viewer, and "TopicH#i" is the bold, padded header style of the topic-word grid.
		/// Both must exist before those views are built.
		/// </summary>
		void PrepareStyleForTopics(int numTopic) {
			for (int i = 0; i < numTopic; ++i) {
				var style = new Style();
				style.Setters.Add(new Setter(TextElement.BackgroundProperty, 
					new SolidColorBrush(GetTopicColor(i))));
				Resources["Topic#" + i] = style;
				style = new Style();
				style.Setters.Add(new Setter(BackgroundProperty,
					new SolidColorBrush(GetTopicColor(i))));
				style.Setters.Add(new Setter(PaddingProperty, new Thickness(5)));
				style.Setters.Add(new Setter(FontWeightProperty, FontWeights.Bold));
				Resources["TopicH#" + i] = style;
			}
		}

		/// <summary>
		/// Starts with 20 rows and one templated column per topic. Each cell binds to Words[tid] of
		/// its row, showing the word as Key and a bar for Value.
		/// </summary>
		private void UpdateTabTopicWords() {
			TabTopicResult.Visibility = Visibility.Visible;
			topicRows.Clear();
			for (int i = 0; i < 20; ++i) {
				topicRows.Add(new TopicRow(curTmt.result, i));
			}

			// Every bar shares one maximum, the largest value found in the first row.
			double maxVal = 0;
			for (int row = 0; row < topicRows[0].Words.Count; ++row) {
				maxVal = Math.Max(maxVal, topicRows[0].Words[row].Value);
			}

			GridTopicWords.Columns.Clear();
			for (int tid = 0; tid < curTmt.result.topics.Count; ++tid) {
				var bd = new FrameworkElementFactory(typeof(DockPanel));
				bd.SetValue(StyleProperty, FindResource("GTWDock"));
				var pb = new FrameworkElementFactory(typeof(ProgressBar));
				pb.SetValue(DockPanel.DockProperty, Dock.Right);
				pb.SetBinding(ToolTipProperty, new Binding(String.Format("Words[{0}].Value", tid)));
				pb.SetValue(ProgressBar.MaximumProperty, maxVal);
				pb.SetBinding(ProgressBar.ValueProperty, new Binding(String.Format("Words[{0}].Value", tid)) { Mode = BindingMode.OneWay });

				var tb = new FrameworkElementFactory(typeof(TextBlock));
				tb.SetBinding(TextBlock.TextProperty, new Binding(String.Format("Words[{0}].Key", tid)));

				bd.AppendChild(pb);
				bd.AppendChild(tb);
				GridTopicWords.Columns.Add(new DataGridTemplateColumn {
					Header = curTmt.Topics[tid].label,
					CellTemplate = new DataTemplate { 
						VisualTree = bd
					},
					HeaderStyle = (Style)Resources["TopicH#" + tid]
				});
			}
			GridTopicWords.ItemsSource = topicRows;
			GridTopicWords.UpdateLayout();
		}

		/// <summary>
		/// Appends the next 20 rows, continuing the index from the current count. With 20 rows
		/// shown, it adds rows 20 through 39.
		/// </summary>
		private void BtnTopicMoreWords_Click(object sender, RoutedEventArgs e) {
			int id = topicRows.Count;
			for (int i = 0; i < 20; ++i) {
				topicRows.Add(new TopicRow(curTmt.result, i + id));
			}
		}

		private void UpdateTabDocs() {
			TabDocResult.Visibility = Visibility.Visible;
			LBDocResult.ItemsSource = curTmt.result.docs;
			CBDocFilter.ItemsSource = curTmt.result.topics;
		}

		/// <summary>
		/// Divides each metadata key's alpha vector by its own sum and caches the result under
		/// "alphaNorm". For example, [1,3] becomes [0.25,0.75]. A second call returns early.
		/// </summary>
		private void CalcNormalizedParamData() {
			if (curTmt.modelLabelParams.ContainsKey("alphaNorm")) return;
			var result = new Dictionary<string, float[]>();
			foreach (var kv in curTmt.modelLabelParams["alpha"]) {
				result[kv.Key] = kv.Value.Select(t => t / kv.Value.Sum()).ToArray();
            }
			curTmt.modelLabelParams["alphaNorm"] = result;
        }

		private void CBParamType_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// Returns early for calls made before both controls exist, such as during window
			// setup.
			if (CBParamType == null || LBParamResult == null) {
				return;
			}
			if (CBParamType.SelectedIndex < 0) return;
			// Index 0 lists metadata keys sorted by name for the pie chart. Any other index lists
			// topic labels with their index for the bar chart.
			if (CBParamType.SelectedIndex == 0) {
				LBParamResult.ItemsSource = curTmt.modelLabelParams["alpha"].OrderBy(kv => kv.Key);
                PCParamStat.Visibility = Visibility.Visible;
				BCParamStat.Visibility = Visibility.Hidden;
            } else {
				LBParamResult.ItemsSource = curTmt.topicLabels.Select((Key, Index)
					=> new KeyValuePair<string, int>(Key, Index));
				PCParamStat.Visibility = Visibility.Hidden;
				BCParamStat.Visibility = Visibility.Visible;
			}
        }

		private void UpdateTabParams() {
			if (curTmt.modelType != "dmr") {
				TabParamResult.Visibility = Visibility.Hidden;
				return;
			}
			CalcNormalizedParamData();
			TabParamResult.Visibility = Visibility.Visible;
			// Called directly with nulls so the list refreshes for whichever parameter type is
			// already selected.
			CBParamType_SelectionChanged(null, null);
		}

		/// <summary>
		/// In the pie view, the smallest alphas are folded into "etc." while their running sum
		/// stays under sum*0.6*((n+1)/len)^1.7+0.07. Here n counts topics already folded. With 10
		/// values summing to 1, the first cutoff is about 0.082 and the second about 0.109.
		/// </summary>
		private void LBParamResult_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			if (LBParamResult.SelectedIndex < 0) return;
			if (CBParamType.SelectedIndex == 0) {
				var kv = (KeyValuePair<string, float[]>)LBParamResult.SelectedItem;
				MDLabel.Text = "Metadata '" + kv.Key + "'";
				PCParamStat.Series.Clear();
				var sum = kv.Value.Sum();
				var cumSum = 0f;
				var etcTopics = new HashSet<int>();
				foreach (var z in kv.Value.Select((Value, Index) => new { Value, Index}).OrderBy(t => t.Value)) {
					if (cumSum + z.Value >= sum * 0.6f * Math.Pow((float)(etcTopics.Count + 1) / kv.Value.Length, 1.7) + 0.07f) {
						break;
					}
					etcTopics.Add(z.Index);
					cumSum += z.Value;
				}
				// A single folded topic is shown as itself rather than as a one-item "etc." slice.
				if (etcTopics.Count == 1) etcTopics.Clear();

				foreach (var z in kv.Value.Select((Value, Index) => new { Value, Index}).OrderByDescending(t => t.Value)) {
					if (!etcTopics.Contains(z.Index)) {
						PCParamStat.Series.Add(new LiveCharts.Wpf.PieSeries {
							Title = curTmt.Topics[z.Index].label,
							Values = new LiveCharts.ChartValues<double> { z.Value },
							Fill = new SolidColorBrush(GetTopicColor(z.Index, 0.6)),
						});
					}
				}

				if (etcTopics.Count > 0) {
					PCParamStat.Series.Add(new LiveCharts.Wpf.PieSeries {
						Title = "etc.",
						Values = new LiveCharts.ChartValues<double> { cumSum },
						Fill = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0)),
					});
				}

			} else {
				// The bar view plots the chosen topic's normalized alpha for each metadata key.
				// Values and axis labels are both sorted by key, so bars and labels line up.
				var tid = ((KeyValuePair<string, int>)LBParamResult.SelectedItem).Value;
				MDLabel.Text = curTmt.Topics[tid].label;
				BCParamStat.Series.Clear();
				BCParamStat.Series.Add(new LiveCharts.Wpf.ColumnSeries {
					Title = curTmt.Topics[tid].label,
					Values = new LiveCharts.ChartValues<float>(
						curTmt.modelLabelParams["alphaNorm"].OrderBy(kv => kv.Key).Select(kv => kv.Value[tid]).ToArray()
					),
				});
				BCParamStat.AxisX.FirstOrDefault().Labels = curTmt.modelLabelParams["alphaNorm"].OrderBy(kv => kv.Key).Select(kv => kv.Key).ToList();
			}
		}

		private void UpdateResult()
		{
			// Styles are created first because the topic-word grid headers look up "TopicH#"
			// resources.
			PrepareStyleForTopics(curTmt.result.topics.Count);
			UpdateTabTopicWords();
			UpdateTabDocs();
			UpdateTabParams();
			ChartPerp.Visibility = Visibility.Visible;
			ChartPerp.Series.Clear();
			ChartPerp.Series.Add(new LiveCharts.Wpf.LineSeries {
				Title = "Perplexity",
				Values = new LiveCharts.ChartValues<float>(curTmt.perpList.Select(kv => kv.Value)),
				ScalesYAt = 0
			});
			// X labels are the iteration numbers that were recorded with each perplexity.
			ChartPerp.AxisX.First().Labels = curTmt.perpList.Select(kv => kv.Key.ToString()).ToList();
			if (curTmt.numTopicList?.Count > 0)
			{
				// The second axis is added only once, and removed again when a later model has no
				// topic counts.
				if (ChartPerp.AxisY.Count <= 1) ChartPerp.AxisY.Add(topicAxis);
				ChartPerp.Series.Add(new LiveCharts.Wpf.LineSeries
				{
					Title = "Num. of Topics",
					Values = new LiveCharts.ChartValues<int>(curTmt.numTopicList),
					ScalesYAt = 1
				});
			}
			else
			{
				if (ChartPerp.AxisY.Count > 1) ChartPerp.AxisY.RemoveAt(1);
			}
		}

		/// <summary>
		/// Loads the model on a worker thread, updating progress every 20 lines against numDocs+10.
		/// It then generates labels and rebuilds all views on the UI thread.
		/// </summary>
		private void LoadTmt(string path) {
			StartLongWork("Loading '" + path+"'...", () => {
				curTmt = TomotoFile.Load(path, (numLine, tmt) => {
					if (numLine % 20 > 0) return 0;
					this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
						PrgProc.Maximum = tmt.numDocs + 10;
						PrgProc.Value = numLine;
					}));
					return 0;
				});
				curTmt.GenerateAutoLabels();
				this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
					UpdateModelLabel();
					UpdateResult();
				}));
				return 0;
			});
		}

		/// <summary>
		/// Shows the reused New dialog, and a null newArgs means it was cancelled. With
		/// preprocessing items, text is first written to .raw and then .pp, optionally after a
		/// stopword review. Finalize then trains, and on success saves and reloads the model.
		/// </summary>
		private void MenuNew_Click(object sender, RoutedEventArgs e) {
			App.monitor.TrackScreenView("NewDlg");
			newDlg.newArgs = null;
			newDlg.Owner = Window.GetWindow(this);
			newDlg.ShowDialog();
			if (newDlg.newArgs == null) return;
			curTmt = newDlg.tmt;

			var savePath = newDlg.savePath;
			this.Title = "Tomoto - " + savePath;
			var progress = new Func<float, int, int>((proc, total) => {
				Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
					PrgProc.Value = proc;
					PrgProc.Maximum = total;
				}));
				return 0;
			});
			if (newDlg.ppItems != null) {
				Preprocessor pp = null;
				StartLongWork("Preprocessing...", () => {
					pp = Preprocessor.Preprocess(newDlg.ppItems, newDlg.ppLang, savePath + ".raw", newDlg.ppSuggest, progress);
					return 0;
				}, () => {
					if (!newDlg.ppSuggest) {
						pp.WriteToPp(savePath + ".pp");
						curTmt.docsRaw = pp.GetDocs();
						Finalize();
					} else {
						// Stopword candidates go to a dialog, which must open on the UI thread.
						// The refiltered result is what gets written to .pp.
						var stopwords = pp.FindNewStopwords(0.5f);
						Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
							var fsd = new FilterStopwords(stopwords);
							fsd.Owner = Window.GetWindow(this);
							fsd.ShowDialog();
							pp.Refilter(fsd.stopwords);
							pp.WriteToPp(savePath + ".pp");
							curTmt.docsRaw = pp.GetDocs();
							Finalize();
						}));
					}
				});
			} else {
				Finalize();
			}
			
			void Finalize() {
				// numDocs is the number of lines in the input file.
				curTmt.numDocs = File.ReadLines(newDlg.inputPath).Count();
				UpdateModelLabel();
				PrgProc.Maximum = newDlg.totalIter;
				// On a clean exit, parameters are read from the .param file, the model is saved to
				// savePath, and then reloaded from there.
				StartTraining(newDlg.newArgs, () =>
				{
					curTmt.UpdateParamFromResult(savePath + ".param");
					curTmt.Save(savePath);
					LoadTmt(savePath);
					return 0;
				});
			}
		}

		private void MenuOpen_Click(object sender, RoutedEventArgs e) {
			App.monitor.TrackScreenView("OpenDlg");
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Filter = "Tomoto Model (*.tmt)|*.tmt|All Files (*.*)|*.*";
			if (ofd.ShowDialog() == false) return;
			this.Title = "Tomoto - " + ofd.FileName;
			LoadTmt(ofd.FileName);
		}

		private void BtnStopProc_Click(object sender, RoutedEventArgs e) {
			CloseProcess();
		}

		private void MenuExit_Click(object sender, RoutedEventArgs e) {
			Close();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // The reused dialog is flagged and closed along with the main window.
            newDlg.closeFinal = true;
            newDlg.Close();
        }

		TomotoFile.ModelResult.Doc selectedDoc;
		/// <summary>
		/// How many of selectedDoc's words the viewer has already rendered, so "More" knows where
		/// to continue.
		/// </summary>
		int maxWordsShowNum;

		/// <summary>
		/// One slice per topic, sorted by count from largest to smallest, using stronger colors
		/// (saturation 0.6) than the text backgrounds.
		/// </summary>
		private void UpdateDocStat() {
			PCDocStat.Series.Clear();
			var topicCount = selectedDoc.topicCount.ToList();
			topicCount.Sort((pair1, pair2) => -pair1.Value.CompareTo(pair2.Value));
			foreach (var kv in topicCount) {
				PCDocStat.Series.Add(new LiveCharts.Wpf.PieSeries {
					Title = curTmt.Topics[kv.Key].label,
					Values = new LiveCharts.ChartValues<double> { kv.Value },
					Fill = new SolidColorBrush(GetTopicColor(kv.Key, 0.6)),
				});
			}
		}


		/// <summary>
		/// Without raw text, word forms are joined by spaces. With raw text, prev marks how far the
		/// text has been emitted: plain gaps go out unstyled and word spans go out styled. In "Hi,
		/// cats run" with words at (4,4) and (9,3), it emits "Hi, ", then styled "cats", then " ",
		/// then styled "run".
		/// </summary>
		private void ShowDocContMore(int num) {
			if (selectedDoc.rawText == null) {
				foreach (var w in selectedDoc.words.Skip(maxWordsShowNum).Take(num)) {
					RBDocViewP.Inlines.Add(new Run(w.form) { Style = (Style)Resources["Topic#" + w.topic], ToolTip = curTmt.Topics[w.topic].label });
					RBDocViewP.Inlines.Add(new Run(" "));
				}
			} else {
				string rt = selectedDoc.rawText;
				int prev = 0;
				// Resumes right after the text already shown, so text between batches is not
				// repeated.
				if (maxWordsShowNum > 0) prev = selectedDoc.words.Take(maxWordsShowNum).Max(w => Math.Min(w.start + w.length, rt.Length));
				foreach (var w in selectedDoc.words.Skip(maxWordsShowNum).Take(num)) {
					// Words that start at or past the end of the raw text are appended as word
					// forms, after any remaining text has been flushed.
					if (w.start >= rt.Length) {
						if (prev < w.start && prev < rt.Length) {
							RBDocViewP.Inlines.Add(new Run(rt.Substring(prev)));
						}
						RBDocViewP.Inlines.Add(new Run(w.form) { Style = (Style)Resources["Topic#" + w.topic], ToolTip = curTmt.Topics[w.topic].label });
						RBDocViewP.Inlines.Add(new Run(" "));
						prev = rt.Length;
					} else {
						if (prev < w.start) {
							RBDocViewP.Inlines.Add(new Run(rt.Substring(prev, w.start - prev)));
						}
						// If words overlap, the slice starts at prev and ends with the word, so text is never
						// shown twice and prev never moves back.
						var from = w.start > prev ? w.start : prev;
						var r = new Run(rt.Substring(from, Math.Max(w.start + w.length - from, 0))) { Style = (Style)Resources["Topic#" + w.topic], ToolTip = curTmt.Topics[w.topic].label };
						RBDocViewP.Inlines.Add(r);
						prev = Math.Max(prev, w.start + w.length);
					}
				}
				// In the batch that reaches the last word, whatever text follows the last word
				// span is appended.
				if (maxWordsShowNum + num >= selectedDoc.words.Count) {
					RBDocViewP.Inlines.Add(new Run(rt.Substring(prev)));
				}
			}
			this.maxWordsShowNum += num;
			BtnDocViewMore.Visibility = (this.selectedDoc.words.Count > this.maxWordsShowNum ? Visibility.Visible : Visibility.Collapsed);
		}

		private void BtnDocViewMore_Click(object sender, RoutedEventArgs e) {
			ShowDocContMore(300);
		}

		private void UpdateDocCont() {
			RBDocView.Visibility = Visibility.Collapsed;
			RBDocViewP.Inlines.Clear();
			maxWordsShowNum = 0;
			// A document opens with 200 words, and each "More" click adds 300.
			ShowDocContMore(200);
			RBDocView.Visibility = Visibility.Visible;
		}

		private void LBDocResult_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			if (LBDocResult.SelectedIndex < 0) return;

			selectedDoc = LBDocResult.SelectedItem as TomotoFile.ModelResult.Doc;
			DocLabel.Text = selectedDoc.label;
			string mdString = "";
			// Null metadata shows nothing. Otherwise each value becomes a line such as "Metadata 1
			// : x".
			foreach (var item in (selectedDoc.metadata ?? new string[0]).Select((Value, Index) => new { Value, Index })) {
				mdString += "Metadata " + (item.Index + 1) + " : " + item.Value + "\n";
            }
			DocMDs.Text = mdString.Trim();

			// View mode 0 draws the topic pie and mode 1 renders the text.
			switch (DocViewMode.SelectedIndex) {
				case 0:	UpdateDocStat(); break;
				case 1: UpdateDocCont(); break;
			}
		}

		private void DocViewMode_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// Switching view mode re-renders the selected document through the same path.
			LBDocResult_SelectionChanged(sender, e);
		}


		private void RBDocView_ToolTipOpening(object sender, ToolTipEventArgs e) {

		}

        private void RBDocView_MouseMove(object sender, MouseEventArgs e) {
            // Copies the tooltip of the run under the mouse onto the whole box. Runs without a
            // tooltip, such as plain gaps, turn the tooltip off.
            var pos = RBDocView.GetPositionFromPoint(e.GetPosition(RBDocView), true);
			var run = pos.Parent as Run;
			if (run == null) return;
			string str = run.ToolTip as string;
			RBDocView.ToolTip = str;
			ToolTipService.SetIsEnabled(RBDocView, str != null && str.Length > 0);
		}

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
			// Limits the document list to 40% of the window width.
			LBDocResult.MaxWidth = e.NewSize.Width * 0.4;
        }

		/// <summary>
		/// Keeps documents whose count for the chosen topic is at least threshold times their word
		/// count. For example, 0.25 on a 40-word document needs 10 words of that topic. The
		/// filter's item index is used as the topic id, and unparsable text leaves the list
		/// unchanged.
		/// </summary>
		private void UpdateDocResultFilter() {
			var id = CBDocFilter.SelectedIndex;
			if (id < 0) return;
			float threshold;
			if (!Single.TryParse(TBDocFilterValue.Text, out threshold)) return;
			LBDocResult.ItemsSource = curTmt.result.docs.Where((d) => (d.topicCount.ContainsKey(id) ? d.topicCount[id] : 0) >= threshold * d.words.Count);
		}

		private void TBDocFilterValue_TextChanged(object sender, TextChangedEventArgs e) {

		}

		private void CBDocFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) {

		}

		private void BtnDocFilter_Click(object sender, RoutedEventArgs e) {
			UpdateDocResultFilter();
		}

		private void TBDocFilterValue_KeyUp(object sender, KeyEventArgs e) {
			// Only the Enter key applies the filter.
			if (e.Key != Key.Return) return;
			UpdateDocResultFilter();
			e.Handled = true;
		}

		private void RdPp_Checked(object sender, RoutedEventArgs e) {

		}

		private void RdRaw_Checked(object sender, RoutedEventArgs e) {

		}

		private void BtnRaw_Click(object sender, RoutedEventArgs e) {

		}

		private void BtnPpFind_Click(object sender, RoutedEventArgs e) {

		}

        private void MenuAbout_Click(object sender, RoutedEventArgs e) {
			// Opens the about page with the system's default handler.
			Process.Start(new ProcessStartInfo("http://fenrono.tistory.com/602"));
        }
    }
}
