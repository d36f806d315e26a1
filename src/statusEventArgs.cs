using System;

namespace RALLADEX
{
    /// <summary>
    /// Carries to status subscribers whether the monitor link is up and the poll interval in
    /// seconds, both fixed at construction.
    /// </summary>
    public class statusEventArgs : EventArgs
    {
        private bool m_status;
        private int m_interval;

        public statusEventArgs(Boolean status, int interval)
        {
            m_interval = interval;
            m_status = status;
        }

        public Boolean Status
        {
            get { return m_status; }
        }

        public int Interval
        {
            get { return m_interval; }
        }
    }
}
