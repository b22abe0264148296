/*
 * Plays one internet radio stream at a time through BASS and reports buffering, server text, tags,
 * end of stream and failures through events, and can copy the downloaded bytes to a file.
 * LoadStream frees any previous stream and opens the new one with a download callback. It then
 * blocks in PreBuffer, raises the first tags, registers META and END syncs, applies the volume and
 * starts playback. The download callback and the syncs run on BASS's threads, so the capture file
 * they share with StartCapture and StopCapture is guarded by a lock.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;

namespace SharpRadioEngine
{
    public class RadioEngine : IDisposable
    {
        public event Action<string> Error;
        public event Action<string> Warning;
        public event Action<string> MessageReceived;
        public event Action<float> BufferProgressUpdate;
        public event Action<TAG_INFO> TagsUpdated;
        public event Action StreamEnded;

        // BASS calls these delegates later, so they are kept from the garbage collector.
        private readonly DOWNLOADPROC _downloadProc;
        private readonly SYNCPROC _metaSync;
        private readonly SYNCPROC _endSync;

        /// <summary>
        /// Guards _capture between Download on the download thread and the capture methods on the
        /// caller's thread.
        /// </summary>
        private readonly object _captureLock = new object();
        private FileStream _capture;
        private int _stream;
        /// <summary>
        /// Kept apart from _muted so that unmuting restores it; LoadStream overwrites it with its
        /// argument.
        /// </summary>
        private float _volume = 1;
        private bool _muted;

        public RadioEngine(IntPtr windowHandle)
        {
            // Device -1 is the default output; a failure throws, so no engine exists without BASS
            // initialised.
            if (Bass.BASS_Init(-1, 44100, BASSInit.BASS_DEVICE_DEFAULT, windowHandle) == false)
                throw new InvalidOperationException("BASS_Init failed: " + Bass.BASS_ErrorGetCode());
            // Follow playlists such as .pls to the stream they name.
            Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_NET_PLAYLIST, 1);

            _downloadProc = Download;
            _metaSync = (handle, channel, data, user) => RaiseTags(channel);
            _endSync = (handle, channel, data, user) => StreamEnded?.Invoke();
        }

        public void LoadStream(string url, float volume)
        {
            // Frees the old stream and closes any capture, so a recording never continues onto a
            // new station.
            StopStream();
            _volume = volume;
            _stream = Bass.BASS_StreamCreateURL(url, 0, BASSFlag.BASS_STREAM_STATUS, _downloadProc, IntPtr.Zero);
            if (_stream == 0)
                throw new InvalidOperationException(string.Format("Cannot open {0}: {1}", url, Bass.BASS_ErrorGetCode()));

            // Blocks the caller until pre-buffering ends.
            PreBuffer();
            if (RaiseTags(_stream) == false)
                Warning?.Invoke("No tags in " + url);
            Bass.BASS_ChannelSetSync(_stream, BASSSync.BASS_SYNC_META, 0, _metaSync, IntPtr.Zero);
            Bass.BASS_ChannelSetSync(_stream, BASSSync.BASS_SYNC_END, 0, _endSync, IntPtr.Zero);
            ApplyVolume();
            // A failure here throws but leaves the stream loaded until the next StopStream.
            if (Bass.BASS_ChannelPlay(_stream, false) == false)
                throw new InvalidOperationException(string.Format("Cannot play {0}: {1}", url, Bass.BASS_ErrorGetCode()));
        }

        // Waits until the download buffer is 75% full or the download has stopped.
        private void PreBuffer()
        {
            while (true)
            {
                float buffered = Bass.BASS_StreamGetFilePosition(_stream, BASSStreamFilePosition.BASS_FILEPOS_BUFFER);
                float size = Bass.BASS_StreamGetFilePosition(_stream, BASSStreamFilePosition.BASS_FILEPOS_END);
                // Example: 36864 bytes buffered of 49152 gives 75 and ends the wait; the clamp
                // keeps the value within 0 to 100.
                var percent = Math.Max(0, Math.Min(100, buffered * 100 / size));
                BufferProgressUpdate?.Invoke(percent);
                // A CONNECTED value of 0 means the download is over, so a short file that never
                // fills 75% still ends the wait.
                if (percent >= 75 || Bass.BASS_StreamGetFilePosition(_stream, BASSStreamFilePosition.BASS_FILEPOS_CONNECTED) == 0)
                    return;
                Thread.Sleep(100);
            }
        }

        private bool RaiseTags(int stream)
        {
            var tags = new TAG_INFO();
            if (BassTags.BASS_TAG_GetFromURL(stream, tags) == false)
                return false;
            TagsUpdated?.Invoke(tags);
            return true;
        }

        // A call with length 0 carries the server's status text; others carry the received data.
        private void Download(IntPtr buffer, int length, IntPtr user)
        {
            // A null buffer marks the end of the download and is ignored.
            if (buffer == IntPtr.Zero)
                return;
            if (length == 0)
            {
                MessageReceived?.Invoke(Marshal.PtrToStringAnsi(buffer));
                return;
            }
            // The bytes are copied out because the native buffer is valid only during the
            // callback.
            var data = new byte[length];
            Marshal.Copy(buffer, data, 0, length);
            lock (_captureLock)
                if (_capture != null)
                    _capture.Write(data, 0, length);
        }

        public void StopStream()
        {
            StopCapture();
            if (_stream != 0)
                Bass.BASS_StreamFree(_stream);
            _stream = 0;
        }

        public void StartCapture()
        {
            // No folder is given, so the file lands in the current directory, and a second start
            // within the same second fails on CreateNew.
            var name = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".mp3";
            try
            {
                lock (_captureLock)
                    _capture = new FileStream(name, FileMode.CreateNew);
            }
            catch (Exception e)
            {
                Error?.Invoke(e.Message);
                return;
            }
            MessageReceived?.Invoke("Recording to " + name);
        }

        public void StopCapture()
        {
            lock (_captureLock)
            {
                if (_capture != null)
                    _capture.Dispose();
                _capture = null;
            }
        }

        public void SetVolume(float volume)
        {
            _volume = volume;
            ApplyVolume();
        }

        public void Mute()
        {
            _muted = true;
            ApplyVolume();
        }

        public void Unmute()
        {
            _muted = false;
            ApplyVolume();
        }

        private void ApplyVolume()
        {
            // With no stream loaded, the values wait in the fields for LoadStream; while muted,
            // BASS gets 0.
            if (_stream != 0)
                Bass.BASS_ChannelSetAttribute(_stream, BASSAttribute.BASS_ATTRIB_VOL, _muted ? 0 : _volume);
        }

        public void Dispose()
        {
            StopStream();
            Bass.BASS_Free();
        }
    }
}
