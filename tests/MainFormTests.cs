using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SharpRadio;
using SharpRadio.Properties;
using SharpRadioEngine;
using Un4seen.Bass;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharpRadio.Tests
{
    // Drives the real form under Xvfb against the station that stubs/station/run.sh starts.
    public class MainFormTests : IDisposable
    {
        private const string Station = "http://127.0.0.1:8000/";
        private MainForm _form;

        public MainFormTests()
        {
            // Lets the form's constructor capture the Windows Forms context instead of xunit's.
            SynchronizationContext.SetSynchronizationContext(null);
            _form = new MainForm();
            _form.Show();
        }

        public void Dispose()
        {
            _form.Close();
        }

        private T Find<T>(string name) where T : Control
        {
            // Searches nested controls too, and throws IndexOutOfRangeException when no control
            // has the name.
            return (T) _form.Controls.Find(name, true)[0];
        }

        private string Status
        {
            get { return Find<StatusStrip>("statusStrip1").Items[0].Text; }
        }

        /// <summary>
        /// Polls every 20 ms and calls DoEvents between checks so the form can process queued work;
        /// after the deadline the assertion fails and shows the current status.
        /// </summary>
        private void WaitFor(Func<bool> done, int seconds = 20)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); done() == false; Thread.Sleep(20))
            {
                Assert.True(DateTime.Now < end, "Timed out; status: " + Status);
                Application.DoEvents();
            }
        }

        private void PressPlay(string url)
        {
            Find<TextBox>("Url_Text").Text = url;
            Find<Button>("Play_Button").PerformClick();
        }

        private void Play(string url)
        {
            PressPlay(url);
            WaitFor(() => Status == "Playing...");
        }

        [Fact]
        public void StartShowsTheSavedUrl()
        {
            Assert.Equal("Sharp Radio", _form.Text);
            Assert.Equal(Settings.Default.Url, Find<TextBox>("Url_Text").Text);
        }

        [Fact]
        public void TypedUrlIsSavedOnClose()
        {
            // A Guid makes the URL unique, so only a value saved by this run can match.
            var url = Station + "saved-" + Guid.NewGuid() + ".pls";
            Find<TextBox>("Url_Text").Text = url;
            _form.Close();
            // Reload drops in-memory values and rereads the stored settings, so the new form sees
            // what Close actually saved.
            Settings.Default.Reload();
            _form = new MainForm();
            Assert.Equal(url, Find<TextBox>("Url_Text").Text);
        }

        [Fact]
        public void PlaysPlaylistWithTagsAndInfoThenStops()
        {
            var seen = "";
            PressPlay(Station + "radio.pls");
            // Each polled status is appended, so the short-lived Buffering... text is still caught
            // after Playing... replaces it.
            WaitFor(() => (seen += Status + "|").Contains("Playing..."));
            Assert.Contains("Buffering...", seen);
            Assert.Matches(@"^HTTP/1\.\d 200", Find<Label>("Info_Label").Text);
            Assert.True(Find<CheckBox>("Record_Check").Enabled);

            var tags = Find<Label>("Tags_Label");
            // The backreference requires the same digit in artist and song.
            Assert.Matches(@"^Artist (\d) - Song \1$", tags.Text);
            var first = tags.Text;
            WaitFor(() => tags.Text != first);
            Assert.Matches(@"^Artist (\d) - Song \1$", tags.Text);

            // A second click on the play button stops the stream.
            Find<Button>("Play_Button").PerformClick();
            Assert.Equal("Stopped", Status);
            Assert.False(Find<CheckBox>("Record_Check").Enabled);
        }

        [Fact]
        public void RecordsTheStreamWithoutMetadata()
        {
            Play(Station + "radio.pls");
            var record = Find<CheckBox>("Record_Check");
            record.Checked = true;
            var info = Find<Label>("Info_Label");
            WaitFor(() => info.Text.StartsWith("Recording to "));
            var file = info.Text.Substring("Recording to ".Length);
            // Waits until more than 40000 bytes have been written while recording.
            WaitFor(() => new FileInfo(file).Length > 40000);
            record.Checked = false;
            var recorded = File.ReadAllBytes(file);
            File.Delete(file);
            // Decoding as ASCII exposes any ICY metadata text that got into the audio bytes.
            Assert.DoesNotContain("StreamTitle", System.Text.Encoding.ASCII.GetString(recorded));
        }

        [Fact]
        public void SongFileEndsByItself()
        {
            Play(Station + "song1.mp3");
            // The file's end must reset the form to Stopped and let Play start again.
            WaitFor(() => Status == "Stopped");
            Find<Button>("Play_Button").PerformClick();
            WaitFor(() => Status == "Playing...");
        }

        [Fact]
        public void UrlThatCannotBeOpenedGivesError()
        {
            // Nothing is expected to listen on port 9, so opening fails.
            PressPlay("http://127.0.0.1:9/{radio}.pls");
            WaitFor(() => Status == "Error");
            Assert.True(Find<Button>("Play_Button").Enabled);
        }

        [Fact]
        public void VolumeTrackbarSetsTheStreamVolume()
        {
            var trackbar = Find<TrackBar>("Volume_Trackbar");
            Scroll(trackbar, 20);
            Play(Station + "radio.pls");
            // Trackbar value 20 becomes volume 0.2; it is set before Play to check that it is
            // applied when the stream loads.
            Assert.Equal(0.2f, StreamVolume());
            Scroll(trackbar, 80);
            Assert.Equal(0.8f, StreamVolume());
        }

        [Fact]
        public void MuteSilencesAndLocksTheTrackbar()
        {
            Play(Station + "radio.pls");
            var mute = Find<CheckBox>("Mute_Check");
            mute.Checked = true;
            Assert.Equal(0f, StreamVolume());
            Assert.False(Find<TrackBar>("Volume_Trackbar").Enabled);
            mute.Checked = false;
            // Unmuting must restore a volume, here 0.5.
            Assert.Equal(0.5f, StreamVolume());
        }

        [Fact]
        public void EngineWarnsOfStreamWithoutTags()
        {
            string warning = null;
            using (var engine = new RadioEngine(IntPtr.Zero))
            {
                engine.Warning += text => warning = text;
                // song2.mp3 carries no title metadata, so LoadStream warns during the load.
                engine.LoadStream(Station + "song2.mp3", 1);
            }
            Assert.Contains("song2.mp3", warning);
        }

        [Fact]
        public void EngineErrorWhenRecordingFileCannotBeCreated()
        {
            string error = null;
            var directory = Directory.GetCurrentDirectory();
            var gone = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            // The current directory is deleted after entering it, so the relative file name in
            // StartCapture cannot be created.
            Directory.SetCurrentDirectory(gone.FullName);
            gone.Delete();
            using (var engine = new RadioEngine(IntPtr.Zero))
            {
                engine.Error += text => error = text;
                engine.StartCapture();
            }
            Directory.SetCurrentDirectory(directory);
            Assert.NotNull(error);
        }

        // A user's drag of the trackbar raises Scroll after the value has changed.
        private static void Scroll(TrackBar trackbar, int value)
        {
            // Setting Value does not raise Scroll, so the protected OnScroll is invoked through
            // reflection.
            trackbar.Value = value;
            typeof(TrackBar).GetMethod("OnScroll", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(trackbar, new object[] { EventArgs.Empty });
        }

        private float StreamVolume()
        {
            // Reads the private _engine and _stream fields by reflection; -1 comes back if no
            // stream is found.
            var engine = typeof(MainForm).GetField("_engine", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
            var stream = (int) typeof(RadioEngine).GetField("_stream", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine);
            var volume = -1f;
            Bass.BASS_ChannelGetAttribute(stream, BASSAttribute.BASS_ATTRIB_VOL, ref volume);
            return volume;
        }
    }
}
