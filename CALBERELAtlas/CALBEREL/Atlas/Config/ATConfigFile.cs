namespace CALBEREL.Atlas.Config
{
    /// <summary>Values of the server's configuration file that the modules read; the host sets them.</summary>
    public static class ATConfigFile
    {
        /// <summary>Write SIP message bodies into the federation trace.</summary>
        public static bool FederationLogBody { get; set; }

        /// <summary>When set, only traces concerning an address that contains this text are written.</summary>
        public static string FederationTraceUriFilter { get; set; }
    }
}
