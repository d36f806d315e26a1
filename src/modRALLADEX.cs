namespace RALLADEX
{
	public sealed class modRALLADEX
	{

    //	Registration related items
		public const string BaseRegistryKey = "HKEY_LOCAL_MACHINE\\Software\\Cinemar\\RALLADEX.NET";

		// MasterLink related items...
  		public const int MLCapabilitiesNone = 0x00;
		/// <summary>
		/// Capability bits are OR-ed together into the value doReference returns, so each must stay
		/// a distinct power of two.
		/// </summary>
		public const int MLCapabilitiesSVars = 0x01;
		public const int MLCapabilitiesStartup = 0x02;
		public const int MLCapabilitiesReg = 0x04;
		public const int MLCapabilitiesFamily = 0x08;
		public const int MLCapabilitiesShutdown = 0x10;
		public const int MLCapabilitiesSubscription = 0x20;
		public const int MLCapabilitiesNotify = 0x40;
		public const int MLCapabilitiesReady = 0x80;
		public const string MLFamilyName = "DoNothing";

  	    /// <summary>
		/// The following Constant Values are specific to this plug-in:
		/// </summary>
		public const long ProductID = 14;			// Get This From Cinemar
		/// <summary>
		/// Product name, version and registration values shown in the About dialog and used for
		/// licensing.
		/// </summary>
		public const string ProductName = "RALLADEX .NET Driver for MLServer"; //Name as shown in the About Dialog
		public const string AltProductName = "RALLADEX"; //Alternate Name to check and/or register on MasterLink
		public const long ProductMajorVersion = 1;  //Your Product Versions
		public const long ProductMinorVersion = 0;	//Your Product Versions
		public const string ProductHash = "<PRODUCT_HASH>";
		public const string ProductGUID = "{2C956903-22DC-44E2-8E53-BE375055A8A2}";
		public const string ProductEval = "<EVALUATION_KEY>";		// Give Some Evaluation run time
		
		//If you wish to have a Purchase Now Button, set this to the fully qualified URL to redirect the user to.
		public const string PurchaseURL = "http://www.plugins.example/rallaDex/";


  		//Public Property Variables to Handle Registration
		public static bool IsLicensed;
		/// <summary>
		/// Registration state filled in at run time; defaults to unlicensed with zero units until
		/// set.
		/// </summary>
		public static long LicensedUnits;
    public static long ActivatedUnits;

	}
}
