/*
 * Connects a host automation server to a two-channel energy monitor over TCP and publishes the
 * readings as host variables. DoStartup loads settings from the registry, restores both channel
 * counters and starts two background threads, which coordinate through the static flags
 * m_connected and m_shutdown. DataUpdate polls the monitor, stores each reply in the shared latest
 * record under local_data.in_use, feeds the counters and pushes values through SetVariable, which
 * needs mlServer from doReference. DataLogging appends one CSV row a minute from the same record
 * and saves the counters. DoShutdown raises the flags, aborts both threads and saves the counters.
 */
using System;
using Microsoft.Win32;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.Net.Sockets;

namespace RALLADEX
{
    public class plugin : iPlugin
    {


        //This following ID's need to match Your Project ID's
        public const string ClassId = "6DB79AF2-F661-44AC-8458-62B06BFDD9E4";
        public const string InterfaceId = "EDED909C-9271-4670-BA32-109AE917B1D7";
        public const string EventsId = "17C731B8-CE61-4B5F-B114-10F3E46153AC";


        /// <summary>
        /// Host server reference stored by doReference; GetVariable, SetVariable and DeleteVariable
        /// call methods on it by reflection, so it must be set before DataUpdate publishes
        /// anything.
        /// </summary>
        private object mlServer;
        private string strAbout;
        private brultechSettings settings;
        /// <summary>
        /// Both threads are created and started in DoStartup and aborted in DoShutdown; being
        /// static, they are shared by every plugin instance.
        /// </summary>
        static Thread data_collection;
        static Thread data_logging;

        // version information

        public static string Version = "Version 0.1.6b";
        public static string BuildDate = "12/24/2008";


        /// <summary>
        /// Short aliases for the logger levels passed to pl_logger.WriteEntry.
        /// </summary>
        static UInt32 ERROR = pl_logger.IL_ERROR;
        static UInt32 NOTICE = pl_logger.IL_NOTICE;
        static UInt32 DEBUG = pl_logger.IL_DEBUG;
        pl_logger pl_log = new pl_logger();


        /// <summary>
        /// Set true by DataUpdate once the reader and writer exist, and false on a failed read or
        /// write or at shutdown; DataLogging writes rows only while it is true, and DoStartup
        /// starts threads only while it is false.
        /// </summary>
        static bool m_connected = false;
        string m_ip_address = "";
        /// <summary>
        /// Poll period in seconds, multiplied by 1000 for Thread.Sleep, so 5 sleeps 5000 ms between
        /// requests.
        /// </summary>
        int m_interval = 1;
        /// <summary>
        /// "ch2" makes ch2 the subtracted channel in the net figures; any other value subtracts ch1
        /// instead.
        /// </summary>
        static string m_gen_channel = "ch2";
        /// <summary>
        /// The file name and logging flag are read by DataLogging on every minute pass, so changes
        /// apply on the next row; a row is written only when the flag is on and the name is not
        /// empty.
        /// </summary>
        static string m_datafile = "";
        static bool m_datalogging = false;
        /// <summary>
        /// Set by DoShutdown to end both thread loops; DataUpdate clears it again just before it
        /// returns.
        /// </summary>
        static bool m_shutdown = false;

        /// <summary>
        /// Restored from the channel_1 and channel_2 registry subkeys in DoStartup and saved back
        /// every minute by DataLogging and again in DoShutdown.
        /// </summary>
        static counters ch1_counts = new counters();
        static counters ch2_counts = new counters();
        /// <summary>
        /// Written only by DataUpdate and read by DataLogging, with local_data.in_use held around
        /// each write and each logged row.
        /// </summary>
        static local_data latest = new local_data();


        /// <summary>
        /// Publish Event and Sink Delegate
        /// </summary>
        public event StatusUpdate status_subscribers;

        /// <summary>
        /// The settings form is given this instance so it can call the getters and setters below.
        /// </summary>
        public plugin()
        {
            pl_logger.WriteEntry("RallaDex Plug-in " + Version + " Started.");
            settings = new brultechSettings(this);
        }

        /// <summary>
        /// Builds the about text shown by the host, using '!' to separate the fields.
        /// </summary>
        public string doAbout()
        {
            string s_name = "BrulTech Energy Monitor plug-in - RALLADEX";
            string s_copyright = "BrulTech Status.\r" +
                                "Copyright (C) 2008 Sam Carter\r" +
                                "\r" +
                                "Allows for basic data collection from BrulTech 1220 Energy Monitor.\r" +
                                "\r" +
                                "The following variables are created and updated by this plug-in:\r" +
                                "\r" +
                                "  ralladex_ch1_power     - Current power in Watts.\r" +
                                "  ralladex_ch1_power_kw  - Current power in KWatts.\r" +
                                "  ralladex_ch1_total_kwh - Cumulative power in KWatts.\r" +
                                "  ralladex_ch1_amps      - Current power in Amps.\r" +
                                "  ralladex_ch1_kwtdy     - Total KWatts in current day.\r" +
                                "  ralladex_ch1_kwmtd     - Total KWatts in current month.\r" +
                                "  ralladex_ch1_kwavg     - Average KWatts per day.\r" +
                                "  ralladex_ch1_kwpeaktdy - Peak KWatts used today.\r" +
                                "  ralladex_ch1_kwpeakmtd - Peak KWatts used this month.\r" +
                                "  ralladex_ch2_power     - Current power in Watts.\r" +
                                "  ralladex_ch2_power_kw  - Current power in KWatts.\r" +
                                "  ralladex_ch2_total_kwh - Cumulative power in KWatts.\r" +
                                "  ralladex_ch2_amps      - Current power in Amps.\r" +
                                "  ralladex_ch2_kwtdy     - Total KWatts in current day.\r" +
                                "  ralladex_ch2_kwmtd     - Total KWatts in current month.\r" +
                                "  ralladex_ch2_kwavg     - Average KWatts per day.\r" +
                                "  ralladex_ch2_kwpeaktdy - Peak KWatts used today.\r" +
                                "  ralladex_ch2_kwpeakmtd - Peak KWatts used this month.\r" +
                                "  ralladex_total_power   - Total of ch1 and ch2 in Watts.\r" +
                                "  ralladex_total_power_kw - Total of ch1 and ch2 in KWatts.\r" +
                                "  ralladex_total_kwh     - Total cumulative of ch1 and ch2 in KWatts.\r" +
                                "  ralladex_total_amps    - Total of ch1 and ch2 in Amps.\r" +
                                "  ralladex_net_kwtdy     - NET KWatt usage today (used - generated).\r" +
                                "  ralladex_net_kwmtd     - NET KWatt usage this month (used - generated).\r" +
                                "  ralladex_net_kwavg     - Average NET KWatt used (used - generated).\r" +
                                "  ralladex_net_power     - NET cumulative power used.\r" +
                                "  ralladex_net_power_kw  - NET cumulative power used in KWatts.\r" +
                                "  ralladex_total_kwtdy   - Total KWatt usage today (ch1 + ch2).\r" +
                                "  ralladex_total_kwmtd   - Total KWatt usage this month (ch1 + ch2).\r" +
                                "  ralladex_total_kwavg   - Average Total KWatt used (ch1 + ch2).\r" +
                                "  ralladex_total_kwpeaktdy   - Total Peak KWatt usage today (ch1 + ch2).\r" +
                                "  ralladex_total_kwpeakmtd   - Total Peak KWatt usage this month (ch1 + ch2).\r" +
                                "  ralladex_ts            - The time in ticks when ralladex last received an update from the device.\r" +
                                "  ralladex_updated       - The last time ralladex received an update from the device.\r" +
                                "\r" +
                                "For detailed documentation visit the web site http://plugins.example/ralladex/\r" +
                                "\r";
            string s_author = "Sam Carter";
            string s_email = "sam.carter@mail.example";
            string s_version = "\r";

            // Fields are, in order, name, version, description, author, e-mail and a lone carriage
            // return, so none of them may contain '!'.
            return s_name + "!" + Version + "!" + s_copyright + "!" +
                s_author + "!" + s_email + "!" + s_version;

        }

        /// <summary>
        /// Each explicit iPlugin member only forwards to the public method of the same name, so
        /// behavior lives in one place.
        /// </summary>
        string iPlugin.doAbout()
        {
            return doAbout();
        }

        /// <summary>
        /// Stores the host reference used by the variable helpers and caches the about text.
        /// </summary>
        public int doReference(ref object serverRef)
        {
            //Touches a MasterLink Server Instance that is Running
            //At this point, serverRef is pointed at the running server instance, which can be used to send commands to that instance
            //For example, this.sendRCX("C1", "Update");

            mlServer = serverRef;
            strAbout = doAbout();

            pl_logger.WriteEntry("BrulTech Plug-in Loaded");

            // The capability flags are OR'ed into one mask: 0x02 | 0x10 gives 0x12 (18), asking
            // the host for the startup and shutdown calls.
            return (modRALLADEX.MLCapabilitiesStartup | modRALLADEX.MLCapabilitiesShutdown);
        }

        int iPlugin.doReference(ref object serverRef)
        {
            return doReference(ref serverRef);
        }

        /// <summary>
        /// Splits the command on '~' and lowercases the first part to pick a case;
        /// "SetAccount~user~pw" selects "setaccount", and an unknown or empty name falls to
        /// default.
        /// </summary>
        public void doCommand(string command, string client)
        {
            //  Is used to process MLCommnads and client serial commands intented for your plugin
            //  This command will be sent out when a MLCommand is used or a socket based client sends you a command.
            //  Your entire COMMAND STRING is contained in strCmd. If you send a command of irfirebird~module~update~XXXXX then strCmd will contain the entire string
            //  minus the irfirebird~ portion, since that is needed to send the string to your plugin
            //  If you are doing response to client serial commands you will want to get that client instance to which you are also returned the strClient of the client

            string[] CmdParts;
            Microsoft.Win32.RegistryKey regEntry;
            char[] delimiter = { '~' };
            regEntry = Registry.LocalMachine;
            // CreateSubKey opens the key if it exists and creates it otherwise; it needs write
            // access to HKEY_LOCAL_MACHINE.
            regEntry = regEntry.CreateSubKey(@"SOFTWARE\Cinemar\RALLADEX");

            //Split command on delimeter and extract the command name and parameters in reference order;
            CmdParts = command.Split(delimiter);

            // Only CmdParts[0] is examined; any parameters are in the later elements.
            switch (CmdParts[0].ToLower())
            {
                case "configure":
                    // configure 1220 monitor, not available yet
                    // this function could be used to allow the user to configure
                    // trigger delay, etc.

                    break;

                case "setaccount":
                    // this command is really used to set accounts
                    // for API access, both username and password are needed
                    // which means this command will need multiple fields.
                    break;

                default:
                    break;
            }
            regEntry.Close();

        }

        void iPlugin.doCommand(string command, string client)
        {
            doCommand(command, client);
        }

        /// <summary>
        /// Shows the settings form, creating a new one when the previous form has been closed.
        /// </summary>
        public void doSettings()
        {
            //  Is used to setup your plugins setting in MLSetup if so desired
            //  Will be called when the user clicks on the Plugin Setup item in the associated plugin menu
            if (settings.IsDisposed)
            {
                // A disposed form cannot be shown again, so closing the window means a fresh
                // instance is built here.
                settings = new brultechSettings(this);
            }
            settings.Show();
        }

        void iPlugin.doSettings()
        {

            doSettings();
        }

        public void doProcessing()
        {

        }

        /// <summary>
        /// Reads logger settings first so that every later log entry follows them, then loads
        /// interval, generator channel, data-logging options and address, restores the counters and
        /// starts the worker threads.
        /// </summary>
        public void DoStartup(string mlServer)
        {
            //  This routine will be called upon loading of this plugin by the
            //  MLServer This SHOULD be nearly one of the first things called.
            //  mlServer is the server ID it was called from, this way you can know
            //  it will always work...

            string s_level;
            int log_level = (int)pl_logger.IL_DEBUG;

            Microsoft.Win32.RegistryKey regEntry;
            regEntry = Registry.LocalMachine;
            pl_logger.WriteEntry("Initializing BrulTech Communications.");
            regEntry = regEntry.CreateSubKey(@"SOFTWARE\Cinemar\RALLADEX");

            //  get logger info from registry, if possible at this point.
            if (regEntry.GetValue("log_level") != null) {
                // The cast to int expects the value stored as a DWORD, which is how DoShutdown
                // writes it back.
                log_level = (int)regEntry.GetValue("log_level");
            }
            s_level = (string)regEntry.GetValue("log_enabled", "on");

            pl_logger.Level = log_level;
            // Any value other than exactly "off" enables logging, so "OFF" or an empty string
            // leaves it on.
            if ((s_level == "") || (s_level != "off")) {
                pl_logger.Enabled = true;
                pl_logger.WriteEntry("Enable logging");
            } else {
                pl_logger.Enabled = false;
                pl_logger.WriteEntry("Disable logging");
            }

            // dl_interval defaults to 1 second and generator_channel to "ch2" when the values are
            // absent.
            m_interval = (int)regEntry.GetValue("dl_interval", 1);
            m_gen_channel = (string)regEntry.GetValue("generator_channel", "ch2");
            s_level = (string)regEntry.GetValue("data_logging", "off");
            // Unlike log_enabled, this compares ignoring case, so "ON" or "On" enables data
            // logging and every other value disables it.
            if (s_level.Equals("on", StringComparison.CurrentCultureIgnoreCase)) {
                m_datalogging = true;
            } else {
                m_datalogging = false;
            }
            m_datafile = (string)regEntry.GetValue("data_file", "");

            pl_logger.WriteEntry("Interval = " + m_interval.ToString());
            pl_logger.WriteEntry("Generator on " + m_gen_channel);
            pl_logger.WriteEntry("Data Logging is " + m_datalogging.ToString());

            m_ip_address = (string)regEntry.GetValue("ip_address", "");
            regEntry.Close();
            pl_logger.WriteEntry("BrulTech Server IP Address = " + m_ip_address);

            // Counters are restored before the threads start, so the first reply is added to the
            // saved totals.
            ch1_counts.Restore(@"SOFTWARE\Cinemar\RALLADEX\channel_1");
            ch2_counts.Restore(@"SOFTWARE\Cinemar\RALLADEX\channel_2");

            // start thread to communicate with monitor
            if (!m_connected) {
                // Both threads are background threads, so they do not keep the process alive if
                // shutdown never aborts them.
                data_collection = new Thread(new ThreadStart(this.DataUpdate));
                data_collection.IsBackground = true;
                data_collection.Start();
                data_logging = new Thread(new ThreadStart(this.DataLogging));
                data_logging.IsBackground = true;
                data_logging.Start();
            }

            //  tell everyone we connected.
            if (this.status_subscribers != null) {
                // Reports not connected yet, with the current interval; DataUpdate reports true
                // once a connection is made.
                this.status_subscribers(this, new statusEventArgs(false, m_interval));
            }

            pl_logger.WriteEntry("RallaDex Plug-in initialization complete.");
        }

        void iPlugin.doStartup(string mlServer)
        {
            DoStartup(mlServer);
        }

        /// <summary>
        /// Persists the logger settings, stops both threads and saves the counters.
        /// </summary>
        public void DoShutdown(string mlServer)
        {
            //  This routine will be called just prior to the CLOSING of the MLServer instance
            //  being called

            Microsoft.Win32.RegistryKey regEntry;
            regEntry = Registry.LocalMachine;
            regEntry = regEntry.CreateSubKey(@"SOFTWARE\Cinemar\RALLADEX");

            // Written as a DWORD, matching the int cast DoStartup uses when reading log_level.
            regEntry.SetValue("log_level", pl_logger.Level);
            if (pl_logger.Enabled) {
                regEntry.SetValue("log_enabled", "on");
            } else {
                regEntry.SetValue("log_enabled", "off");
            }
            regEntry.Close();

            // The flags are set before the aborts, so a loop that checks them before the abort
            // arrives leaves on its own.
            m_shutdown = true;
            m_connected = false;
            data_collection.Abort();
            try {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; that case is caught and ignored here.
                local_data.in_use.ReleaseMutex();
            } catch (ApplicationException) {
            }
            data_logging.Abort();

            pl_logger.WriteEntry(NOTICE, "Saving counter values to registry.");
            // Saved after both threads are aborted, so the values are written once the threads
            // have stopped.
            ch1_counts.Save(@"SOFTWARE\Cinemar\RALLADEX\channel_1");
            ch2_counts.Save(@"SOFTWARE\Cinemar\RALLADEX\channel_2");

        }

        void iPlugin.doShutdown(string mlServer)
        {

            DoShutdown(mlServer);
        }

        /// <summary>
        /// Fixed answers the host asks for: no aliases and the family name "Energy".
        /// </summary>
        public string GetAliases()
        {
            return "None";
        }

        public string GetFamily()
        {
            return "Energy";
        }

        /// <summary>
        /// Stores the address and persists it under ip_address; DataUpdate reads m_ip_address on
        /// each connect attempt, so a new value applies on the next connection, and "host:port" is
        /// accepted.
        /// </summary>
        public void SetIpAddress(string ip)
        {
            Microsoft.Win32.RegistryKey regEntry;
            m_ip_address = ip;
            regEntry = Registry.LocalMachine;
            regEntry = regEntry.CreateSubKey(@"SOFTWARE\Cinemar\RALLADEX");
            regEntry.SetValue("ip_address", m_ip_address);
            regEntry.Close();
        }

        public string GetIpAddress()
        {
            return m_ip_address;
        }

        public bool GetStatus()
        {
            return m_connected;
        }

        public int GetInterval()
        {
            return m_interval;
        }

        /// <summary>
        /// Applies on the next sleep in DataUpdate and is persisted as dl_interval, the name
        /// DoStartup reads.
        /// </summary>
        public void SetInterval(int interval)
        {
            m_interval = interval;
            Microsoft.Win32.RegistryKey regEntry;
            regEntry = Registry.LocalMachine;
            regEntry = regEntry.CreateSubKey(@"SOFTWARE\Cinemar\RALLADEX");
            regEntry.SetValue("dl_interval", m_interval);
            regEntry.Close();
        }

        public string GetNetMetering()
        {
            return m_gen_channel;
        }

        /// <summary>
        /// Takes effect on the next reply DataUpdate parses and is persisted as generator_channel.
        /// </summary>
        public void SetNetMetering(string ch)
        {
            Microsoft.Win32.RegistryKey regEntry;
            m_gen_channel = ch;
            regEntry = Registry.LocalMachine;
            regEntry = regEntry.CreateSubKey(@"SOFTWARE\Cinemar\RALLADEX");
            regEntry.SetValue("generator_channel", m_gen_channel);
            regEntry.Close();
        }

        /// <summary>
        /// Sets and persists only the file name; whether rows are written is switched separately by
        /// EnableDataLogging.
        /// </summary>
        public void SetDataLogging(string file)
        {
            Microsoft.Win32.RegistryKey regEntry;
            m_datafile = file;
            regEntry = Registry.LocalMachine;
            regEntry = regEntry.CreateSubKey(@"SOFTWARE\Cinemar\RALLADEX");
            regEntry.SetValue("data_file", m_datafile);
            regEntry.Close();

        }

        public bool GetDataLogEnable()
        {
            return m_datalogging;
        }

        public string GetDataLogFName()
        {
            return m_datafile;
        }

        /// <summary>
        /// Stores "on" or "off", the strings DoStartup compares without regard to case.
        /// </summary>
        public void EnableDataLogging(bool state)
        {
            Microsoft.Win32.RegistryKey regEntry;
            m_datalogging = state;
            regEntry = Registry.LocalMachine;
            regEntry = regEntry.CreateSubKey(@"SOFTWARE\Cinemar\RALLADEX");
            if (m_datalogging) {
                regEntry.SetValue("data_logging", "on");
            } else {
                regEntry.SetValue("data_logging", "off");
            }
            regEntry.Close();
        }


        //--------------------------------------------------------
        //  BrulTech Server Communications

        /// <summary>
        /// retrieve/change information for the 1220.
        /// </summary>
        private long brultech_control(String id, String control, String action)
        {
            return 0;
        }

        /// <summary>
        /// Thread to update variables on MLServer with result from 1220.
        /// </summary>
        private void DataUpdate()
        {
            // Polls the monitor over TCP, parses each reply and publishes readings and derived
            // totals to the host, reconnecting after errors until shutdown.
            TcpClient brul = null;
            System.IO.StreamWriter sw = null;
            System.IO.StreamReader sr = null;
            string resp;
            string str;
            int tmp;
            double tmp2;
            string[] split_addr;
            string[] fields;

            pl_logger.WriteEntry(NOTICE, "Starting variable update thread.");
            // Checks every 2 seconds until an address has been configured through SetIpAddress or
            // the registry.
            while (m_ip_address == "")
            {
                // wait until user has configured address
                Thread.Sleep(2000);
            }

            // loop until connected
            while (true)
            {
                // Each pass of the outer loop makes one connection, serves it in the inner loop
                // and then either returns on shutdown or reconnects.
                try {
                    brul = new TcpClient();
                    if (m_ip_address.Contains(":")) {
                        // "monitor:8000" connects to host "monitor" on port 8000; without a colon
                        // the port is 1234, and a port that does not parse lands in the catch
                        // below.
                        split_addr = m_ip_address.Split(':');
                        pl_logger.WriteEntry(NOTICE, 
                            "Connecting to BrulTech Monitor at " + split_addr[0]
                            + ":" + split_addr[1]);
                        brul.Connect(split_addr[0], int.Parse(split_addr[1]));
                    } else { 
                        pl_logger.WriteEntry(NOTICE, 
                            "Connecting to BrulTech Monitor at " + m_ip_address + ":1234");
                        brul.Connect(m_ip_address, 1234);
                    }
                } catch (Exception e) {
                    pl_logger.WriteEntry(NOTICE, "Connect: " + e.Message);
                    if (brul != null) {
                        brul.Close();
                    }
                    // A failed connect waits 10 seconds before the next attempt.
                    Thread.Sleep(10000);
                    continue;
                }

                try {
                    sw = new System.IO.StreamWriter(brul.GetStream());

                } catch (Exception e) {
                    pl_logger.WriteEntry(NOTICE, "Writer: " + e.Message);
                    // failed!
                    brul.Close();
                    // A failed writer or reader goes straight to a new connect attempt, without
                    // the 10-second wait.
                    continue;
                }

                try {
                    sr = new System.IO.StreamReader(brul.GetStream());

                } catch (Exception e) {
                    pl_logger.WriteEntry(NOTICE, "Reader: " + e.Message);
                    // failed!
                    brul.Close();
                    continue;
                }

                // From here DataLogging may write rows, since it tests this flag.
                m_connected = true;

                pl_logger.WriteEntry(NOTICE, "Turn off Resident Server Auto Send.");
                // disable resident server auto send after every trigger
                sw.Write("setTrigOFF\r");
                sw.Flush();

                // Subscribers are told the link is up, together with the current interval.
                if (status_subscribers != null) {
                    this.status_subscribers(this, new statusEventArgs(true, m_interval));
                }

                //  Connection looks good so, let's read data every interval (1 second by default)
                while ((!m_shutdown) && m_connected) {

                    // Each pass sends one getALL request, reads one reply line, updates the shared
                    // data, publishes it and sleeps for the interval.
                    try {
                        sw.Write("getALL\r");
                        sw.Flush();
                    } catch {
                        pl_logger.WriteEntry(ERROR, "Failed to write to Resident Server.");
                        // Clearing m_connected ends the inner loop at its condition check, so the
                        // connection is closed and remade.
                        m_connected = false;
                        continue;
                    }

                    try {
                        resp = sr.ReadLine();
                       pl_logger.WriteEntry(DEBUG, "read: " + resp);
                    } catch {
                        pl_logger.WriteEntry(ERROR, "Failed to read data from Resident Server.");
                        m_connected = false;
                        continue;
                    }

                    // ReadLine returns null when the monitor has closed the stream.
                    if (resp == null) {
                        pl_logger.WriteEntry(ERROR, "Resident Server closed the connection.");
                        m_connected = false;
                        continue;
                    }

                    // A reply with fewer than the seven fields published below is skipped, and
                    // the last reading stays, until the next interval.
                    fields = resp.Split('\t');
                    if (fields.Length < 7) {
                        pl_logger.WriteEntry(ERROR, "Short reply from Resident Server.");
                        Thread.Sleep(m_interval * 1000);
                        continue;
                    }

                    // The mutex is held while the fields and derived totals change, so a logged
                    // row never mixes values from two replies.
                    local_data.in_use.WaitOne();
                    // The split array replaces the 20-slot array by reference, so brul_data.Length
                    // is now the number of fields received.
                    latest.brul_data = fields;

                    // A reply needs at least 12 tab-separated fields, because index 11 is read.
                    // Lines of 7 to 11 fields still replace brul_data, so the publishing below
                    // reads whatever fields arrived.
                    if (latest.brul_data.Length > 11) {
                        // ch1 gets fields 7, 11, 4, 5, 2 and 0, and ch2 gets 8, 11, 4, 6, 3 and 1,
                        // so fields 11 and 4 are shared by both channels.
                        ch1_counts.Add(long.Parse(latest.brul_data[7]), long.Parse(latest.brul_data[11]),
                            double.Parse(latest.brul_data[4]), double.Parse(latest.brul_data[5]),
                            double.Parse(latest.brul_data[2]),
                            long.Parse(latest.brul_data[0]));
                        ch2_counts.Add(long.Parse(latest.brul_data[8]), long.Parse(latest.brul_data[11]),
                            double.Parse(latest.brul_data[4]), double.Parse(latest.brul_data[6]),
                            double.Parse(latest.brul_data[3]),
                            long.Parse(latest.brul_data[1]));

                        if (m_gen_channel == "ch2") {
                            latest.net_kwtdy = ch1_counts.kwtdy - ch2_counts.kwtdy;
                            latest.net_kwmtd = ch1_counts.kwmtd - ch2_counts.kwmtd;
                            latest.net_kwavg = ch1_counts.kwavg - ch2_counts.kwavg;
                            // With ch1 at 3000 W and ch2 at 1200 W as the generator, net power is
                            // 3000 - 1200 = 1800 W; with ch1 as generator the same reply gives
                            // -1800.
                            latest.net_watts = int.Parse(latest.brul_data[0]) - int.Parse(latest.brul_data[1]);
                        } else {
                            latest.net_kwtdy = ch2_counts.kwtdy - ch1_counts.kwtdy;
                            latest.net_kwmtd = ch2_counts.kwmtd - ch1_counts.kwmtd;
                            latest.net_kwavg = ch2_counts.kwavg - ch1_counts.kwavg;
                            latest.net_watts = int.Parse(latest.brul_data[1]) - int.Parse(latest.brul_data[0]);
                        }

                        // Totals add both channels whatever the generator setting.
                        latest.total_kwtdy = ch1_counts.kwtdy + ch2_counts.kwtdy;
                        latest.total_kwmtd = ch1_counts.kwmtd + ch2_counts.kwmtd;
                        latest.total_kwavg = ch1_counts.kwavg + ch2_counts.kwavg;
                        latest.total_kwpeaktdy = ch1_counts.kwpeaktdy + ch2_counts.kwpeaktdy;
                        latest.total_kwpeakmtd = ch1_counts.kwpeakmtd + ch2_counts.kwpeakmtd;

                    }

                    // Released before publishing; only this thread writes latest, so reading it
                    // below without the lock sees this reply's values.
                    local_data.in_use.ReleaseMutex();

                    str = "ralladex_";
                    // Raw fields are published as received: 0 and 1 watts, 2 and 3 kWh, 4 line
                    // voltage, 5 and 6 amps.
                    SetVariable(str + "ch1_power", latest.brul_data[0]);
                    SetVariable(str + "ch2_power", latest.brul_data[1]);
                    SetVariable(str + "ch1_total_kwh", latest.brul_data[2]);
                    SetVariable(str + "ch2_total_kwh", latest.brul_data[3]);
                    SetVariable(str + "line_voltage", latest.brul_data[4]);
                    SetVariable(str + "ch1_amps", latest.brul_data[5]);
                    SetVariable(str + "ch2_amps", latest.brul_data[6]);
                    // updated is the local time as text; ts is DateTime.Now.Ticks in
                    // 100-nanosecond units.
                    SetVariable(str + "updated", DateTime.Now.ToString());
                    SetVariable(str + "ts", DateTime.Now.Ticks.ToString());
                    // push the computed values to MLServer
                    tmp = int.Parse(latest.brul_data[0]) + int.Parse(latest.brul_data[1]);
                    SetVariable(str + "total_power", tmp.ToString());
                    tmp2 = double.Parse(latest.brul_data[2]) + double.Parse(latest.brul_data[3]);
                    // "#.###" keeps up to three decimals and drops trailing zeros: 1.23456 gives
                    // "1.235", 0.5 gives ".5", and 0 gives an empty string.
                    SetVariable(str + "total_kwh", tmp2.ToString("#.###"));
                    tmp2 = double.Parse(latest.brul_data[5]) + double.Parse(latest.brul_data[6]);
                    SetVariable(str + "total_amps", tmp2.ToString("#.###"));
                    // Watts are divided by 1000 for kW, so 2500 gives "2.5".
                    tmp2 = double.Parse(latest.brul_data[0]) / 1000;
                    SetVariable(str + "ch1_power_kw", tmp2.ToString("#.###"));
                    tmp2 = double.Parse(latest.brul_data[1]) / 1000;
                    SetVariable(str + "ch2_power_kw", tmp2.ToString("#.###"));
                    tmp2 = (double.Parse(latest.brul_data[0]) + double.Parse(latest.brul_data[1])) / 1000;
                    SetVariable(str + "total_power_kw", tmp2.ToString("#.###"));
                    SetVariable(str + "ch1_kwtdy", ch1_counts.kwtdy.ToString("#.###"));
                    SetVariable(str + "ch1_kwmtd", ch1_counts.kwmtd.ToString("#.###"));
                    SetVariable(str + "ch1_kwavg", ch1_counts.kwavg.ToString("#.###"));
                    SetVariable(str + "ch1_kwpeaktdy", ch1_counts.kwpeaktdy.ToString("#.###"));
                    SetVariable(str + "ch1_kwpeakmtd", ch1_counts.kwpeakmtd.ToString("#.###"));
                    SetVariable(str + "ch2_kwtdy", ch2_counts.kwtdy.ToString("#.###"));
                    SetVariable(str + "ch2_kwmtd", ch2_counts.kwmtd.ToString("#.###"));
                    SetVariable(str + "ch2_kwavg", ch2_counts.kwavg.ToString("#.###"));
                    SetVariable(str + "ch2_kwpeaktdy", ch2_counts.kwpeaktdy.ToString("#.###"));
                    SetVariable(str + "ch2_kwpeakmtd", ch2_counts.kwpeakmtd.ToString("#.###"));
                    SetVariable(str + "net_kwtdy", latest.net_kwtdy.ToString("#.###"));
                    SetVariable(str + "net_kwmtd", latest.net_kwmtd.ToString("#.###"));
                    SetVariable(str + "net_kwavg", latest.net_kwavg.ToString("#.###"));
                    SetVariable(str + "net_power", latest.net_watts.ToString());
                    // Dividing by 1000.0 keeps the fraction of the int net watts: -1800 becomes
                    // -1.8, shown as "-1.8".
                    tmp2 = latest.net_watts / 1000.0;
                    SetVariable(str + "net_power_kw", tmp2.ToString("#.###"));

                    SetVariable(str + "total_kwtdy", latest.total_kwtdy.ToString("#.###"));
                    SetVariable(str + "total_kwmtd", latest.total_kwmtd.ToString("#.###"));
                    SetVariable(str + "total_kwavg", latest.total_kwavg.ToString("#.###"));
                    SetVariable(str + "total_kwpeaktdy", latest.total_kwpeaktdy.ToString("#.###"));
                    SetVariable(str + "total_kwpeakmtd", latest.total_kwpeakmtd.ToString("#.###"));


                    // wait for interval time
                    Thread.Sleep(m_interval * 1000);
                }

                // Reached once the inner loop ends, whether from shutdown or a lost link.
                brul.Close();

                // On shutdown the flag is cleared and the thread returns; otherwise subscribers
                // are told the link is down and the outer loop reconnects at once.
                if (m_shutdown) {
                    pl_logger.WriteEntry("Closing connection and shutting down.");
                    m_shutdown = false;
                    return;
                }

                // We were connected, but lost communications...
                if (this.status_subscribers != null) {
                    this.status_subscribers(this, new statusEventArgs(false, m_interval));
                }
            }
        }

        /// <summary>
        /// Thread to perform data logging.
        /// </summary>
        private void DataLogging()
        {
            // Appends a CSV row of the shared data at each minute while connected, and saves the
            // counters every minute.
            System.IO.FileStream fs = null;
            System.IO.StreamWriter sw = null;

            // The wait below checks every 2 seconds and ends as soon as an address is set, even
            // before DataUpdate connects.
            pl_logger.WriteEntry(NOTICE, "Starting data logging thread.");

            // until an address is configured or we are connected, just wait.
            while ((m_ip_address == "") && (!m_connected)) {
                Thread.Sleep(2000);
            }

            // now just cycle... it only at second 0 do we write anything
            // to the file
            while (true) {
                // Polls every 100 ms until the clock reaches second 0, so rows start on a minute
                // boundary.
                while (DateTime.Now.Second != 0) {
                    Thread.Sleep(100);
                }

                // top of the minute, log data if logging is enabled.
                while ((!m_shutdown) && m_connected) {
                    // Each pass writes at most one row and then sleeps 60 seconds, so rows stay
                    // near the minute mark but drift by the time each pass takes.
                    if ((m_datalogging) && (m_datafile != "")) {
                        try {
                            // FileMode.Append creates the file when it is missing and writes at
                            // its end.
                            fs = new System.IO.FileStream(m_datafile, System.IO.FileMode.Append);
                            sw = new System.IO.StreamWriter(fs);
                            pl_logger.WriteEntry(DEBUG, "Data Logging file " + m_datafile + " is opened.");
                            // timestamp, ch1, ch2 
                            local_data.in_use.WaitOne();
                            // Row columns: timestamp, raw fields 0 to 6, five ch1 counters, five
                            // ch2 counters, net today, month and average, net watts, then five
                            // totals, 27 columns in all.
                            sw.WriteLine(DateTime.Now.ToString() + "," +
                                latest.brul_data[0] + "," +
                                latest.brul_data[1] + "," +
                                latest.brul_data[2] + "," +
                                latest.brul_data[3] + "," +
                                latest.brul_data[4] + "," +
                                latest.brul_data[5] + "," +
                                latest.brul_data[6] + "," +
                                ch1_counts.kwtdy.ToString("#.###") + "," +
                                ch1_counts.kwmtd.ToString("#.###") + "," +
                                ch1_counts.kwavg.ToString("#.###") + "," +
                                ch1_counts.kwpeaktdy.ToString("#.###") + "," +
                                ch1_counts.kwpeakmtd.ToString("#.###") + "," +
                                ch2_counts.kwtdy.ToString("#.###") + "," +
                                ch2_counts.kwmtd.ToString("#.###") + "," +
                                ch2_counts.kwavg.ToString("#.###") + "," +
                                ch2_counts.kwpeaktdy.ToString("#.###") + "," +
                                ch2_counts.kwpeakmtd.ToString("#.###") + "," +
                                latest.net_kwtdy.ToString("#.###") + "," +
                                latest.net_kwmtd.ToString("#.###") + "," +
                                latest.net_kwavg.ToString("#.###") + "," +
                                latest.net_watts.ToString() + "," +
                                latest.total_kwtdy.ToString("#.###") + "," +
                                latest.total_kwmtd.ToString("#.###") + "," +
                                latest.total_kwavg.ToString("#.###") + "," +
                                latest.total_kwpeaktdy.ToString("#.###") + "," +
                                latest.total_kwpeakmtd.ToString("#.###")
                                );
                            local_data.in_use.ReleaseMutex();
                            sw.Close();
                            fs.Close();
                            pl_logger.WriteEntry(DEBUG, DateTime.Now.ToString() + ": Wrote to datalog.");
                        } catch {
                            pl_logger.WriteEntry(ERROR, "Failed to open " + m_datafile);
                            // A row that failed after WaitOne still frees the mutex and the file.
                            // ReleaseMutex throws ApplicationException when the open failed first.
                            try {
                                local_data.in_use.ReleaseMutex();
                            } catch (ApplicationException) {
                            }
                            if (fs != null) {
                                fs.Close();
                            }
                        }

                    } else {
                        // Logs why no row was written: the flag is off, the file name is empty, or
                        // both.
                        pl_logger.WriteEntry("not logged: " + m_datalogging.ToString() + " and/or file [" + m_datafile + "]");
                    }

                    // also, periodically save channel counters (once every minute)
                    ch1_counts.Save(@"SOFTWARE\Cinemar\RALLADEX\channel_1");
                    // Counters are saved every minute even when data logging is off, so little is
                    // lost if the host stops without calling DoShutdown.
                    ch2_counts.Save(@"SOFTWARE\Cinemar\RALLADEX\channel_2");

                    // wait till next minute
                    Thread.Sleep(60000);
                }

                // The inner loop ended either on shutdown, which ends the thread, or on a lost
                // link.
                if (m_shutdown) {
                    pl_logger.WriteEntry(NOTICE, "Plug-in is shutting down.");
                    return;
                }

                // After 5 seconds the outer loop waits for the next second 0 and then checks the
                // connection again.
                if (!m_connected) {
                    pl_logger.WriteEntry(NOTICE, "DataLogger: Waiting for connection to Resident Server.");

                    // we are not connected, wait a bit before trying again.
                    Thread.Sleep(5000);
                }
            }


        }

        /// <summary>
        /// Get variable from MLServer.
        /// </summary>
        private string GetVariable(string var_name)
        {
            // Late binding: InvokeMember calls getVariable on the runtime type of mlServer with
            // the name as its only argument and casts the result to string.
            Type t = mlServer.GetType();
            object[] parameters = new object [1];

            parameters[0] = var_name;

            return (string)t.InvokeMember("getVariable", System.Reflection.BindingFlags.InvokeMethod, null, mlServer, parameters);
        }

        /// <summary>
        /// Set variable from MLServer.
        /// </summary>
        private void SetVariable(string var_name, string value)
        {
            // Calls the host's setVariable by reflection with the name and value, both passed as
            // strings.
            Type t = mlServer.GetType();
            object[] parameters = new object[2];

            parameters[0] = var_name;
            parameters[1] = value;

            t.InvokeMember("setVariable", System.Reflection.BindingFlags.InvokeMethod, null, mlServer, parameters);
        }

        /// <summary>
        /// Delete a variable from MLServer.
        /// </summary>
        private void DeleteVariable(string var_name)
        {
            // Calls the host's deleteVariable by reflection with the variable name as its only
            // argument.
            Type t = mlServer.GetType();
            object[] parameters = new object[1];

            parameters[0] = var_name;

            t.InvokeMember("deleteVariable", System.Reflection.BindingFlags.InvokeMethod, null, mlServer, parameters);
        }
    }
}
