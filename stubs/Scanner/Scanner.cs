/*
 * Stand-in for the 2D lidar scanner device (not part of Drarotra): reads blocks from a text file,
 * one a line "angle,dist,intensity,dist2,intensity2", encodes them twelve to a packet in the
 * scanner's layout and sends the packets by UDP to the "host:port" given.
 * Usage: Scanner host:port file repeats
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace Scanner
{
    public static class Scanner
    {
        /// <summary>
        /// Encodes up to twelve blocks into one 124-byte packet; bytes 120-123 hold the time stamp.
        /// </summary>
        public static byte[] Encode(IList<float[]> blocks, uint stamp)
        {
            var packet = new byte[124];
            for (int i = 0; i < blocks.Count; i++)
            {
                var b = blocks[i];
                BitConverter.TryWriteBytes(new Span<byte>(packet, i * 10 + 2, 2), (ushort)Math.Round(b[0] * 100));
                BitConverter.TryWriteBytes(new Span<byte>(packet, i * 10 + 4, 2), (ushort)(b[1] / 2));
                packet[i * 10 + 6] = (byte)b[2];
                BitConverter.TryWriteBytes(new Span<byte>(packet, i * 10 + 7, 2), (ushort)(b[3] / 2));
                packet[i * 10 + 9] = (byte)b[4];
            }
            BitConverter.TryWriteBytes(new Span<byte>(packet, 120, 4), stamp);
            return packet;
        }

        static void Main(string[] args)
        {
            var address = args[0].Split(':');
            var blocks = File.ReadLines(args[1]).Where(l => l.Trim().Length > 0)
                .Select(l => l.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
            using var client = new UdpClient();
            for (int n = 0; n < int.Parse(args[2]); n++)
                for (int i = 0; i < blocks.Count; i += 12)
                {
                    var packet = Encode(blocks.Skip(i).Take(12).ToList(), (uint)Environment.TickCount);
                    client.Send(packet, packet.Length, address[0], int.Parse(address[1]));
                    Thread.Sleep(20);
                }
        }
    }
}
