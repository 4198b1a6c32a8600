/*
 * Receives the scanner's UDP packets on a background thread and decodes twelve two-reading blocks
 * from each packet. Readings inside the angle window are grouped into frames, which are published
 * through the inherited output and can also be written to disk. Every Start overload ends in
 * Start(IP, port), which starts that thread. The receive callback re-arms itself after each
 * packet, while the thread's own loop checks once a second that packets still arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using LidarController;

namespace Drarotra
{
    class MainIOObject : LidarController.Lidar2DIOObject
    {
        /// <summary>
        /// Angle step in degrees between the two readings of one block; it may be changed while
        /// scans are running.
        /// </summary>
        public float AngleInterval = 0.24f;
        public MainIOObject()
        {
        }

        public void Start()
        {
            String ip = "10.10.10.101";
            Start(ip);
        }

        /// <summary>
        /// A "host:port" string selects the port; a string without a colon keeps the default port.
        /// </summary>
        public void Start(string ipString)
        {
            var data = ipString.Split(':');
            if (data.Length == 2)
                Start(data[0], int.Parse(data[1]));
            else
                Start(IP: data[0]);
        }

        public void SetInterval(float angle)
        {
            AngleInterval = angle;
        }

        public void Start(string IP, int remotePort = 2368)
        {
            // Starting this high means the first decoded block counts as a wrap and emits a frame
            // at once.
            double lastPos = 999999;
            float frameMaxIntensity = 9999;
            Stopwatch sw = new Stopwatch(); sw.Start();

            DateTime lastIntervalReset = DateTime.Now;

            var localAddr = IPAddress.Parse(IP);
            new Thread(new ThreadStart(delegate
            {
                UdpClient client = new UdpClient(remotePort);
                List<LidarPoint2D> cloud = new List<LidarPoint2D>();
                long start = sw.ElapsedMilliseconds; frameMaxIntensity = 0;

                DateTime lastRecv = DateTime.MinValue;
                AsyncCallback receiveCallback = null;
                receiveCallback = new AsyncCallback(delegate (IAsyncResult ar)
                {
                    try
                    {
                        IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
                        Byte[] receivebytes = client.EndReceive(ar, ref remoteEP);
                        // Packets shorter than 124 bytes are dropped, because bytes 120–123 are
                        // read below, but receiving is re-armed.
                        if (receivebytes == null || receivebytes.Length < 124)
                        {
                            client.BeginReceive(receiveCallback, null);
                            return;
                        }
                        lastRecv = DateTime.Now;
                        // Little-endian 32-bit value from the packet's final four bytes.
                        UInt32 diff_time = (UInt32)(receivebytes[120] | receivebytes[121] << 8 | receivebytes[122] << 16 | receivebytes[123] << 24);
                        for (int i = 0; i < 12; i++)
                        {
                            // Each block is 10 bytes starting at offset 2; the raw distance is
                            // doubled, so bytes 0x10,0x00 give 32.
                            float dist = (receivebytes[i * 10 + 4] | receivebytes[i * 10 + 5] << 8) * 2;
                            float intensity = receivebytes[i * 10 + 6];
                            if (intensity > frameMaxIntensity) frameMaxIntensity = intensity;
                            // The angle is stored in hundredths of a degree, so bytes 0x10,0x27
                            // (10000) give 100.0.
                            float theta = (receivebytes[i * 10 + 2] | receivebytes[i * 10 + 3] << 8) / 100f;

                            if (theta >= angleStart && theta <= angleEnd)
                                cloud.Add(new LidarPoint2D { th = (mirror ? -theta : theta) + angleBias, d = dist, intensity = intensity / ReflexRange });

                            dist = (receivebytes[i * 10 + 7] | receivebytes[i * 10 + 8] << 8) * 2;
                            intensity = receivebytes[i * 10 + 9];
                            if (intensity > frameMaxIntensity) frameMaxIntensity = intensity;
                            // The second reading has no angle of its own, so it is placed one
                            // AngleInterval after the first.
                            theta += AngleInterval;
                            if (theta >= angleStart && theta <= angleEnd)
                                cloud.Add(new LidarPoint2D { th = (mirror ? -theta : theta) + angleBias, d = dist, intensity = intensity / ReflexRange });

                            // The angle falling below the previous block's angle means the scanner
                            // has wrapped around, which closes the current frame.
                            if (theta < lastPos)
                            {
                                frame++;
                                scanC++;
                                long frameTime = sw.ElapsedMilliseconds - start;
                                cachedLidar = cloud.ToArray();
                                cloud.Clear();
                                // The reference interval is reset once a minute or whenever a
                                // frame took longer; with interval 100 and frameTime 250, a warning
                                // prints and interval becomes 250.
                                if (lastIntervalReset.AddMinutes(1) < DateTime.Now || frameTime > interval)
                                {
                                    if (frameTime > interval * 2) Console.WriteLine(string.Format("{0} get lidar frame lagged 2x time, interval:{1}ms", DateTime.Now, frameTime));
                                    lastIntervalReset = DateTime.Now;
                                    interval = frameTime;
                                }
                                start = sw.ElapsedMilliseconds;
                                maxIntensity = frameMaxIntensity;
                                frameMaxIntensity = 0;
                                output();
                                if (capturing)
                                    File.WriteAllLines(Path.Combine(fname, string.Format("Lidar-{0}.lidar", frame)), cachedLidar.Select(l => string.Format("{0},{1},{2}", l.d, l.th, l.intensity)));
                            }
                            lastPos = theta;
                        }

                        client.BeginReceive(receiveCallback, null);
                    }
                    catch
                    {
                        // Receiving is re-armed, so one failed packet does not stop the rest.
                        Console.WriteLine("[Drarotra Lidar] Socket error....");
                        client.BeginReceive(receiveCallback, null);
                    }
                });
                client.BeginReceive(receiveCallback, null);
                while (true)
                {
                    Thread.Sleep(1000);

                    // lastRecv starts at DateTime.MinValue, so this warning also prints until the
                    // first valid packet arrives.
                    if (lastRecv.AddSeconds(1) < DateTime.Now)
                    {
                        try
                        {
                            Console.WriteLine("[Drarotra Lidar] "+this.Name + " Not receiving in 1s");
                        }
                        catch
                        {
                            Console.WriteLine("[Drarotra Lidar] Not receiving in 1s, ping failed");
                        }
                    }
                }
            })) { IsBackground = true }.Start();
        }
    }
}
