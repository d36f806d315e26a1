// Stand-in for the 1220 energy monitor's Resident Server. It is not the device: it listens on
// 127.0.0.1, takes '\r'-terminated commands, and answers each getALL with one tab-separated line
// whose counters grow with the real seconds elapsed at the watts and voltage given to it.
namespace ResidentServer
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    public class monitor
    {
        static void Main(string[] args)
        {
            if (args.Length < 3) {
                Console.WriteLine("usage: ResidentServer ch1_watts ch2_watts volts [port]");
                return;
            }
            long ch1_watts = long.Parse(args[0]);
            long ch2_watts = long.Parse(args[1]);
            double volts = double.Parse(args[2], CultureInfo.InvariantCulture);
            int port = (args.Length > 3) ? int.Parse(args[3]) : 1234;

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Resident Server stand-in on 127.0.0.1:" + port);
            Stopwatch clock = Stopwatch.StartNew();

            // One connection after another: the plug-in connects again after a loss.
            while (true) {
                using (TcpClient client = listener.AcceptTcpClient()) {
                    Console.WriteLine("Connected.");
                    try {
                        Serve(client.GetStream(), clock, ch1_watts, ch2_watts, volts);
                    } catch (IOException) {
                    }
                    Console.WriteLine("Disconnected.");
                }
            }
        }

        private static void Serve(NetworkStream stream, Stopwatch clock, long ch1_watts, long ch2_watts, double volts)
        {
            StringBuilder cmd = new StringBuilder();
            int c;
            while ((c = stream.ReadByte()) != -1) {
                if (c != '\r') {
                    if (c != '\n') {
                        cmd.Append((char)c);
                    }
                    continue;
                }
                // setTrigOFF only stops the automatic sends, which this stand-in never makes.
                if (cmd.ToString() == "getALL") {
                    byte[] reply = Encoding.ASCII.GetBytes(Reading(clock, ch1_watts, ch2_watts, volts) + "\r\n");
                    stream.Write(reply, 0, reply.Length);
                }
                cmd.Length = 0;
            }
        }

        /// <summary>
        /// Fields: 0/1 watts, 2/3 kWh totals, 4 volts, 5/6 amps, 7/8 watt-second counters,
        /// 9/10 unused, 11 the seconds counter, which wraps at 16777216.
        /// </summary>
        private static string Reading(Stopwatch clock, long ch1_watts, long ch2_watts, double volts)
        {
            long secs = (long)clock.Elapsed.TotalSeconds;
            long ch1_ws = ch1_watts * secs;
            long ch2_ws = ch2_watts * secs;
            CultureInfo inv = CultureInfo.InvariantCulture;
            string[] fields = {
                ch1_watts.ToString(inv),
                ch2_watts.ToString(inv),
                (ch1_ws / 3600000.0).ToString("0.000", inv),
                (ch2_ws / 3600000.0).ToString("0.000", inv),
                volts.ToString("0.0", inv),
                (ch1_watts / volts).ToString("0.00", inv),
                (ch2_watts / volts).ToString("0.00", inv),
                ch1_ws.ToString(inv),
                ch2_ws.ToString(inv),
                "0",
                "0",
                (secs % 16777216).ToString(inv)
            };
            return string.Join("\t", fields);
        }
    }
}
