/*
 * Runs one plug-in the way the server does and checks it end to end against a monitor that the
 * fixture serves on a loopback socket. The fixture seeds the registry, starts the serving thread,
 * hands over a fake server and calls doStartup. The Step tests then read what the plug-in
 * published, wrote to its data file and stored; they break the connection, and finally shut it
 * down. The by_name orderer sorts the methods by name, so each step relies on the state the
 * earlier ones left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace RALLADEX.Tests
{
    /// <summary>
    /// One plug-in started as the server starts it, polling a monitor that the test serves on
    /// 127.0.0.1; the server starts a plug-in once per process, so all tests share it.
    /// </summary>
    public class running_plugin : IDisposable
    {
        // Fields 0-6 of every reply; 7/8 and 11 are the counters, which grow by one second a reply.
        // The second reply is short, fields 0-8 only, the third is empty, and polling must go on
        // after both.
        public static readonly string[] Fixed = { "3000", "1200", "12.500", "4.250", "120.5", "24.90", "9.96" };
        /// <summary>
        /// Port 0 lets the system choose a free port; the constructor reads the chosen one after
        /// Start and stores it as the monitor address.
        /// </summary>
        public TcpListener monitor = new TcpListener(IPAddress.Loopback, 0);
        public fake_server server = new fake_server();
        public plugin plug = new plugin();
        public string datafile = Path.GetTempFileName();
        public List<string> commands = new List<string>();
        public List<bool> status = new List<bool>();
        public TcpClient connection;
        /// <summary>
        /// Goes up once per accepted connection; Step4 waits for it to reach 2.
        /// </summary>
        public int connections;
        /// <summary>
        /// Number of getALL replies sent so far; it drives the counter fields and decides which
        /// reply is short and which is empty.
        /// </summary>
        public long seconds;

        public running_plugin()
        {
            monitor.Start();
            RegistryKey key = store.Clear();
            key.SetValue("ip_address", "127.0.0.1:" + ((IPEndPoint)monitor.LocalEndpoint).Port);
            // One-second polling, the second channel as generator, data logging on into the temp
            // file, and logging on at level 1; Step1 reads each of these back.
            key.SetValue("dl_interval", 1);
            key.SetValue("generator_channel", "ch2");
            key.SetValue("data_logging", "on");
            key.SetValue("data_file", datafile);
            key.SetValue("log_level", 1);
            key.SetValue("log_enabled", "on");
            // A stored today total of 5 for the first channel, which Step2 expects to see in
            // ralladex_ch1_kwtdy.
            Registry.LocalMachine.CreateSubKey(store.Key + @"\channel_1").SetValue("kwtdy", "5");

            Thread serving = new Thread(Serve);
            // Background, so the accept loop does not keep the test process alive.
            serving.IsBackground = true;
            serving.Start();

            // doReference, doStartup and doShutdown are reached through iPlugin, as Step5's cast
            // also shows.
            iPlugin server_side = plug;
            object serverRef = server;
            server_side.doReference(ref serverRef);
            // The handler is added before doStartup so the first status report, disconnected,
            // lands at index 0 for Step1.
            plug.status_subscribers += delegate (object sender, statusEventArgs e) {
                lock (status)
                {
                    status.Add(e.Status);
                }
            };
            server_side.doStartup("test");
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = monitor.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    // monitor.Stop in Dispose makes the pending accept throw, which ends this
                    // thread.
                    return;
                }
                // Kept so Step4 can close the live connection from the test side.
                connection = client;
                connections++;
                try
                {
                    NetworkStream stream = client.GetStream();
                    StringBuilder cmd = new StringBuilder();
                    int c;
                    while ((c = stream.ReadByte()) != -1)
                    {
                        if (c != '\r')
                        {
                            cmd.Append((char)c);
                            continue;
                        }
                        lock (commands)
                        {
                            commands.Add(cmd.ToString());
                        }
                        if (cmd.ToString() == "getALL")
                        {
                            seconds++;
                            // The first reply is the seven fixed fields, 3000, 1200, two zeros and
                            // 1. The second stops after 2400, which is 1200 times 2. The third is
                            // replaced below by an empty line.
                            string reply = string.Join("\t", Fixed) + "\t" + (3000 * seconds) + "\t" + (1200 * seconds)
                                + (seconds == 2 ? "" : "\t0\t0\t" + seconds) + "\r\n";
                            if (seconds == 3)
                            {
                                reply = "\r\n";
                            }
                            // ASCII gives one byte per character, so reply.Length is also the byte
                            // count.
                            stream.Write(Encoding.ASCII.GetBytes(reply), 0, reply.Length);
                        }
                        cmd.Length = 0;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose()
        {
            // Stopping the listener also ends the serving thread.
            monitor.Stop();
            File.Delete(datafile);
        }
    }

    [TestCaseOrderer("RALLADEX.Tests.by_name", "RALLADEX.Tests")]
    public class RunningTests : IClassFixture<running_plugin>
    {
        private running_plugin run;

        public RunningTests(running_plugin run)
        {
            this.run = run;
        }

        [Fact]
        public void Step1_startup_reads_the_stored_settings_and_reports_disconnected()
        {
            // Index 0 is the status reported during doStartup, before any connection.
            Assert.False(run.status[0]);
            Assert.Equal(1, pl_logger.Level);
            Assert.True(pl_logger.Enabled);
            Assert.Equal(1, run.plug.GetInterval());
            Assert.Equal("ch2", run.plug.GetNetMetering());
            Assert.True(run.plug.GetDataLogEnable());
            Assert.Equal(run.datafile, run.plug.GetDataLogFName());
            Assert.StartsWith("127.0.0.1:", run.plug.GetIpAddress());
        }

        [Fact]
        public void Step2_polling_publishes_the_readings_and_net_follows_the_generator_channel()
        {
            // Waits up to 20 seconds for a published month peak; the monitor must first have
            // received setTrigOFF and then getALL.
            store.Until(() => run.server.Get("ralladex_total_kwpeakmtd") != null, 20);
            Assert.Equal(new[] { "setTrigOFF", "getALL" }, run.commands.Take(2));
            Assert.Contains(true, run.status);

            fake_server s = run.server;
            Assert.Equal("3000", s.Get("ralladex_ch1_power"));
            Assert.Equal("1200", s.Get("ralladex_ch2_power"));
            Assert.Equal("3", s.Get("ralladex_ch1_power_kw"));
            Assert.Equal("1.2", s.Get("ralladex_ch2_power_kw"));
            // Totals are sums of the two channels: 3000 plus 1200 is 4200 W, 12.500 plus 4.250 is
            // 16.75 kWh, and 24.90 plus 9.96 is 34.86 A.
            Assert.Equal("4200", s.Get("ralladex_total_power"));
            Assert.Equal("4.2", s.Get("ralladex_total_power_kw"));
            Assert.Equal("12.500", s.Get("ralladex_ch1_total_kwh"));
            Assert.Equal("16.75", s.Get("ralladex_total_kwh"));
            Assert.Equal("120.5", s.Get("ralladex_line_voltage"));
            Assert.Equal("9.96", s.Get("ralladex_ch2_amps"));
            Assert.Equal("34.86", s.Get("ralladex_total_amps"));
            Assert.StartsWith("5.", s.Get("ralladex_ch1_kwtdy"));
            // With ch2 as generator, net is 3000 minus 1200, or 1800 W; naming ch1 flips it to
            // 1200 minus 3000, or -1800.
            Assert.Equal("1800", s.Get("ralladex_net_power"));
            Assert.Equal("1.8", s.Get("ralladex_net_power_kw"));

            run.plug.SetNetMetering("ch1");
            store.Until(() => s.Get("ralladex_net_power") == "-1800", 10);
            run.plug.SetNetMetering("ch2");
            store.Until(() => s.Get("ralladex_net_power") == "1800", 10);
        }

        [Fact]
        public void Step3_data_logging_appends_a_row_each_minute_and_saves_the_counters()
        {
            // Waits up to 130 seconds for the first data row; its 27 comma-separated columns carry
            // the seven fixed monitor fields in columns 1 to 7.
            store.Until(() => File.ReadAllText(run.datafile) != "", 130);

            string[] row = File.ReadAllLines(run.datafile)[0].Split(',');
            Assert.Equal(27, row.Length);
            Assert.Equal(running_plugin.Fixed, row.Skip(1).Take(7));
            // The second channel's month peak must also have been saved to the registry as a
            // non-zero value.
            store.Until(() => (store.Get("kwpeakmtd", @"\channel_2") ?? "0").ToString() != "0", 5);
        }

        [Fact]
        public void Step4_a_lost_connection_is_made_again()
        {
            // Closing the monitor side ends the plug-in's stream; it must connect again within 20
            // seconds and take at least two more readings.
            run.connection.Close();
            store.Until(() => run.connections == 2, 20);
            long after = run.seconds;
            store.Until(() => run.seconds > after + 1, 10);
            // Past the startup report, a false status shows the loss was reported.
            Assert.Contains(false, run.status.Skip(1));
        }

        [Fact]
        public void Step5_shutdown_stores_the_logger_settings_and_stops_the_threads()
        {
            // Level and switch are changed just before shutdown so the stored values differ from
            // the startup ones; the switch is turned back on for the tests that follow.
            pl_logger.Level = 2;
            pl_logger.Enabled = false;
            ((iPlugin)run.plug).doShutdown("test");
            pl_logger.Enabled = true;

            Assert.Equal(2, store.Get("log_level"));
            Assert.Equal("off", store.Get("log_enabled"));
            foreach (string name in new[] { "data_collection", "data_logging" })
            {
                // Both private static worker threads must end within five seconds each.
                Thread worker = (Thread)typeof(plugin).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.True(worker.Join(5000));
            }
            // The first channel's counters were saved on the way down, with a seconds value other
            // than "0".
            Assert.NotEqual("0", store.Get("seconds", @"\channel_1"));
        }
    }
}
