using System;
using System.Collections;
using System.Windows.Forms;

namespace RALLADEX
{
/// <summary>
/// The pl_logger class acts as a storage area for logging events.
/// The class itself is a storage area with methods to access and
/// an event broadcaster so that interested clients can see the events.
/// </summary>
/// 
	/// <delegate ref="EventClient">
	/// Event client delegate.
	/// </delegates>

public class pl_logger
{
    //	Log warning levels
    /// <constants>
    /// Log warning level Insteon connection messages
    /// </constants>
    public const uint IL_ISY=0x0010;
    /// <constants>
    /// Log warning level thermostat messages
    /// </constants>
    public const uint IL_THRM=0x0020;
    /// <constants>
    /// Log warning level Initialization messages
    /// </constants>
    public const uint IL_INIT=0x0040;
    /// <constants>
    /// Log warning level Configuration messages
    /// </constants>
    public const uint IL_CONF=0x0080;
    /// <constants>
    /// Log warning level Microlan and PowerLinc messages
    /// </constants>
    public const uint IL_MLPI=0x0100;
    /// <constants>
    ///  Log warning level normal error messages
    /// </constants>
	public const uint IL_ERROR=0x00;
    /// <constants>
    ///  Log warning level warning messages
    /// </constants>
    public const uint IL_WARN=0x01;
    /// <constants>
    ///  Log warning level notification messages
    /// </constants>
	public const uint IL_NOTICE=0x02;
    /// <constants>
    ///  Log warning level debug messages
    /// </constants>
	public const uint IL_DEBUG=0x03;
	/// <events>
	/// logEntry is the atomic LogEntry class containing the timestamp
	/// and message text.
	/// <seealso cref="logEntry">
	/// </events>
	private class logEntry

	{
		private	DateTime	m_timestamp;
		private string		m_message;

		/// <property>
		/// Get/Set:  Formatted timestamp
		/// </property>
		public DateTime TimeStamp
		{
			get	{return m_timestamp;}
			set	{m_timestamp=value;}
		}

		/// <property>
		/// Get/Set:  Message text
		/// </property>
		public string Message
		{
			get	{return m_message;}
			set	{m_message=value;}
		}
	}

    /// <events>
    /// Event Delegate to notify event listeners.  Events are automatically
    /// sent if logging is enabled and logging warning level is <i>level</p>.
    /// <seealso cref="WriteEntry"/>
    /// </events>
	public delegate void EventClient(string msg);

    /// <properties>
    /// Returns true if event logging is enabled; else returns false.
    /// </properties>
    public static bool Enabled
    {
        get {return(m_enabled);}
        set	{m_enabled = value;}
    }

    /// <properties>
    /// Allow client application to manually set log warning level to
    /// allow writing log entries.  Defaults to IL_NOTICE.
    /// <seealso cref="pl_logger.IL_NOTICE"/>
    /// </properties>
    public static int Level
    {
        get	{return(m_level);}
        set	{m_level=value;}
    }

    /// <functions>
    /// Add log entry if enabled, regardless of the log warning level.
    /// <seealso cref="pl_logger.WriteEntry(uint,string)"/>
    /// <seealso cref="pl_logger.IL_NOTICE"/>
    /// <param>
    ///     msg:  string containing log entry.
    /// </param>
    /// </functions>
    public static void WriteEntry(string mesg)
	{
		// This overload ignores Level entirely; only the Enabled switch can suppress it.
		if(m_enabled==false)
			return;
		logEntry entry;
		entry = new logEntry();
		entry.TimeStamp = System.DateTime.Now;
		entry.Message = mesg;
		// The entry is stored before listeners run, so a listener that reads Events already sees
		// it.
		Events.Add(entry);
		NotifyAll(entry);
	}

    /// <functions>
    /// Add log entry with warning level <i>level</i> if enabled.
    /// <seealso cref="pl_logger.WriteEntry(uint,string)"/>
    /// <seealso cref="pl_logger.IL_NOTICE"/>
    /// <param>
    ///     level:  Log warning level <i>level</i>.
    /// </param>
    /// <param>
    ///     msg:  string containing log entry.
    /// </param>
    /// </functions>
    public static void WriteEntry(uint level, string mesg)
    {
        // Lower values are more severe, so an entry passes only when its level is at or below
        // m_level. With the default IL_NOTICE (2), IL_ERROR, IL_WARN and IL_NOTICE are kept and
        // IL_DEBUG (3) is dropped. The category constants from 0x0010 upward are larger than every
        // severity, so they pass only when Level is raised to at least that value.
        if(m_enabled==false || level>m_level)
            return;
        logEntry entry;
        entry = new logEntry();
        entry.TimeStamp = System.DateTime.Now;
        entry.Message = mesg;
        Events.Add(entry);
        NotifyAll(entry);
    }

    /// <functions>
    /// Concatenate log entries to a single string and return.
    /// <seealso cref="pl_logger.WriteEntry(uint,string)"/>
    /// <seealso cref="pl_logger.IL_NOTICE"/>
    /// </functions>
    public static new string ToString()
    {
        int		i;
        string	tempBuffer = "";
        for(i=0; i<Events.Count; i++)
        {
            logEntry entry = (logEntry)Events[i];
            // Each entry ends with a lone carriage return, not CR LF. Repeated string
            // concatenation makes the cost grow quadratically with the number of entries. An empty
            // log returns an empty string.
            tempBuffer=tempBuffer+entry.TimeStamp.ToString()
                +'\t' + " "
                +entry.Message + '\r';
        }
        return tempBuffer;
    }

    /// <functions>
    /// Clear all log entries.
    /// </functions>
    public static void Clear()
    {
        // Clearing does not notify listeners and does not reset Level or Enabled.
        Events.Clear();
    }


    /// <functions>
    /// Save log entries to file <i>fname</i>, clearing it if preexistent.
    /// <seealso cref="ToString()"/>
    /// <param>
    ///     fname:  string containing name of output file.
    /// </param>
    /// </functions>
	public static void Save(string fname)
	{
		try
		{
			// FileMode.Create truncates an existing file. If a write throws, the writer and stream
			// are not closed, because the close calls are inside the try.
			System.IO.FileStream file = new System.IO.FileStream(fname, System.IO.FileMode.Create);
			System.IO.StreamWriter writer = new System.IO.StreamWriter(file);
			int	i;
			for(i=0;i<Events.Count;i++)
			{
				logEntry entry = (logEntry)Events[i];
                writer.WriteLine(entry.TimeStamp.ToString()
                    + '\t' + " "
                    + entry.Message);
			}
			writer.Close();
			file.Close();
		}
		catch(Exception e)
		{
			// Any failure is reported in a modal dialog rather than thrown, so Save needs a UI
			// context and callers never see the error.
			MessageBox.Show("Failed to open "+fname+" for writing. -- "+e.Message
				,"Save Logfile Error",MessageBoxButtons.OK);
		}
	}

    /// <functions>
    /// Add Enent Client to Event distribution list.
    /// <see cref="RemoveClient(EventClient)">
    /// <param>
    ///     client:  delegate of client to add to Event
    ///         distribution list.
    /// </param>
    /// </functions>
    public static void AddClient(EventClient client)
			{m_notify_list=Delegate.Combine(m_notify_list,client);}

    /// <functions>
    /// Remove Enent Client from Event distribution list.
    /// <see cref="AddClient(EventClient)">
    /// <param>
    ///     client:  delegate of client to remove from Event
    ///         distribution list.
    /// </param>
    /// </functions>
    public static void RemoveClient(EventClient client)
			{m_notify_list=Delegate.Remove(m_notify_list,client);}

	/// <private>
	// NotifyAll generates a string with a formatted timestamp and
	// the event message and loops through all Event recipients
	// calling their delegate functions
	/// </private>
	private static void NotifyAll(logEntry entry)
	{
	string buffer;
	// This uses the same timestamp, tab and space layout as ToString and Save, so listener text
	// matches saved lines.
	buffer=entry.TimeStamp.ToString()+'\t'+" "+entry.Message;
		if(m_notify_list!=null)
		{
			// DynamicInvoke calls every combined client in order. If one throws, the exception
			// comes back to the WriteEntry caller, and clients later in the list are not called,
			// although the entry is already stored.
			m_notify_list.DynamicInvoke(new object[]{buffer});
		}
	}

	/// <private>
	//   Storage for log entries
	//		Events is publically viewable so calling routines
	//		may display (e.g. refresh at intervals) them as
	//		preferred.
	/// </private>
	public static ArrayList Events = new ArrayList();

	/// <private>
	//   Storage for event recipients
	/// </private>
	private static Delegate m_notify_list;

    /// <private>
    //   enable/disable logging
    /// </private>
    private static bool	m_enabled=true;

    /// <private>
    //   log warning level IL_NOTICE
    /// </private>
    private static int	m_level=(int)IL_NOTICE;
}
}
