/*
 * Checks the plug-in's fixed answers to the server: the '!'-separated about string, the capability
 * flags from doReference, the family and aliases read by reflection, and that commands it does not
 * act on leave the server's variables untouched.
 */
using System;
using System.Reflection;
using Xunit;

namespace RALLADEX.Tests
{
    public class PluginTests
    {
        [Fact]
        public void About_gives_name_version_description_author_and_email()
        {
            iPlugin plug = new plugin();
            // The about string splits into six '!'-separated fields; only the first five are
            // checked.
            string[] fields = plug.doAbout().Split('!');

            Assert.Equal(6, fields.Length);
            Assert.Contains("RALLADEX", fields[0]);
            Assert.Equal(plugin.Version, fields[1]);
            Assert.Contains("ralladex_net_power_kw", fields[2]);
            Assert.Equal("Sam Carter", fields[3]);
            Assert.Contains("@", fields[4]);
        }

        [Fact]
        public void Load_asks_for_startup_and_shutdown_and_answers_family_and_aliases()
        {
            iPlugin plug = new plugin();
            object server = new fake_server();

            Assert.Equal(modRALLADEX.MLCapabilitiesStartup | modRALLADEX.MLCapabilitiesShutdown,
                plug.doReference(ref server));
            Type t = plug.GetType();
            Assert.Equal("Energy", t.InvokeMember("GetFamily", BindingFlags.InvokeMethod, null, plug, null));
            Assert.Equal("None", t.InvokeMember("GetAliases", BindingFlags.InvokeMethod, null, plug, null));
        }

        [Fact]
        public void Commands_not_available_yet_do_nothing()
        {
            iPlugin plug = new plugin();
            fake_server server = new fake_server();
            object serverRef = server;
            // doReference comes first so the plug-in has a server object to write to; an empty
            // table afterwards means none of the three commands set a variable.
            plug.doReference(ref serverRef);

            plug.doCommand("configure~trigger~5", "client");
            plug.doCommand("SetAccount~user~password", "client");
            plug.doCommand("unknown", "client");

            Assert.Empty(server.variables);
        }
    }
}
