namespace RALLADEX
{
    using System;

	// //////////////////////////////////////////////////////////
	// iPlugin is the stateless safe callable external object
	// interface definition.
	//////////////////////////////////////////////////////////
	public interface iPlugin
	{
		// Show 'About' dialog that defines software version,
		// author and copyright
		string	doAbout();

		// Show software settings dialog, if any
		void	doSettings();

		// iPlugin object returns internal reference of initialized utility object
		// that defines the functional capability available from the
		// plugin to the calling code.
		int		doReference(ref Object serverRef);

		// All calls to iPlugin must call appropriately encapsulated
		// eService method.  Encapsulation of the server object protects
		// the software application server code.
		void	doCommand(string strCmd, string strClient);

		// Startup must be called first from the software application
		// framework with a valid service address and listening port
		// to initialize the interface.
		void	doStartup(string strServer);

		// Shutdown closes/releases the service interface
		void	doShutdown(string strServer);
	}

}
