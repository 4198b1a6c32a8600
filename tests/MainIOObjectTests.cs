/*
 * Sends packets built by Scanner.Encode to MainIOObject over loopback UDP and checks the frames
 * that FrameReady publishes. Each test uses its own port because the receivers are never stopped.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Drarotra;
using LidarController;
using Xunit;

namespace Drarotra.Tests
{
    public class MainIOObjectTests
    {
        /// <summary>
        /// Number and MaxIntensity are copied when the frame is published, because the next frame
        /// changes them.
        /// </summary>
        record Frame(int Number, LidarPoint2D[] Points, float MaxIntensity);

        // Twelve blocks from angle `from`, `step` apart; block i reads distances 32+2i and 40+2i
        // with intensities i and 100+i.
        static byte[] Packet(float from, float step)
        {
            return Scanner.Scanner.Encode(Enumerable.Range(0, 12).Select(i => new float[] { from + i * step, 32 + 2 * i, i, 40 + 2 * i, 100 + i }).ToList(), 0);
        }

        /// <summary>
        /// Polls the UDP listeners up to 100 times, 50 ms apart, so packets are sent only after the
        /// receiver is bound.
        /// </summary>
        static bool Listening(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                if (IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == port))
                    return true;
                Thread.Sleep(50);
            }
            return false;
        }

        static BlockingCollection<Frame> Start(MainIOObject lidar, int port)
        {
            var frames = new BlockingCollection<Frame>();
            // The collector is subscribed before Start, so no frame is missed.
            lidar.FrameReady += points => frames.Add(new Frame(lidar.frame, points, lidar.maxIntensity));
            lidar.Start("127.0.0.1:" + port);
            Assert.True(Listening(port));
            return frames;
        }

        static void Send(int port, params byte[][] packets)
        {
            using var client = new UdpClient();
            foreach (var packet in packets)
                client.Send(packet, packet.Length, "127.0.0.1", port);
        }

        static Frame Next(BlockingCollection<Frame> frames)
        {
            // Waiting at most five seconds makes a missing frame fail the test rather than hang
            // it.
            Assert.True(frames.TryTake(out var frame, 5000));
            return frame;
        }

        [Fact]
        public void PacketsComeOutAsFramesOnEachWrap()
        {
            var frames = Start(new MainIOObject(), 23801);
            var first = Packet(100, 10);
            // Block 0's angle 100 × 100 = 10000 = 0x2710 and its distance 32 / 2 = 16, both
            // little-endian.
            Assert.Equal(new byte[] { 0x10, 0x27, 0x10, 0x00 }, first[2..6]);
            Send(23801, first, Packet(0, 10), Packet(0, 10));

            // The first block always wraps, so frame 1 holds only that block's two readings.
            var frame = Next(frames);
            Assert.Equal(1, frame.Number);
            // A block's second reading comes 0.24 degrees after its first.
            Assert.Equal(new[] { 100f, 100.24f }, frame.Points.Select(p => p.th));
            Assert.Equal(new[] { 32f, 40f }, frame.Points.Select(p => p.d));
            Assert.Equal(new[] { 0f, 100f }, frame.Points.Select(p => p.intensity));
            Assert.Equal(100, frame.MaxIntensity);

            // Frame 2 holds blocks 1–11 of the first packet plus block 0 of the second, whose wrap
            // closes it: 24 readings, peaking at 111 in block 11.
            frame = Next(frames);
            Assert.Equal(2, frame.Number);
            Assert.Equal(24, frame.Points.Length);
            Assert.Equal(111, frame.MaxIntensity);
            Assert.Equal(3, Next(frames).Number);
        }

        [Fact]
        public void AddressWithPortListensThereAndWithoutOnTheDefaultPort()
        {
            // Without a port, the receiver listens on 2368.
            new MainIOObject().Start("127.0.0.1:23802");
            Assert.True(Listening(23802));
            new MainIOObject().Start("127.0.0.1");
            Assert.True(Listening(2368));
        }

        [Fact]
        public void ShortPacketOrFailingFrameIsDroppedAndReceivingGoesOn()
        {
            var lidar = new MainIOObject();
            var frames = Start(lidar, 23803);
            // This handler runs after the collector, so frame 1 is still collected before the
            // throw.
            lidar.FrameReady += points => { if (lidar.frame == 1) throw new IOException(); };
            // The 123-byte packet is one byte short of 124 and must be skipped.
            Send(23803, new byte[123], Packet(100, 10), Packet(0, 10));
            Assert.Equal(100f, Next(frames).Points[0].th);
            var frame = Next(frames);
            Assert.Equal(2, frame.Number);
            // Frame 2 must not carry over frame 1's reading at 100.
            Assert.DoesNotContain(100f, frame.Points.Select(p => p.th));
        }

        [Fact]
        public void WindowMirrorBiasAndReflexRangeShapeKeptReadings()
        {
            // Kept readings are those read from 110 to 140 degrees, the 120–150 window after the
            // bias of 10. Mirroring makes each of them negative.
            var frames = Start(new MainIOObject { angleStart = 120, angleEnd = 150, mirror = true, angleBias = 10, ReflexRange = 2 }, 23804);
            Send(23804, Packet(100, 10), Packet(0, 10));

            // Frame 1 only has the readings at 100 and 100.24, which lie outside the window.
            Assert.Empty(Next(frames).Points);
            var points = Next(frames).Points;
            Assert.Equal(new[] { -110, -110.24, -120, -120.24, -130, -130.24, -140 }, points.Select(p => Math.Round(p.th, 2)));
            // With ReflexRange 2, block 1's intensities 1 and 101 become 1 and 51, and block 2's 2
            // and 102 become 1.5 and 51.5.
            Assert.Equal(new[] { 1f, 51, 1.5f, 51.5f, 2, 52, 2.5f }, points.Select(p => p.intensity));
        }

        [Fact]
        public void SetIntervalWhileRunningMovesTheSecondReading()
        {
            var lidar = new MainIOObject();
            var frames = Start(lidar, 23805);
            Send(23805, Packet(100, 10));
            Next(frames);
            lidar.SetInterval(0.5f);
            Send(23805, Packet(0, 10), Packet(0, 10));

            // Frame 3 holds only readings from packets sent after the change.
            Next(frames);
            var points = Next(frames).Points;
            for (int i = 0; i < points.Length; i += 2)
                Assert.Equal(0.5, points[i + 1].th - points[i].th, 3);
        }

        [Fact]
        public void CaptureWritesEachFrameIntoTheFolder()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var frames = Start(new MainIOObject { capturing = true, fname = folder }, 23806);
            Send(23806, Packet(100, 10), Packet(0, 10), Packet(0, 10));

            Next(frames);
            var frame = Next(frames);
            Next(frames);
            // Frame 2's file holds one "d,th,intensity" line per reading.
            Assert.Equal(frame.Points.Select(p => string.Format("{0},{1},{2}", p.d, p.th, p.intensity)),
                File.ReadAllLines(Path.Combine(folder, "Lidar-2.lidar")));
        }
    }
}
