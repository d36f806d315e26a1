/*
 * Tests the per-channel counters and the static logger. Each counter test starts from a registry
 * key emptied by store.Clear, feeds readings to Add and compares the today, month, average and
 * peak values. Logger tests reset the logger's shared level and switch around each test, so
 * filtering, listeners and saving are checked one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace RALLADEX.Tests
{
    public class CountersTests
    {
        /// <summary>
        /// Registry path under the plug-in's key that Save and Restore are given for the first
        /// channel.
        /// </summary>
        private const string Channel = store.Key + @"\channel_1";

        /// <summary>
        /// A channel's counters as the plug-in starts them: restored from an empty store.
        /// </summary>
        private static counters Restored()
        {
            store.Clear();
            counters c = new counters();
            c.Restore(Channel);
            return c;
        }

        [Fact]
        public void Add_ignores_repeated_seconds_and_sums_today_month_and_peaks()
        {
            counters c = Restored();
            c.Add(36000, 10, 120, 25, 0.01, 3600);
            // Same seconds value 10 as the last reading, so this call must change nothing despite
            // its larger first argument.
            c.Add(99999, 10, 120, 25, 0.01, 3600);
            Assert.Equal(0.01, c.kwtdy, 9);
            Assert.Equal(0.01, c.kwavg, 9);

            // The first argument rises from 36000 to 54000, which is 18000 watt-seconds or 0.005
            // kWh in 10 seconds. Today goes from 0.01 to 0.015, and this 1.8 kW step leaves the
            // 3.6 kW peak (36000 over 10 seconds) standing.
            c.Add(54000, 20, 120, 12.5, 0.015, 1800);
            Assert.Equal(0.015, c.kwtdy, 9);
            Assert.Equal(0.015, c.kwmtd, 9);
            Assert.Equal(3.6, c.kwpeaktdy, 9);
            Assert.Equal(3.6, c.kwpeakmtd, 9);
        }

        [Fact]
        public void Add_measures_elapsed_seconds_across_the_counter_wrap()
        {
            counters c = Restored();
            // The seconds counter wraps at 16777216, so going from 16777210 to 4 is 10 seconds,
            // and 36000 watt-seconds over those 10 seconds gives the expected 3.6 kW peak.
            c.Add(0, 16777210, 120, 0, 0, 0);
            c.Add(36000, 4, 120, 25, 0.01, 3600);
            Assert.Equal(3.6, c.kwpeaktdy, 9);
            Assert.Equal(0.01, c.kwtdy, 9);
        }

        [Fact]
        public void Add_rolls_day_and_month_over_and_averages_per_day()
        {
            counters c = Restored();
            c.Add(36000, 10, 120, 25, 0.01, 3600);
            // Moving the private last update back a month and a day makes the next Add start a new
            // day and a new month. Today, month and both peaks then keep only the 18000
            // watt-second, 1.8 kW step.
            typeof(counters).GetField("last_update", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(c, DateTime.Now.AddMonths(-1).AddDays(-1));
            c.Add(54000, 20, 120, 12.5, 0.015, 1800);

            Assert.Equal(0.005, c.kwtdy, 9);
            Assert.Equal(0.005, c.kwmtd, 9);
            Assert.Equal(1.8, c.kwpeaktdy, 9);
            Assert.Equal(1.8, c.kwpeakmtd, 9);
            Assert.Equal(0.015, c.kwavg, 9);
        }

        [Fact]
        public void Save_and_Restore_keep_the_counters()
        {
            counters c = Restored();
            c.Add(36000, 10, 120, 25, 0.01, 3600);
            c.Save(Channel);

            counters back = new counters();
            back.Restore(Channel);
            // Repeating the saved reading must leave today at 0.01; the next reading adds 36000
            // watt-seconds in 10 seconds, which is 0.01 kWh at 3.6 kW.
            back.Add(36000, 10, 120, 25, 0.01, 3600);
            Assert.Equal(0.01, back.kwtdy, 9);
            back.Add(72000, 20, 120, 25, 0.02, 3600);
            Assert.Equal(0.02, back.kwtdy, 9);
            Assert.Equal(3.6, back.kwpeakmtd, 9);
        }
    }

    public class LoggerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty log at
        /// notice level.
        /// </summary>
        public LoggerTests()
        {
            pl_logger.Clear();
            pl_logger.Enabled = true;
            pl_logger.Level = (int)pl_logger.IL_NOTICE;
        }

        public void Dispose()
        {
            // Level and switch are static, so they are put back for the tests that follow.
            pl_logger.Enabled = true;
            pl_logger.Level = (int)pl_logger.IL_NOTICE;
        }

        [Fact]
        public void Level_filters_leveled_entries_but_not_plain_ones()
        {
            pl_logger.WriteEntry(pl_logger.IL_DEBUG, "debug dropped");
            pl_logger.WriteEntry(pl_logger.IL_NOTICE, "notice kept");
            // An entry written without a level passes whatever the level is.
            pl_logger.WriteEntry("plain kept");
            pl_logger.Level = (int)pl_logger.IL_DEBUG;
            pl_logger.WriteEntry(pl_logger.IL_DEBUG, "debug kept");

            string log = pl_logger.ToString();
            Assert.DoesNotContain("debug dropped", log);
            Assert.Contains("\t notice kept\r", log);
            Assert.Contains("\t plain kept\r", log);
            Assert.Contains("\t debug kept\r", log);
        }

        [Fact]
        public void Listeners_get_each_line_until_removed_and_nothing_while_disabled()
        {
            List<string> got = new List<string>();
            pl_logger.EventClient listener = delegate (string line) { got.Add(line); };
            pl_logger.AddClient(listener);
            pl_logger.WriteEntry("first");
            pl_logger.Enabled = false;
            pl_logger.WriteEntry("while disabled");
            pl_logger.WriteEntry(pl_logger.IL_ERROR, "error while disabled");
            pl_logger.Enabled = true;
            pl_logger.RemoveClient(listener);
            pl_logger.WriteEntry("after removal");

            Assert.Single(got);
            Assert.EndsWith("\t first", got[0]);
            // The two entries written while disabled are neither sent nor stored, so only first
            // and after removal remain.
            Assert.Equal(2, pl_logger.Events.Count);
        }

        [Fact]
        public void Save_writes_every_line_to_the_file()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "old\nlines\nthat\ngo\n");
            pl_logger.WriteEntry("one");
            pl_logger.WriteEntry("two");
            pl_logger.Save(file);

            string[] lines = File.ReadAllLines(file);
            File.Delete(file);
            // Two lines where four were written beforehand: Save replaces the file's contents
            // rather than appending to them.
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("\t one", lines[0]);
            Assert.EndsWith("\t two", lines[1]);
        }
    }
}
