using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Runs the RTMP stand-in (nginx with stubs/rtmp/nginx.conf) on a free port over a fresh
    /// folder, from the first test that needs it until the last one is done.
    /// </summary>
    public class RtmpServer : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        public readonly int Port;
        private readonly Process nginx;

        public RtmpServer()
        {
            Directory.CreateDirectory(Folder);
            // Port 0 lets the system choose a free port, which is released again so that nginx can
            // bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            string config = Path.Combine(Folder, "nginx.conf");
            // The nginx.conf beside the test binaries holds the words PORT and FOLDER, which are
            // replaced here.
            File.WriteAllText(config, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nginx.conf"))
                .Replace("PORT", Port.ToString()).Replace("FOLDER", Folder));
            ProcessStartInfo info = new ProcessStartInfo("nginx", "-p " + Folder + " -c " + config);
            info.UseShellExecute = false;
            nginx = Process.Start(info);

            // The server is given up to 100 × 100 ms = 10 seconds to accept. After that the
            // constructor returns anyway.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Writes an FLV clip: the header, an onMetaData tag with duration and bytelength, then
        /// video tags the given milliseconds apart. Returns its bytes.
        /// </summary>
        public byte[] WriteClip(string name, int frames, int frameMilliseconds)
        {
            // bytelength holds the clip's own length. The first pass with 0 measures it, and since
            // a number always takes nine bytes, the second pass has the same length.
            byte[] clip = Clip(frames, frameMilliseconds, 0);
            clip = Clip(frames, frameMilliseconds, clip.Length);
            File.WriteAllBytes(Path.Combine(Folder, name), clip);
            return clip;
        }

        private static byte[] Clip(int frames, int frameMilliseconds, int byteLength)
        {
            MemoryStream meta = new MemoryStream();
            // AMF0: 2 marks a string, 8 marks an ECMA array with a four-byte count of 2, and 0, 0,
            // 9 ends the object.
            meta.WriteByte(2);
            Text(meta, "onMetaData");
            meta.Write(new byte[] { 8, 0, 0, 0, 2 }, 0, 5);
            Text(meta, "duration");
            // The duration is the last frame's time: 50 frames 40 ms apart give 1.96 seconds.
            Number(meta, (frames - 1) * frameMilliseconds / 1000.0);
            Text(meta, "bytelength");
            Number(meta, byteLength);
            meta.Write(new byte[] { 0, 0, 9 }, 0, 3);

            MemoryStream flv = new MemoryStream();
            // "FLV", version 1, flags 1 (video only) and a header size of 9, then a first
            // previous-tag size of 0.
            flv.Write(new byte[] { (byte)'F', (byte)'L', (byte)'V', 1, 1, 0, 0, 0, 9, 0, 0, 0, 0 }, 0, 13);
            Tag(flv, 18, 0, meta.ToArray());
            byte[] frame = new byte[2000];
            // 0x12 is a keyframe (1) with codec id 2 in the high and low nibbles.
            frame[0] = 0x12;
            for (int i = 0; i < frames; i++)
            {
                Tag(flv, 9, i * frameMilliseconds, frame);
            }
            return flv.ToArray();
        }

        /// <summary>
        /// The high length byte is always 0 and each char is written as one byte, so names must be
        /// ASCII and under 256 characters.
        /// </summary>
        private static void Text(Stream stream, string text)
        {
            stream.Write(new byte[] { 0, (byte)text.Length }, 0, 2);
            foreach (char c in text)
            {
                stream.WriteByte((byte)c);
            }
        }

        private static void Number(Stream stream, double number)
        {
            stream.WriteByte(0);
            byte[] bytes = BitConverter.GetBytes(number);
            // On a little-endian machine this turns BitConverter's bytes into the big-endian order
            // that AMF0 uses.
            Array.Reverse(bytes);
            stream.Write(bytes, 0, 8);
        }

        private static void Tag(Stream stream, byte type, int timestamp, byte[] data)
        {
            int size = data.Length;
            stream.Write(new byte[] { type, (byte)(size >> 16), (byte)(size >> 8), (byte)size,
                (byte)(timestamp >> 16), (byte)(timestamp >> 8), (byte)timestamp, (byte)(timestamp >> 24), 0, 0, 0 }, 0, 11);
            stream.Write(data, 0, size);
            // The previous-tag size counts the 11-byte header, so a 2000-byte frame gives 2011.
            size += 11;
            stream.Write(new byte[] { (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size }, 0, 4);
        }

        public void Dispose()
        {
            // nginx must be gone before its folder is deleted.
            nginx.Kill();
            nginx.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
