/*
 * Turns successive power meter readings into kilowatt figures for today, the month to date, their
 * peaks and a daily average. Each reading is a cumulative watt-second count plus a seconds
 * counter. Add is the only method that updates the derived values: it works out the interval since
 * the previous reading and the mean kilowatts over it, closes out the day or month when the
 * calendar has moved on, and then accumulates. Save writes the scalar state to a subkey of
 * HKEY_LOCAL_MACHINE and Restore reads it back; Restore also stamps the current time, which gives
 * the first Add's rollover checks a real date to compare with. Closed daily and monthly totals are
 * kept only in memory.
 */
using System;
using System.Collections;

using Microsoft.Win32;

namespace RALLADEX
{
    class counters
    {
        /// <summary>
        /// Last cumulative watt-second reading; Add takes the difference from the next reading as
        /// the energy used in the interval.
        /// </summary>
        private long        watt_secs;
        /// <summary>
        /// Last value of the meter's seconds counter; Add treats a smaller new value as a wrap at
        /// 16777216.
        /// </summary>
        private long        seconds;
        private double       line_voltage;
        private double       amps;
        /// <summary>
        /// Stored as passed to Add and persisted, but no calculation here reads it.
        /// </summary>
        private double       accum_kwh;
        /// <summary>
        /// Running energy total built by Add from each interval; it feeds the average and no
        /// rollover resets it.
        /// </summary>
        private double       accum_kw;
        private long        watts;
        /// <summary>
        /// Log level passed with every Restore failure message.
        /// </summary>
        private static uint DEBUG = pl_logger.IL_DEBUG;
        private double       m_kwtdy;
        private double       m_kwmtd;
        private double       m_kwavg;
        private double       m_kwpeaktdy;
        private double       m_kwpeakmtd;
        /// <summary>
        /// Day rollovers seen by Add plus any restored count; the divisor of the average.
        /// </summary>
        private long        days;
        /// <summary>
        /// Time of the most recent Add or Restore, compared with the clock to detect a new day or
        /// month; until one of them runs it holds DateTime's default value.
        /// </summary>
        private DateTime    last_update;

        /// <summary>
        /// Record of one closed period: the date of the last reading in it and its total. The ref
        /// parameters are only read, and their values are copied into the fields.
        /// </summary>
        class fake_db
        {
            private DateTime    date;
            private double       kw;

            private fake_db()
            {
                date = DateTime.Now;
                kw = 0.0;
            }
            public fake_db( ref DateTime new_date, ref double data )
            {
                date = new_date;
                kw = data;
            }
        }
        /// <summary>
        /// Closed days and months appended by Add; nothing here reads, trims or saves these lists.
        /// </summary>
        private         ArrayList   daily_totals = new ArrayList();
        private         ArrayList   monthly_totals = new ArrayList();

        /// <summary>
        /// Starts every figure at zero; last_update keeps its default until Restore or Add sets it.
        /// </summary>
        public counters()
        {
            watt_secs = 0;
            seconds = 0;
            line_voltage = 0.0;
            amps = 0.0;
            accum_kwh = 0.0;
            accum_kw = 0.0;
            watts = 0;
            m_kwtdy = 0.0;
            m_kwmtd = 0.0;
            m_kwavg = 0.0;
            m_kwpeaktdy = 0.0;
            m_kwpeakmtd = 0.0;
            days = 0;
        }
        /// <summary>
        /// Sets every persisted value directly, in the same order Save writes them; last_update is
        /// not set here.
        /// </summary>
        public counters( long ws,
                        long sec,
                        double volts,
                        double a,
                        double a_kwh,
                        double a_kw,
                        long w,
                        double kwtdy,
                        double kwmtd,
                        double kwavg,
                        double kwpeaktdy,
                        double kwpeakmtd,
                        long d )
        {
            watt_secs = ws;
            seconds = sec;
            line_voltage = volts;
            amps = a;
            accum_kwh = a_kwh;
            accum_kw = a_kw;
            watts = w;

            // Calculated
            m_kwtdy = kwtdy;
            m_kwmtd = kwmtd;
            m_kwavg = kwavg;
            m_kwpeaktdy = kwpeaktdy;
            m_kwpeakmtd = kwpeakmtd;
            days = d;
        }
        public void Add( long ws,
                        long sec,
                        double volts,
                        double a,
                        double kwh,
                        long w    )
        {
            fake_db f;
            double  delta;
            double  elapsed;

            // A reading with an unchanged seconds value has no interval and would make elapsed
            // zero in the division below, so it is dropped.
            if ( sec == seconds )
                return;

            // A smaller seconds value means the counter wrapped: elapsed is the distance to
            // 16777216 plus the new value, so seconds 16777210 and sec 4 give 10.
            if ( sec < seconds )
            {
                // Wrap Condition
                elapsed = 16777216 - seconds;
                elapsed += sec;
            }
            else
            {
                elapsed = sec - seconds;
            }
            // Mean power over the interval in kilowatts. The long difference is divided by the
            // double elapsed, so there is no integer truncation: 36000 watt-seconds over 10
            // seconds gives 3600 W, which is 3.6 kW.
            delta = (ws - watt_secs)/elapsed/1000;
            // The new reading becomes the baseline for the next call.
            watt_secs = ws;
            seconds = sec;
            line_voltage = volts;
            amps = a;
            accum_kwh = kwh;
            watts = w;

            // First check for rollover at midnight
            if ( last_update.DayOfWeek != DateTime.Now.DayOfWeek )
            {
                // The finished day is stored under the date of its last reading, before its total
                // is cleared.
                f = new fake_db( ref last_update, ref m_kwtdy );
                daily_totals.Add( f );
                days++;
                // The new day starts from zero, and today's peak is reset to this reading's delta.
                m_kwtdy = 0.0;
                m_kwpeaktdy = delta;
            }
            if ( last_update.Month != DateTime.Now.Month )
            {
                // Same close-out for the month. Only the month number is compared, and the month's
                // peak restarts at this reading's delta.
                f = new fake_db( ref last_update, ref m_kwmtd );
                monthly_totals.Add( f );
                m_kwmtd = 0.0;
                m_kwpeakmtd = delta;
            }

            // Now calculate today's numbers
            if ( delta > m_kwpeaktdy ) m_kwpeaktdy = delta;
            // Peaks are compared after any reset, so right after a rollover the peak equals this
            // delta and can only grow from there.
            if ( delta > m_kwpeakmtd ) m_kwpeakmtd = delta;
            // Each reading adds delta times the elapsed seconds over 3600 to today, the month and
            // the running total. For example, 3.6 kW over 10 seconds adds 0.01.
            m_kwtdy = m_kwtdy + (delta*elapsed/3600);
            m_kwmtd = m_kwmtd + (delta*elapsed/3600);
            accum_kw = accum_kw + (delta*elapsed/3600);
            // The average is the running total over the number of day rollovers seen, including
            // rollovers restored from the registry; before the first one it is the running total.
            m_kwavg = accum_kw/Math.Max( days, 1 );
            // Stamped after the rollover checks, so the next call compares against this reading's
            // day and month.
            last_update = DateTime.Now;
        }
        /// <summary>
        /// Read-only views of the derived figures; only Add and Restore change them.
        /// </summary>
        public double kwtdy 
        {
            get
            {
                return m_kwtdy;
            }
        }
        public double kwmtd 
        {
            get
            {
                return m_kwmtd;
            }
        }
        public double kwavg 
        {
            get
            {
                return m_kwavg;
            }
        }
        public double kwpeaktdy 
        {
            get
            {
                return m_kwpeaktdy;
            }
        }
        public double kwpeakmtd 
        {
            get
            {
                return m_kwpeakmtd;
            }
        }
        /// <summary>
        /// Opens or creates the subkey under HKEY_LOCAL_MACHINE and writes each scalar field.
        /// RegistryKey.SetValue stores long and double values as strings, which is the form Restore
        /// casts and parses. Neither the daily and monthly lists nor last_update is written.
        /// </summary>
        public void Save( string reg )
        {
            RegistryKey rk = Registry.LocalMachine;

            rk = rk.CreateSubKey( reg );
            rk.SetValue( "watt_secs", watt_secs );
            rk.SetValue( "seconds", seconds );
            rk.SetValue( "line_voltage", line_voltage );
            rk.SetValue( "amps", amps );
            rk.SetValue( "accum_kwh", accum_kwh );
            rk.SetValue( "accum_kw", accum_kw );
            rk.SetValue( "watts", watts );
            rk.SetValue( "kwtdy", m_kwtdy );
            rk.SetValue( "kwmtd", m_kwmtd );
            rk.SetValue( "kwavg", m_kwavg );
            rk.SetValue( "kwpeaktdy", m_kwpeaktdy );
            rk.SetValue( "kwpeakmtd", m_kwpeakmtd );
            rk.SetValue( "days", days );
            rk.Close();
        }
        public void Restore( string reg )
        {

            RegistryKey rk = Registry.LocalMachine;
            string  value;

            // Set first, so the next Add compares the day and month against the time of restore.
            last_update = DateTime.Now;
            // CreateSubKey makes the key if it is missing. A missing value then falls back to "0",
            // which parses to zero.
            rk = rk.CreateSubKey( reg );
            // Each value has its own try, so a non-string or unparsable value leaves that field as
            // it was and is logged, while the remaining values still load.
            try
            {
                value = (string) rk.GetValue( "watt_secs", "0" );
                watt_secs = Int64.Parse( value );
            }
            catch
            {
                pl_logger.WriteEntry( DEBUG,"Failed to get watt_secs from registry" );
            }
            try
            {
                value = (string) rk.GetValue( "seconds", "0" );
                seconds = Int64.Parse( value );
            }
            catch
            {
                pl_logger.WriteEntry( DEBUG,"Failed to get seconds from registry" );
            }
            try
            {
                value = (string) rk.GetValue( "line_voltage", "0" );
                line_voltage = Double.Parse( value );
            }
            catch
            {
                pl_logger.WriteEntry( DEBUG,"Failed to get line voltage from registry" );
            }
            try
            {
                value = (string) rk.GetValue( "amps", "0" );
                amps = Double.Parse( value );
            }
            catch
            {
                pl_logger.WriteEntry( DEBUG,"Failed to get amps from registry" );
            }
            try
            {
                value = (string) rk.GetValue( "accum_kwh", "0" );
                accum_kwh = Double.Parse( value );
            }
            catch
            {
                pl_logger.WriteEntry( DEBUG,"Failed to get accum_kwh from registry" );
            }
            try
            {
                value = (string) rk.GetValue( "accum_kw", "0" );
                accum_kw = Double.Parse( value );
            }
            catch
            {
                pl_logger.WriteEntry( DEBUG,"Failed to get accum_kw from registry" );
            }
            try
            {
                value = (string) rk.GetValue( "watts", "0" );
                watts = Int64.Parse( value );
            }
            catch
            {
                pl_logger.WriteEntry( DEBUG,"Failed to get watts from registry" );
            }
            try
            {
                value = (string) rk.GetValue( "kwtdy", "0" );
                m_kwtdy = Double.Parse( value );
            }
            catch
            {
                pl_logger.WriteEntry( DEBUG,"Failed to get kwtdy from registry" );
            }
            try
            {
                value = (string) rk.GetValue( "kwmtd", "0" );
                m_kwmtd = Double.Parse( value );
            }
            catch
            {
                pl_logger.WriteEntry( DEBUG,"Failed to get kwmtd from registry" );
            }
            try
            {
                value = (string) rk.GetValue( "kwavg", "0" );
                m_kwavg = Double.Parse( value );
            }
            catch
            {
                pl_logger.WriteEntry( DEBUG,"Failed to get kwavg from registry" );
            }
            try
            {
                value = (string) rk.GetValue( "kwpeaktdy", "0" );
                m_kwpeaktdy = Double.Parse( value );
            }
            catch
            {
                pl_logger.WriteEntry( DEBUG,"Failed to get kwpeaktdy from registry" );
            }
            try
            {
                value = (string) rk.GetValue( "kwpeakmtd", "0" );
                m_kwpeakmtd = Double.Parse( value );
            }
            catch
            {
                pl_logger.WriteEntry( DEBUG,"Failed to get kwpeakmtd from registry" );
            }
            try
            {
                // Restoring days keeps the average's divisor, so after a restart the average
                // continues from the saved rollover count.
                value = (string) rk.GetValue( "days", "0" );
                days = Int64.Parse( value );
            }
            catch
            {
                pl_logger.WriteEntry( DEBUG,"Failed to get days from registry" );
            }
            // Reached after all reads, because every parse failure is caught above.
            rk.Close();
        }
    }
}
