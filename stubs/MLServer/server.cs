// Stand-in for MLServer, the home-automation server that loads this plug-in. It is not the real
// server: it creates the plug-in, hands itself in as the server object, keeps the variables the
// plug-in sets in a table, and passes typed lines on standard input to the plug-in.
namespace MLServer
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using RALLADEX;

    public class server
    {
        private Hashtable variables = new Hashtable();

        // The plug-in calls these three by name through reflection.
        public string setVariable(string name, string value)
        {
            lock (variables) {
                variables[name] = value;
            }
            Console.WriteLine(name + " = " + value);
            return value;
        }

        public string getVariable(string name)
        {
            lock (variables) {
                return (string)variables[name] ?? "";
            }
        }

        public string deleteVariable(string name)
        {
            lock (variables) {
                variables.Remove(name);
            }
            return "";
        }

        [STAThread]
        static void Main()
        {
            object serverRef = new server();
            iPlugin plug = new plugin();
            int capabilities = plug.doReference(ref serverRef);

            // The family and aliases are asked for by name: they are not part of iPlugin.
            Type t = plug.GetType();
            Console.WriteLine("Family: " + t.InvokeMember("GetFamily", BindingFlags.InvokeMethod, null, plug, null));
            Console.WriteLine("Aliases: " + t.InvokeMember("GetAliases", BindingFlags.InvokeMethod, null, plug, null));

            if ((capabilities & modRALLADEX.MLCapabilitiesStartup) != 0) {
                plug.doStartup("MLServer");
            }

            // Typed lines are read on another thread and handed to this one, which runs the
            // message loop so that the settings window stays usable.
            Control ui = new Control();
            ui.CreateControl();
            IntPtr handle = ui.Handle;
            Thread input = new Thread(delegate () {
                string line;
                do {
                    line = Console.ReadLine();
                    string cmd = (line == null) ? "quit" : line.Trim();
                    ui.Invoke(new MethodInvoker(delegate () { Run(plug, capabilities, cmd); }));
                } while ((line != null) && (line.Trim() != "quit"));
            });
            input.IsBackground = true;
            input.Start();
            Application.Run();
        }

        private static void Run(iPlugin plug, int capabilities, string cmd)
        {
            switch (cmd) {
                case "":
                    break;
                case "about":
                    Console.WriteLine(plug.doAbout());
                    break;
                case "settings":
                    plug.doSettings();
                    break;
                case "quit":
                    if ((capabilities & modRALLADEX.MLCapabilitiesShutdown) != 0) {
                        plug.doShutdown("MLServer");
                    }
                    Application.Exit();
                    break;
                default:
                    plug.doCommand(cmd, "console");
                    break;
            }
        }
    }
}
