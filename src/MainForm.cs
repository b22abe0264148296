/*
 * Windows Forms front end for a RadioEngine that plays the stream at a URL. Play runs LoadStream
 * on a BackgroundWorker with the saved URL and the trackbar volume. When that finishes, the GUI
 * switches to the playing state and _playStopStrategy makes the same button call Stop next time.
 * Engine events are marshalled to the UI thread through the SynchronizationContext captured in the
 * constructor. The URL box is bound to the user setting Url, which is saved when the form closes,
 * just before the engine is disposed.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Un4seen.Bass.AddOn.Tags;
using SharpRadio.Properties;
using SharpRadioEngine;

namespace SharpRadio
{
    public class MainForm : Form
    {
        private System.ComponentModel.IContainer components;
        private TextBox Url_Text;
        private Label label1;
        private Button Play_Button;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private PictureBox Visualization_Picture;
        private NotifyIcon notifyIcon1;
        private TrackBar Volume_Trackbar;
        private System.ComponentModel.BackgroundWorker StreamLoader_Worker;
        private ToolStripProgressBar toolStripProgressBar1;
        private ErrorProvider errorProvider1;
        private CheckBox Record_Check;
        private Label Tags_Label;
        private Label Info_Label;
        private CheckBox Mute_Check;

        /// <summary>
        /// Created in InitEngine with the form's window handle, and disposed in
        /// MainForm_FormClosing.
        /// </summary>
        private RadioEngine _engine;
        private SynchronizationContext _syncContext;
        /// <summary>
        /// Holds whichever of Play or Stop the button should run next: it starts as Play, and
        /// AdjustGui swaps it.
        /// </summary>
        private Action _playStopStrategy;

        // Settings
        private readonly Settings _settings = Settings.Default;

        public MainForm()
        {
            InitializeComponent();
            _playStopStrategy = Play;
            // Must come before InitEngine, because engine handlers post through _syncContext. It
            // runs after InitializeComponent, on the constructing thread.
            InitSyncContext();
            InitEngine();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            label1 = new Label();
            Url_Text = new TextBox();
            statusStrip1 = new StatusStrip();
            toolStripStatusLabel1 = new ToolStripStatusLabel();
            toolStripProgressBar1 = new ToolStripProgressBar();
            notifyIcon1 = new NotifyIcon(components);
            Volume_Trackbar = new TrackBar();
            Visualization_Picture = new PictureBox();
            Play_Button = new Button();
            StreamLoader_Worker = new System.ComponentModel.BackgroundWorker();
            errorProvider1 = new ErrorProvider(components);
            Record_Check = new CheckBox();
            Tags_Label = new Label();
            Info_Label = new Label();
            Mute_Check = new CheckBox();
            statusStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize) Volume_Trackbar).BeginInit();
            ((System.ComponentModel.ISupportInitialize) Visualization_Picture).BeginInit();
            ((System.ComponentModel.ISupportInitialize) errorProvider1).BeginInit();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(7, 15);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(29, 13);
            label1.TabIndex = 1;
            label1.Text = "URL";
            // 
            // Url_Text
            // 
            Url_Text.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Url_Text.DataBindings.Add(new Binding("Text", Settings.Default, "Url", true, DataSourceUpdateMode.OnPropertyChanged));
            Url_Text.Location = new System.Drawing.Point(36, 12);
            Url_Text.Name = "Url_Text";
            Url_Text.Size = new System.Drawing.Size(206, 20);
            Url_Text.TabIndex = 0;
            Url_Text.Text = Settings.Default.Url;
            // 
            // statusStrip1
            // 
            statusStrip1.Items.AddRange(new ToolStripItem[] { toolStripStatusLabel1, toolStripProgressBar1 });
            statusStrip1.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
            statusStrip1.Location = new System.Drawing.Point(0, 195);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new System.Drawing.Size(272, 22);
            statusStrip1.TabIndex = 3;
            statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            toolStripStatusLabel1.Size = new System.Drawing.Size(26, 17);
            toolStripStatusLabel1.Text = "Idle";
            // 
            // toolStripProgressBar1
            // 
            toolStripProgressBar1.Alignment = ToolStripItemAlignment.Right;
            toolStripProgressBar1.Name = "toolStripProgressBar1";
            toolStripProgressBar1.Size = new System.Drawing.Size(100, 16);
            // 
            // notifyIcon1
            // 
            notifyIcon1.Text = "notifyIcon1";
            notifyIcon1.Visible = true;
            // 
            // Volume_Trackbar
            // 
            Volume_Trackbar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Volume_Trackbar.Location = new System.Drawing.Point(147, 50);
            Volume_Trackbar.Maximum = 100;
            Volume_Trackbar.Name = "Volume_Trackbar";
            Volume_Trackbar.Size = new System.Drawing.Size(74, 45);
            Volume_Trackbar.TabIndex = 6;
            Volume_Trackbar.TickStyle = TickStyle.None;
            Volume_Trackbar.Value = 50;
            Volume_Trackbar.Scroll += Volume_Scroll;
            // 
            // Visualization_Picture
            // 
            Visualization_Picture.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Visualization_Picture.Enabled = false;
            Visualization_Picture.Image = Resources.NotesFly;
            Visualization_Picture.Location = new System.Drawing.Point(0, 161);
            Visualization_Picture.Name = "Visualization_Picture";
            Visualization_Picture.Size = new System.Drawing.Size(272, 36);
            Visualization_Picture.SizeMode = PictureBoxSizeMode.StretchImage;
            Visualization_Picture.TabIndex = 5;
            Visualization_Picture.TabStop = false;
            // 
            // Play_Button
            // 
            Play_Button.Image = Resources.Play;
            Play_Button.Location = new System.Drawing.Point(10, 38);
            Play_Button.Name = "Play_Button";
            Play_Button.Size = new System.Drawing.Size(61, 57);
            Play_Button.TabIndex = 0;
            Play_Button.UseVisualStyleBackColor = true;
            Play_Button.Click += Play_Button_Click;
            // 
            // StreamLoader_Worker
            // 
            StreamLoader_Worker.WorkerReportsProgress = true;
            StreamLoader_Worker.WorkerSupportsCancellation = true;
            StreamLoader_Worker.DoWork += StreamLoader_Worker_DoWork;
            StreamLoader_Worker.RunWorkerCompleted += StreamLoader_Worker_RunWorkerCompleted;
            // 
            // errorProvider1
            // 
            errorProvider1.ContainerControl = this;
            // 
            // Record_Check
            // 
            Record_Check.Appearance = Appearance.Button;
            Record_Check.Enabled = false;
            Record_Check.Image = Resources.Record;
            Record_Check.Location = new System.Drawing.Point(77, 38);
            Record_Check.Name = "Record_Check";
            Record_Check.Size = new System.Drawing.Size(64, 57);
            Record_Check.TabIndex = 8;
            Record_Check.UseVisualStyleBackColor = true;
            Record_Check.CheckedChanged += Record_Check_Changed;
            // 
            // Tags_Label
            // 
            Tags_Label.AutoSize = true;
            Tags_Label.Location = new System.Drawing.Point(12, 108);
            Tags_Label.Name = "Tags_Label";
            Tags_Label.Size = new System.Drawing.Size(59, 13);
            Tags_Label.TabIndex = 9;
            Tags_Label.Text = "Artist - Title";
            // 
            // Info_Label
            // 
            Info_Label.AutoSize = true;
            Info_Label.Location = new System.Drawing.Point(12, 135);
            Info_Label.Name = "Info_Label";
            Info_Label.Size = new System.Drawing.Size(25, 13);
            Info_Label.TabIndex = 10;
            Info_Label.Text = "Info";
            // 
            // Mute_Check
            // 
            Mute_Check.Appearance = Appearance.Button;
            Mute_Check.AutoSize = true;
            Mute_Check.Image = Resources.Mute;
            Mute_Check.Location = new System.Drawing.Point(214, 50);
            Mute_Check.Name = "Mute_Check";
            Mute_Check.Size = new System.Drawing.Size(28, 28);
            Mute_Check.TabIndex = 11;
            Mute_Check.UseVisualStyleBackColor = true;
            Mute_Check.CheckedChanged += Mute_Check_CheckedChanged;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(272, 217);
            Controls.Add(Mute_Check);
            Controls.Add(Info_Label);
            Controls.Add(Tags_Label);
            Controls.Add(Record_Check);
            Controls.Add(Volume_Trackbar);
            Controls.Add(Visualization_Picture);
            Controls.Add(statusStrip1);
            Controls.Add(Play_Button);
            Controls.Add(label1);
            Controls.Add(Url_Text);
            Icon = (System.Drawing.Icon) resources.GetObject("$this.Icon");
            MinimumSize = new System.Drawing.Size(288, 255);
            Name = "MainForm";
            Text = "Sharp Radio";
            FormClosing += MainForm_FormClosing;
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize) Volume_Trackbar).EndInit();
            ((System.ComponentModel.ISupportInitialize) Visualization_Picture).EndInit();
            ((System.ComponentModel.ISupportInitialize) errorProvider1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }


        ////////////////////////////
        // Message queue handling 
        ////////////////////////////

        private void InitSyncContext()
        {
            _syncContext = SynchronizationContext.Current;
        }

        private void BeginInvokeViaSyncContext(Action guiAction)
        {
            // Post queues the action without waiting. The IsDisposed check drops actions that
            // reach the queue after the form has been closed.
            _syncContext.Post(delegate
                              {
                                  if (IsDisposed == false)
                                      guiAction();
                              },
                              null);
        }

        private void InvokeViaSyncContext(Action guiAction)
        { 
            // Send blocks the calling thread until the action has run on the UI thread, so callers
            // can read control values afterwards.
            _syncContext.Send(delegate
                              {
                                  if (IsDisposed == false)
                                      guiAction();
                              },
                              null);
        }

        
        ////////////////
        // Radio Engine 
        ////////////////

        private void InitEngine()
        {
            _engine = new RadioEngine(this.Handle);

            _engine.Error += Engine_Error;
            _engine.Warning += Engine_Warning;
            _engine.MessageReceived += Engine_MessageReceived;
            _engine.BufferProgressUpdate += Engine_BufferProgressUpdate;
            _engine.TagsUpdated += Engine_TagsUpdated;
            _engine.StreamEnded += Engine_StreamEnded;
       }

        private void Engine_StreamEnded()
        {
            // Runs Stop synchronously, so the engine's thread waits until the stream is stopped
            // and the GUI is reset.
            InvokeViaSyncContext(Stop);
        }

        private void Engine_Error(string error)
        {
            BeginInvokeViaSyncContext(() => MessageBox.Show(error, @"Error"));
        }

        private void Engine_Warning(string warning)
        {
            // Passing the text as an argument to "{0}" stops braces in the warning from being read
            // as format items.
            BeginInvokeViaSyncContext(() => SetError("{0}", warning));
        }

        private void Engine_MessageReceived(string msg)
        {
            BeginInvokeViaSyncContext(() => Info_Label.Text = msg);
        }

        private void Engine_BufferProgressUpdate(float bufferFillPercent)
        {
            BeginInvokeViaSyncContext(() =>
                                      {
                                          // The cast truncates while F0 rounds, so 73.6 shows 73
                                          // on the bar and "74%" in the status text.
                                          toolStripProgressBar1.Value = (int) bufferFillPercent;
                                          SetStatus(string.Format("Buffering... {0:F0}%", bufferFillPercent));
                                      });            
        }

        private void Engine_TagsUpdated(TAG_INFO tagInfo)
        {
            BeginInvokeViaSyncContext(() => Tags_Label.Text
                                            = string.Format("{0} - {1}", tagInfo.artist, tagInfo.title));
        }

        
        ////////////////////////////
        // Play/stop initialization
        ////////////////////////////

        private void Play_Button_Click(object sender, EventArgs e)
        {
            _playStopStrategy();
        }

        private void Play()
        {
            DisplayLoadingGui();
            // The button is disabled first, so a second click cannot start the worker while it is
            // still busy.
            StreamLoader_Worker.RunWorkerAsync();
        }

        // Show loading state while the stream is loaded
        private void DisplayLoadingGui()
        {
            SetStatus("Loading stream...");
            Play_Button.Enabled = false;
        }

        private void StreamLoader_Worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Runs on a worker thread. Volume therefore reads the trackbar through
            // InvokeViaSyncContext, and any exception from LoadStream reaches the completion
            // handler as e.Error.
            LoadStream();
        }

        private void StreamLoader_Worker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // On failure, the strategy stays Play and only the button is re-enabled, so the
                // user can retry.
                SetError("{0}", e.Error.ToString());
                Play_Button.Enabled = true;
                return;
            }
            
            AdjustGui(playing: true);
        }
        
        internal void AdjustGui(bool playing)
        {
            // Toggles the meaning of the single Play/Stop button to match the new state.
            _playStopStrategy = playing ? (Action) Stop : Play;
            Play_Button.Image = playing ? Resources.Stop : Resources.Play;
            Play_Button.Enabled = true;

            Record_Check.Enabled = playing;
            Visualization_Picture.Enabled = playing;
            SetStatus(playing ? "Playing..." : "Stopped");

            // Do not start capturing on next play automatically
            if (playing == false)
                Record_Check.Checked = false;
        }

        
        //////////////////////////
        // Stop/close stream logic
        //////////////////////////

        private void Stop()
        {
            StopStream();
            // AdjustGui(false) unchecks Record_Check. That raises Record_Check_Changed, which
            // calls StopCapturing after the stream has already been stopped.
            AdjustGui(playing: false);
        }


        private void Record_Check_Changed(object sender, EventArgs e)
        {
            // Fires both on user clicks and on programmatic changes, such as the uncheck in
            // AdjustGui.
            if (Record_Check.Checked)
            {
                StartCapturing();
                return;
            }

            StopCapturing();
        }

       
        //////////////
        // Thin wraps 
        //////////////

        private void LoadStream()
        {
            _engine.LoadStream(_settings.Url, Volume);
        } 
        
        private void StopStream()
        {
            _engine.StopStream();
        }

        private void StartCapturing()
        {
            _engine.StartCapture();
        }

        private void StopCapturing()
        {
            _engine.StopCapture();
        }

        //////////////////
        // GUI accessories 
        //////////////////

        private void SetStatus(string status, params object[] args)
        {
            toolStripStatusLabel1.Text = string.Format(status, args);
        }

        private void SetError(string error, params object[] args)
        {
            // The status bar shows "Error", and the full message goes to the error icon beside the
            // URL box.
            SetStatus("Error");
            errorProvider1.SetError(Url_Text, string.Format(error, args));
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Persists the Url setting, which the text binding updates on every property change.
            _settings.Save();
            _engine.Dispose();
        }

        //////////////
        // Volume GUI
        //////////////

        public float Volume
        {
            get
            {
                // Captured locals are filled on the UI thread, because this getter is also called
                // from the loader worker thread.
                int currentVol = 0, maxVol = 0;
                InvokeViaSyncContext(() =>
                                     {
                                         currentVol = Volume_Trackbar.Value;
                                         maxVol = Volume_Trackbar.Maximum;
                                     });
                // Scales the trackbar to the range 0 to 1. For example, Value 50 with Maximum 100
                // gives 0.5.
                return (float) currentVol/maxVol;
            }
        }

        private void Volume_Scroll(object sender, EventArgs e)
        {
            _engine.SetVolume(Volume);
        }

        private void Mute_Check_CheckedChanged(object sender, EventArgs e)
        {
            if (Mute_Check.Checked)
            {
                // The trackbar is locked while muted, and unlocking it is paired with Unmute
                // below.
                Volume_Trackbar.Enabled = false;
                _engine.Mute();
            }
            else
            {
                Volume_Trackbar.Enabled = true;
                _engine.Unmute();
            }
        }
    }
}
