// Stand-in for BASS.NET (Un4seen.Bass) and the native BASS audio library, which no registry here
// serves: only the members SharpRadio calls. It really downloads internet streams over HTTP/ICY,
// follows playlists and reads ICY metadata. The sound device is a stand-in that plays nothing: it
// takes the buffered bytes at the stream's bitrate.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Un4seen.Bass
{
    public enum BASSInit { BASS_DEVICE_DEFAULT }
    public enum BASSConfig { BASS_CONFIG_NET_PLAYLIST }
    public enum BASSError { BASS_OK, BASS_ERROR_FILEOPEN, BASS_ERROR_HANDLE, BASS_ERROR_DEVICE, BASS_ERROR_FILEFORM }
    [Flags] public enum BASSFlag { BASS_DEFAULT = 0, BASS_STREAM_STATUS = 1 }
    public enum BASSStreamFilePosition { BASS_FILEPOS_BUFFER, BASS_FILEPOS_END, BASS_FILEPOS_CONNECTED }
    public enum BASSSync { BASS_SYNC_META, BASS_SYNC_END }
    public enum BASSAttribute { BASS_ATTRIB_VOL }
    public delegate void DOWNLOADPROC(IntPtr buffer, int length, IntPtr user);
    public delegate void SYNCPROC(int handle, int channel, int data, IntPtr user);

    public static class Bass
    {
        private static readonly Dictionary<int, NetStream> Streams = new Dictionary<int, NetStream>();
        private static int _lastHandle;
        private static bool _followPlaylists;
        [ThreadStatic] private static BASSError _error;

        /// <summary>
        /// Only device -1 succeeds and the other arguments are ignored; BASS also accepts other
        /// devices, such as 0 for no sound output.
        /// </summary>
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            _error = device == -1 ? BASSError.BASS_OK : BASSError.BASS_ERROR_DEVICE;
            return device == -1;
        }

        /// <summary>
        /// Frees nothing and leaves streams running, unlike BASS, which releases all its streams
        /// and the device.
        /// </summary>
        public static bool BASS_Free()
        {
            return true;
        }

        /// <summary>
        /// Any option is taken as the playlist switch, unlike BASS, which sets only the option it
        /// is given.
        /// </summary>
        public static bool BASS_SetConfig(BASSConfig option, int value)
        {
            _followPlaylists = value != 0;
            return true;
        }

        public static BASSError BASS_ErrorGetCode()
        {
            return _error;
        }

        /// <summary>
        /// The offset is ignored and any body is accepted; BASS starts at the offset and fails here
        /// with BASS_ERROR_FILEFORM for an unknown format, which this stub reports only at
        /// BASS_ChannelPlay.
        /// </summary>
        public static int BASS_StreamCreateURL(string url, int offset, BASSFlag flags, DOWNLOADPROC proc, IntPtr user)
        {
            NetStream stream;
            try
            {
                stream = NetStream.Open(url, flags, proc, user, _followPlaylists);
            }
            catch (Exception)
            {
                _error = BASSError.BASS_ERROR_FILEOPEN;
                return 0;
            }
            lock (Streams)
                Streams[stream.Handle = ++_lastHandle] = stream;
            stream.Start();
            _error = BASSError.BASS_OK;
            return stream.Handle;
        }

        public static long BASS_StreamGetFilePosition(int handle, BASSStreamFilePosition mode)
        {
            var stream = Find(handle);
            if (stream == null)
                return -1;
            if (mode == BASSStreamFilePosition.BASS_FILEPOS_BUFFER)
                return stream.Buffered;
            if (mode == BASSStreamFilePosition.BASS_FILEPOS_END)
                return NetStream.BufferSize;
            return stream.Connected ? 1 : 0;
        }

        public static int BASS_ChannelSetSync(int handle, BASSSync type, long param, SYNCPROC proc, IntPtr user)
        {
            var stream = Find(handle);
            return stream == null ? 0 : stream.AddSync(type, proc, user);
        }

        public static bool BASS_ChannelSetAttribute(int handle, BASSAttribute attrib, float value)
        {
            var stream = Find(handle);
            if (stream != null)
                stream.Volume = value;
            return stream != null;
        }

        public static bool BASS_ChannelGetAttribute(int handle, BASSAttribute attrib, ref float value)
        {
            var stream = Find(handle);
            if (stream != null)
                value = stream.Volume;
            return stream != null;
        }

        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            var stream = Find(handle);
            if (stream == null)
                return false;
            if (stream.Play())
                return true;
            _error = BASSError.BASS_ERROR_FILEFORM;
            return false;
        }

        public static bool BASS_StreamFree(int handle)
        {
            var stream = Find(handle);
            lock (Streams)
                Streams.Remove(handle);
            if (stream != null)
                stream.Free();
            return stream != null;
        }

        internal static NetStream Find(int handle)
        {
            NetStream stream;
            lock (Streams)
                Streams.TryGetValue(handle, out stream);
            _error = stream == null ? BASSError.BASS_ERROR_HANDLE : BASSError.BASS_OK;
            return stream;
        }
    }

    // One internet stream: a thread reads its body into the download buffer, another plays it out.
    internal class NetStream
    {
        internal const int BufferSize = 48 * 1024;
        // MPEG-1 Layer III bitrates in kbit/s, by the bitrate index of a frame header.
        private static readonly int[] Bitrates = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };

        private readonly object _lock = new object();
        private readonly List<Tuple<BASSSync, Action>> _syncs = new List<Tuple<BASSSync, Action>>();
        private readonly TcpClient _client;
        private readonly Stream _body;
        private readonly int _metaInt;
        private readonly DOWNLOADPROC _proc;
        private readonly IntPtr _user;
        private int _bytesPerSecond;
        private volatile bool _freed;

        internal int Handle;
        internal long Buffered;
        internal volatile bool Connected = true;
        internal volatile string Title;
        internal float Volume = 1;

        private NetStream(TcpClient client, int metaInt, DOWNLOADPROC proc, IntPtr user)
        {
            _client = client;
            _body = client.GetStream();
            _metaInt = metaInt;
            _proc = proc;
            _user = user;
        }

        internal static NetStream Open(string url, BASSFlag flags, DOWNLOADPROC proc, IntPtr user, bool followPlaylists)
        {
            var uri = new Uri(url);
            var client = new TcpClient(uri.Host, uri.Port);
            var net = client.GetStream();
            var request = Encoding.ASCII.GetBytes(string.Format(
                "GET {0} HTTP/1.0\r\nHost: {1}\r\nIcy-MetaData: 1\r\n\r\n", uri.PathAndQuery, uri.Authority));
            net.Write(request, 0, request.Length);
            var status = ReadLine(net);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var line = ReadLine(net); line.Length > 0; line = ReadLine(net))
                headers[line.Split(':')[0].Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
            if (!Regex.IsMatch(status, @"^(ICY|HTTP/1\.\d) 200\b"))
            {
                client.Close();
                throw new IOException(status);
            }

            string type, metaInt;
            headers.TryGetValue("Content-Type", out type);
            var pls = uri.AbsolutePath.EndsWith(".pls") || (type ?? "").Contains("scpls");
            if (followPlaylists && (pls || uri.AbsolutePath.EndsWith(".m3u") || (type ?? "").Contains("mpegurl")))
            {
                var playlist = new StreamReader(net).ReadToEnd();
                client.Close();
                foreach (var entry in playlist.Split('\n'))
                {
                    var file = Regex.Match(entry.Trim(), pls ? @"^File\d+=(.+)" : @"^([^#].*)");
                    if (file.Success)
                        return Open(file.Groups[1].Value, flags, proc, user, true);
                }
                throw new IOException("Empty playlist");
            }

            // Only the status line is passed, where BASS passes all the response headers.
            if ((flags & BASSFlag.BASS_STREAM_STATUS) != 0 && proc != null)
            {
                var text = Marshal.StringToHGlobalAnsi(status);
                try { proc(text, 0, user); }
                finally { Marshal.FreeHGlobal(text); }
            }
            headers.TryGetValue("icy-metaint", out metaInt);
            return new NetStream(client, int.Parse(metaInt ?? "0"), proc, user);
        }

        private static string ReadLine(Stream net)
        {
            var line = new StringBuilder();
            for (var b = net.ReadByte(); b != '\n'; b = net.ReadByte())
            {
                if (b < 0)
                    throw new EndOfStreamException();
                if (b != '\r')
                    line.Append((char) b);
            }
            return line.ToString();
        }

        internal void Start()
        {
            new Thread(Download) { IsBackground = true }.Start();
        }

        // Reads the body: audio goes to the buffer and the DOWNLOADPROC, metadata to the META syncs.
        private void Download()
        {
            var chunk = new byte[4096];
            var untilMeta = _metaInt;
            try
            {
                while (true)
                {
                    var want = _metaInt > 0 ? Math.Min(chunk.Length, untilMeta) : chunk.Length;
                    lock (_lock)
                    {
                        while (Buffered >= BufferSize && !_freed)
                            Monitor.Wait(_lock);
                        want = (int) Math.Min(want, BufferSize - Buffered);
                    }
                    var read = _freed ? 0 : _body.Read(chunk, 0, want);
                    if (read <= 0)
                        break;
                    FindBitrate(chunk, read);
                    lock (_lock)
                        Buffered += read;
                    if (_proc != null)
                    {
                        var pin = GCHandle.Alloc(chunk, GCHandleType.Pinned);
                        try { _proc(pin.AddrOfPinnedObject(), read, _user); }
                        finally { pin.Free(); }
                    }
                    if (_metaInt > 0 && (untilMeta -= read) == 0)
                    {
                        ReadMetadata();
                        untilMeta = _metaInt;
                    }
                }
            }
            catch (Exception)
            {
                // A closed connection ends the download like the end of the body.
            }
            Connected = false;
            _client.Close();
            if (_proc != null && !_freed)
                _proc(IntPtr.Zero, 0, _user);
        }

        private void FindBitrate(byte[] data, int length)
        {
            for (var i = 0; _bytesPerSecond == 0 && i + 2 < length; i++)
                if (data[i] == 0xFF && (data[i + 1] & 0xFE) == 0xFA && data[i + 2] >> 4 > 0 && data[i + 2] >> 4 < 15)
                    _bytesPerSecond = Bitrates[data[i + 2] >> 4] * 1000 / 8;
        }

        private void ReadMetadata()
        {
            var meta = new byte[_body.ReadByte() * 16];
            for (int got = 0, read; got < meta.Length; got += read)
                if ((read = _body.Read(meta, got, meta.Length - got)) <= 0)
                    throw new EndOfStreamException();
            var title = Regex.Match(Encoding.UTF8.GetString(meta), "StreamTitle='(.*?)';");
            if (title.Success && title.Groups[1].Value != Title)
            {
                Title = title.Groups[1].Value;
                Fire(BASSSync.BASS_SYNC_META);
            }
        }

        internal int AddSync(BASSSync type, SYNCPROC proc, IntPtr user)
        {
            lock (_syncs)
            {
                var sync = _syncs.Count + 1;
                _syncs.Add(Tuple.Create(type, (Action) (() => proc(sync, Handle, 0, user))));
                return sync;
            }
        }

        private void Fire(BASSSync type)
        {
            Tuple<BASSSync, Action>[] syncs;
            lock (_syncs)
                syncs = _syncs.ToArray();
            foreach (var sync in syncs)
                if (sync.Item1 == type && !_freed)
                    sync.Item2();
        }

        // Starts the stand-in device, false when no MP3 frame has told the stream's bitrate.
        internal bool Play()
        {
            if (_bytesPerSecond == 0)
                return false;
            new Thread(PlayOut) { IsBackground = true }.Start();
            return true;
        }

        private void PlayOut()
        {
            var clock = Stopwatch.StartNew();
            var last = 0L;
            while (!_freed)
            {
                Thread.Sleep(50);
                var now = clock.ElapsedMilliseconds;
                lock (_lock)
                {
                    Buffered -= Math.Min(Buffered, (now - last) * _bytesPerSecond / 1000);
                    Monitor.PulseAll(_lock);
                    if (Buffered == 0 && !Connected)
                        break;
                }
                last = now;
            }
            Fire(BASSSync.BASS_SYNC_END);
        }

        internal void Free()
        {
            lock (_lock)
            {
                _freed = true;
                Monitor.PulseAll(_lock);
            }
            _client.Close();
        }
    }
}

namespace Un4seen.Bass.AddOn.Tags
{
    /// <summary>
    /// Holds only artist and title, where the BASS.NET class has many more fields.
    /// </summary>
    public class TAG_INFO
    {
        public string artist = string.Empty;
        public string title = string.Empty;
    }

    public static class BassTags
    {
        // Fills artist and title from the stream's last StreamTitle, "Artist - Title".
        public static bool BASS_TAG_GetFromURL(int stream, TAG_INFO tags)
        {
            var found = Bass.Find(stream);
            var title = found == null ? null : found.Title;
            if (title == null)
                return false;
            var dash = title.IndexOf(" - ", StringComparison.Ordinal);
            tags.artist = dash < 0 ? string.Empty : title.Substring(0, dash);
            tags.title = title.Substring(dash < 0 ? 0 : dash + 3);
            return true;
        }
    }
}
