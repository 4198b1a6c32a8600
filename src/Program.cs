/*
 * Runs a lidar receiver from the command line. Main sets public fields from "name=value"
 * arguments, prints a summary of each published frame and starts listening.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Drarotra
{
    class Program
    {
        static void Main(string[] args)
        {
            var lidar = new MainIOObject { Name = "Drarotra" };
            // Arguments after the address, such as "angleStart=120", are converted with the
            // invariant culture, so decimals need a dot. Splitting at most twice lets a value
            // contain '='.
            foreach (var arg in args.Skip(1))
            {
                var pair = arg.Split('=', 2);
                var field = typeof(MainIOObject).GetField(pair[0]);
                field.SetValue(lidar, Convert.ChangeType(pair[1], field.FieldType, CultureInfo.InvariantCulture));
            }
            // Min and Max throw on an empty sequence, so empty frames print 0.
            lidar.FrameReady += points => Console.WriteLine("frame {0}: {1} points, th {2} to {3}, maxIntensity {4}", lidar.frame, points.Length,
                points.Length > 0 ? points.Min(p => p.th) : 0, points.Length > 0 ? points.Max(p => p.th) : 0, lidar.maxIntensity);
            if (args.Length > 0)
                lidar.Start(args[0]);
            else
                lidar.Start();
            // Frames arrive while Start has already returned, so Main blocks here forever.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
