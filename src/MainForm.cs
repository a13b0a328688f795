/*
 * Opening a file clears the list and runs Player.Open on a background thread, which reports each
 * found stream and the scan's progress back to the window through BeginInvoke. Stop sets the
 * Ripper's StopProcessNow flag, and the two check boxes set its search options. Each row keeps its
 * Entry in the item's Tag, so Play decodes that entry, wraps the samples as an in-memory WAV and
 * plays it after stopping the sound before. The Open button stays disabled until the scan ends, so
 * this window starts one scan at a time.
 */
using System;
using System.IO;
using System.Media;
using System.Threading;
using System.Windows.Forms;

namespace TestPlayer
{
	/// <summary>
	/// The main window: opens a file, lists the streams found in it and plays the chosen one.
	/// </summary>
	class MainForm : Form
	{
		/// <summary>
		/// One Ripper serves every scan, so the check boxes' settings stay set for later scans.
		/// </summary>
		Ripper ripper = new Ripper();
		/// <summary>
		/// Null until the first Play; it is kept so that the next Play or Stop playing can stop
		/// what is sounding.
		/// </summary>
		SoundPlayer soundPlayer;

		Button openButton = new Button { Text = "Open...", AutoSize = true };
		Button stopButton = new Button { Text = "Stop", AutoSize = true, Enabled = false };
		Button playButton = new Button { Text = "Play", AutoSize = true };
		Button stopPlayingButton = new Button { Text = "Stop playing", AutoSize = true };
		CheckBox interleaveCheckBox = new CheckBox { Text = "Search interleaved streams without header", AutoSize = true };
		CheckBox emptyBufferCheckBox = new CheckBox { Text = "End CD-XA streams at an empty buffer", AutoSize = true };
		ListView streamList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
		ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Bottom, Maximum = 100 };

		public MainForm()
		{
			Text = "TestPlayer";
			Width = 760;
			Height = 480;

			streamList.Columns.Add("Name", 240);
			streamList.Columns.Add("Type", 150);
			streamList.Columns.Add("Channels", 70);
			streamList.Columns.Add("Sample rate", 90);
			streamList.Columns.Add("Samples", 100);

			FlowLayoutPanel commands = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
			commands.Controls.AddRange(new Control[] { openButton, stopButton, playButton, stopPlayingButton, interleaveCheckBox, emptyBufferCheckBox });
			Controls.Add(streamList);
			Controls.Add(progressBar);
			Controls.Add(commands);

			openButton.Click += OpenFile;
			stopButton.Click += (sender, e) => ripper.StopProcessNow = true;
			playButton.Click += Play;
			streamList.DoubleClick += Play;
			stopPlayingButton.Click += (sender, e) => soundPlayer?.Stop();
			interleaveCheckBox.CheckedChanged += (sender, e) => ripper.CheckForInterleave = interleaveCheckBox.Checked;
			emptyBufferCheckBox.CheckedChanged += (sender, e) => ripper.XASearchEmptyBuffer = emptyBufferCheckBox.Checked;
		}

		void OpenFile(object sender, EventArgs e)
		{
			string path;
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				if (dialog.ShowDialog(this) != DialogResult.OK)
					return;
				path = dialog.FileName;
			}

			streamList.Items.Clear();
			progressBar.Value = 0;
			openButton.Enabled = false;
			stopButton.Enabled = true;
			// The scan runs beside the window, so that it stays responsive and Stop reaches it.
			Thread scan = new Thread(() =>
			{
				try
				{
					// Progress is shown in percent: a value of 30 out of a max of 120 gives 25. A
					// max of 0 shows 0, and Math.Min caps the result at 100, the bar's Maximum.
					Player.Open(path, ripper, entry => BeginInvoke((Action)(() => AddEntry(entry))),
						(value, max) => BeginInvoke((Action)(() => progressBar.Value = max > 0 ? (int)Math.Min(100, value * 100 / max) : 0)));
				}
				catch (Exception ex)
				{
					// A scan error is shown on the window's thread, and the buttons below are
					// restored either way.
					BeginInvoke((Action)(() => MessageBox.Show(this, ex.Message)));
				}
				BeginInvoke((Action)(() =>
				{
					openButton.Enabled = true;
					stopButton.Enabled = false;
				}));
			});
			// A background thread doesn't keep the process alive once the window closes.
			scan.IsBackground = true;
			scan.Start();
		}

		void AddEntry(Entry entry)
		{
			ADPCMFile file = entry.ADPCMFile;
			// A stream without a name of its own shows its source file's name.
			ListViewItem item = new ListViewItem(string.IsNullOrEmpty(file.FileName) ? Path.GetFileName(file.SourcePath) : file.FileName);
			item.SubItems.Add(file.ADPCMType.ToString());
			item.SubItems.Add(file.NbOfChannels.ToString());
			item.SubItems.Add(file.SampleRate.ToString());
			item.SubItems.Add(file.TotalSamples.ToString());
			// Play reads the Entry back from this Tag.
			item.Tag = entry;
			streamList.Items.Add(item);
		}

		void Play(object sender, EventArgs e)
		{
			if (streamList.SelectedItems.Count == 0)
				return;
			Entry entry = (Entry)streamList.SelectedItems[0].Tag;
			try
			{
				// The whole stream is decoded on the window's thread before playback starts. If
				// decoding throws, the sound already playing goes on.
				short[] samples = Player.Decode(entry);
				soundPlayer?.Stop();
				// NbOfChannels goes into the WAV header unchanged, while Decode adds right-channel
				// samples only when there are two channels.
				soundPlayer = new SoundPlayer(Player.Wave(samples, (int)entry.ADPCMFile.NbOfChannels, entry.ADPCMFile.SampleRate));
				soundPlayer.Play();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message);
			}
		}
	}
}
