using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

using System.Diagnostics;
using System.Windows.Forms;

using XpTel3Lib;
using CALBEREL.Atlas.Telephony.PBX.Broadsoft;


namespace CALBEREL.Atlas.Telephony.PBX
{
	/// <summary>
	/// BroadsoftPbx - Implementation of a <see cref="CALBEREL.Atlas.Telephony.PBX.TelPbx"/> for BroadSoft/BroadWorks PBX systems. (<seealso cref="TelServices.TelPbxManager"/>)
	/// </summary>
	/// <remarks>
	/// Coresponding to the classes BroadsoftPbx and BroadsoftLine.
	/// 
	/// BroadsoftPbx - Implementation of a TelPbx for BroadSoft/BroadWorks PBX systems. (TelPbxManager).
	/// BroadsoftLine - Implementation of a TelLine for Broadsoft/BoadWorks Pbx's (Pbx).
	/// </remarks>
	[ComVisible(true)]
	[Guid("682BABAD-DEEE-4388-8D0B-052699186307")]
	[ProgId("BroadsoftPbx.PhoneCmd")]
	[ClassInterface(ClassInterfaceType.None)]
	public sealed partial class BroadsoftPbx
		: TelPbx, IDisposable
	{
		/// <summary>
		/// Must stay identical to the class's Guid attribute. It is published as SystemCLSID and
		/// used for COM category registration.
		/// </summary>
		private static readonly Guid BroadsoftPbxComGuid = new Guid("682BABAD-DEEE-4388-8D0B-052699186307");
		/// <summary>
		/// Static, so it is shared by all instances and each instance's trace gets its own number,
		/// e.g. BSPbx(0), BSPbx(1).
		/// </summary>
		private static readonly IdFactory PbxIdFactory = new IdFactory(0);
		
		#region internal member

		/// <summary>
		/// Rebuilt from the "AdaptAddressNumbers" property on every Start and whenever that
		/// property is changed.
		/// </summary>
		internal readonly RegExpArray AdaptAddressNumbers = new RegExpArray(RegExpArray.enumMode.Valid, "AdaptAddressNumbers");
		/// <summary>
		/// A per-instance counter. Its value is appended to the conference call ids that
		/// NextConferenceCallId produces.
		/// </summary>
		internal readonly IdFactory ConferenceIdFactory = new IdFactory(0);
		
		/// <summary>
		/// Stop sets this to true before disconnecting, so that HandleStateChanged ignores
		/// connection events during shutdown. Start clears it again.
		/// </summary>
		private bool m_disconnecting;
		private readonly BSAuthenticationManager m_authenticationManager;
		private readonly XMLCoding m_coding;
		private readonly BSConnection m_connection;
		
		#endregion // internal member

		#region Constructor

		/// <summary>
		/// Init must run before the event subscription and the connection setup, because RegCfgPbx
		/// returns early until the instance is initialized.
		/// </summary>
		public BroadsoftPbx()
		{
			// Important to set ALL generic defaults!!!
			// listing will match (trim the TelPbx.TelPbxDefaults.Guid.) 			

			// The defaults for the generic public part coresponding to the TelPbx, TelLine and Telephone capabilities.
			var propPbx = new List<Property>()
			{
				// Attributes to clarify what functionalities are supported. (add only new else change the version nr.)
				new TelProperty("Version", Property.PropertyType.Integer, Property.PropertyFlag.ReadOnly, 4096),

				new TelProperty("SystemCLSID", Property.PropertyType.String, Property.PropertyFlag.ReadOnly, BroadsoftPbxComGuid.ToString("B")),
                new TelProperty("SystemName", Property.PropertyType.String, Property.PropertyFlag.ReadOnly, "Broadsoft/Broadworks Pbx"),
                // ReadOnly set in Init
				new TelProperty("SystemFlags", Property.PropertyType.Integer, Property.PropertyFlag.ReadOnly, enumLineFlags.Observed | enumLineFlags.Interactive | enumLineFlags.AddressingIsSupported | enumLineFlags.SupportsMonitoring | enumLineFlags.SupportsMonitoringOnly | enumLineFlags.SupportsPickearConsulations),

				// Preset and read only line name.				
				new TelProperty("LineName", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty), // do not access without lock, use LineName.
				new TelProperty("LineNameDescription", Property.PropertyType.String, Property.PropertyFlag.ReadOnly, string.Empty),
				new TelProperty("LineCfgDlgDescription", Property.PropertyType.String, Property.PropertyFlag.ReadOnly, string.Empty),

				// Global property; Is checked/replaced when an external number is requested/set.
				new TelProperty("ReplaceNumbers", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),
				// Global property; Is checked when an external number is requested/set.
				new TelProperty("FilterNumbers", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),

				// Important: Public must match the Atlas TelServices.PbxConfigCapabilities.PbxConfigEntryName in order to mark this property for fetch.
				// If not set else defaults to LineName.
				new TelProperty("PbxName", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),

				// Defines the connection type: http | https | .. (default "http")
				new TelProperty("BSConnectionType", Property.PropertyType.String, Property.PropertyFlag.Empty, nameof(BSConnectionType.http)),

				// Hostname or IP address (empty default)
				new TelProperty("BSConnectionHost", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),
				// Port value default = 80
				new TelProperty("BSConnectionPort", Property.PropertyType.Integer, Property.PropertyFlag.Empty, 80),
				// Flags
				new TelProperty("BSConnectionFlags", Property.PropertyType.Integer, Property.PropertyFlag.Empty, (int)BSConnectionFlags.Empty),

                // UserName for Authentication
                new TelProperty("BSAuthenticationName", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),
				// Password for Authentication
				new TelProperty("BSAuthenticationPwd", Property.PropertyType.String, Property.PropertyFlag.AlwaysWriteOnly, string.Empty),

				// Dependent on the BSSystemClass
				new TelProperty("BSUriPrefix", Property.PropertyType.String, Property.PropertyFlag.Empty, "com.broadsoft"),
				// BroadWorks | BroadCloud | DLAN
				new TelProperty("BSSystemClass", Property.PropertyType.String, Property.PropertyFlag.Empty, BroadsoftPbx.BSSystemClass.DLAN),

                // Global -> Reseller
                new TelProperty("BSEnterpriseUserName", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),

				// (BroadWorks 22)
				new TelProperty("BSPagingMaxCount", Property.PropertyType.Integer, Property.PropertyFlag.Empty, 30), // default max paging lines is 30

                // true -> On GetLineState() the method BSAuthentUser() is called which means the user, connected via the line, is
                // authentificated and his role's are set. Note: This call may take up to some seconds!
                // false -> BSAuthentUser() is not called, methods depending on CreateOperation()/xsi-schema-client=true are not
                // available (e.g. user management functions).
                new TelProperty("BSCallControlUserAuthentication", Property.PropertyType.Boolean, Property.PropertyFlag.Empty, false),

                // The proxy which is used to to find and to connect the server. A service enabled proxy must be used.
                // If not set the current system/default proxy is used.
                new TelProperty("WebProxyEnabled", Property.PropertyType.Boolean, Property.PropertyFlag.Empty, false),
                new TelProperty("WebProxyHost", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),
                new TelProperty("WebProxyPort", Property.PropertyType.Integer, Property.PropertyFlag.Empty, 80),
				new TelProperty("WebProxyUserName", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),
				new TelProperty("WebProxyUserPwd", Property.PropertyType.String, Property.PropertyFlag.AlwaysWriteOnly, string.Empty),

				new TelProperty("LocalIP", Property.PropertyType.String, Property.PropertyFlag.Empty, "0.0.0.0"),
				new TelProperty("ConnectionTimeout", Property.PropertyType.Integer, Property.PropertyFlag.Empty, 30000),

				new TelProperty("ServicePointConnectionLimit", Property.PropertyType.Integer, Property.PropertyFlag.Empty, 10), // default 10

                // Reg/cfg Settings
                new TelProperty("EnableRegCfg", Property.PropertyType.Boolean, Property.PropertyFlag.Empty, false),

				// Logging
				new TelProperty("LogFile", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),
				new TelProperty("LogMode2", Property.PropertyType.Integer, Property.PropertyFlag.Empty, (int)enumLogModes2.Off),
				new TelProperty("LogLevel", Property.PropertyType.Integer, Property.PropertyFlag.Empty, (int)TraceLevel.Off),
				new TelProperty("LogCommand", Property.PropertyType.Integer, Property.PropertyFlag.Empty, (int)enumLogCommands.None),

                new TelProperty("AdaptAddressNumbers", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),
            };

			// Coresponding to the PbxProperties defined in Line.cs. (add only new else change the version nr.)
			var propLine = new List<Property>()
			{
				// Some of the settings similar to BSProperties.cs (BSPropertyEntry) like LineFlags etc.

				// Public remark: currently only used for an external call voice mail service.
				new TelProperty("LineName", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),

				new TelProperty("LineGUID", Property.PropertyType.TelGuid, Property.PropertyFlag.Empty, Guid.Empty),

                // Needed for rules in case of e.g. an external call voice mail service.
                new TelProperty("LineNameExternal", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),

                // Public remark: Note the setter automatically increments the address database (e.g. *LineAddress1*, *LineAddress2*, ..)
				// Important: Is currently used to verify presence of a register configuration.
                new TelProperty("LineAddress", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),
				new TelProperty("LineAddress0", Property.PropertyType.String, Property.PropertyFlag.AlwaysReadOnly, string.Empty), // synonym for LineAdresses[0]
				new TelProperty("LineAddresses", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, 1), // numbers of *LineAddress* variations, default 1.
				new TelProperty("LineAddressID", Property.PropertyType.Integer, Property.PropertyFlag.Empty, 0),

				// Public remark: Note the setter automatically increments the address database (e.g. *BSExtension1*, *BSExtension2*, ..)
				new TelProperty("BSUserId", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),
				new TelProperty("BSUserId0", Property.PropertyType.String, Property.PropertyFlag.AlwaysReadOnly, string.Empty), // synonym for BSExtension[0]

				new TelProperty("BSCallEventPackage", Property.PropertyType.String, Property.PropertyFlag.Empty, "AdvancedCall"),
				new TelProperty("BSFlags", Property.PropertyType.Integer, Property.PropertyFlag.Empty, 342L),

                // Needed for external call voice mail service (default *86)
                new TelProperty("BSVoiceMailNumber", Property.PropertyType.String, Property.PropertyFlag.Empty, "*86"),				

				new TelProperty("BSHandoverKey", Property.PropertyType.String, Property.PropertyFlag.Empty, "*11"),

				new TelProperty("CnoServiceRegKey", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),
				new TelProperty("CnoServiceStream", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),

				new TelProperty("TagString", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty),
				new TelProperty("TagLong", Property.PropertyType.Integer, Property.PropertyFlag.Empty, 0),
                
				// Default
				//	  LineFlags = Observed |
				//				  Interactive |
				//				  AddressingIsSupported |
				//				  SupportsMonitoring |
				//				  SupportsMonitoringOnly |
				//				  SupportsPickearConsulations
				new TelProperty("LineFlags", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, enumLineFlags.Observed | enumLineFlags.Interactive | enumLineFlags.AddressingIsSupported | enumLineFlags.SupportsMonitoring | enumLineFlags.SupportsMonitoringOnly | enumLineFlags.SupportsPickearConsulations),

				// Atlas: call services are fixed 
				new TelProperty("TransferModes", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, 0),

				// Atlas: call services are fixed 
				new TelProperty("CompleteModes", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, 0),

				new TelProperty("Features", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, 0),

				// Atlas: Features supporting events
				new TelProperty("FeaturesWithEvents", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, 0),

				// Atlas: Features not supporting events (fallback; polling intervall)[milliseconds]
				new TelProperty("FeaturesReadonly", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, 0),
				
				new TelProperty("CallInfos", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, 0),

				// Atlas: Call Infos supporting events
				new TelProperty("CallInfosWithEvents", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, 0),

				// Atlas: Call Infos not supporting events (fallback; polling intervall)[ms]
				new TelProperty("CallInfosReadonly", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, (int)enumCallInfo.Empty),
                
				// Atlas: Line pickup is not supported. 
				new TelProperty("LinePickupFlags", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, (int)enumPickup.Empty),

				new TelProperty("FeatureForwardFlags", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, 0),

				// Atlas: Conferecence is handled in client
				new TelProperty("MaxConferenceCalls", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, 0),

				// Atlas: Agent and duty features are not supported
				new TelProperty("AgentStates", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, 0),
				new TelProperty("AgentMaxGroups", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, 0),

				// Atlas: no secure T130
				new TelProperty("Secure", Property.PropertyType.Boolean, Property.PropertyFlag.AlwaysReadOnly, false),
				
				// Default
				// CSTADeviceCategory = XpLib.CSTA_DEVICE_CATEGORY.Phone
				new TelProperty("CSTADeviceCategory", Property.PropertyType.Integer, Property.PropertyFlag.AlwaysReadOnly, (int)CSTA.DeviceCategory.Phone),

                // TelServices.LineConfigCapabilities.LineClassEntryName (default generic)
                new TelProperty("LineClass", Property.PropertyType.String, Property.PropertyFlag.AlwaysReadOnly, "bs"),



                // No Pbx Specific Properties


				new TelProperty("CallInfosExternal", Property.PropertyType.Integer, Property.PropertyFlag.Empty, (int)enumCallInfo.Empty),

				new TelProperty("MaskLineFlags", Property.PropertyType.Integer, Property.PropertyFlag.Empty, -1),
				new TelProperty("MaskTransferModes", Property.PropertyType.Integer, Property.PropertyFlag.Empty, -1),
				new TelProperty("MaskCompleteModes", Property.PropertyType.Integer, Property.PropertyFlag.Empty, -1),
				new TelProperty("MaskLinePickupFlags", Property.PropertyType.Integer, Property.PropertyFlag.Empty, -1),
				new TelProperty("MaskFeatures", Property.PropertyType.Integer, Property.PropertyFlag.Empty, -1),
				new TelProperty("MaskLineStateFlags", Property.PropertyType.Integer, Property.PropertyFlag.Empty, -1),
				new TelProperty("MaskCallStateFlags", Property.PropertyType.Integer, Property.PropertyFlag.Empty, -1),
				new TelProperty("MaskCallStateFlags2", Property.PropertyType.Integer, Property.PropertyFlag.Empty, -1),
				new TelProperty("MaskCallInfos", Property.PropertyType.Integer, Property.PropertyFlag.Empty, -1),
				new TelProperty("MaskPickupStates", Property.PropertyType.Integer, Property.PropertyFlag.Empty, -1),
				new TelProperty("MaskDropStates", Property.PropertyType.Integer, Property.PropertyFlag.Empty, -1),
				new TelProperty("MaskAgentStates", Property.PropertyType.Integer, Property.PropertyFlag.Empty, -1),
				new TelProperty("EventFilter", Property.PropertyType.Integer, Property.PropertyFlag.Empty, enumEventFilter.All),
				new TelProperty("LineChangeFilter", Property.PropertyType.Integer, Property.PropertyFlag.Empty, (enumLineChange)(-1)),
				new TelProperty("PhoneChangeFilter", Property.PropertyType.Integer, Property.PropertyFlag.Empty, enumPhoneChange.Empty),
				new TelProperty("FeatureFilter", Property.PropertyType.Integer, Property.PropertyFlag.Empty, enumFeatures.DivertDestination | enumFeatures.DivertAll | enumFeatures.DivertOff | enumFeatures.DivertSalutation | enumFeatures.DivertMSN),
				new TelProperty("AgentChangeFilter", Property.PropertyType.Integer, Property.PropertyFlag.Empty, enumAgentChange.Empty),
				new TelProperty("CallChangeFilter", Property.PropertyType.Integer, Property.PropertyFlag.Empty, (enumCallChange)(-1)),
				new TelProperty("CallInfoFilter", Property.PropertyType.Integer, Property.PropertyFlag.Empty, (enumCallInfo)(-1)),
				new TelProperty("CallNumberFilter", Property.PropertyType.Integer, Property.PropertyFlag.Empty, enumCallNumbers.All),
				new TelProperty("EnableAgent", Property.PropertyType.Boolean, Property.PropertyFlag.Empty, false),
				new TelProperty("EnablePhone", Property.PropertyType.Boolean, Property.PropertyFlag.Empty, false),
				new TelProperty("EnableAutoLineOpen", Property.PropertyType.Boolean, Property.PropertyFlag.Empty, false),
				new TelProperty("UTCTime", Property.PropertyType.Boolean, Property.PropertyFlag.Empty, false),
				new TelProperty("DisablePBXTime", Property.PropertyType.Boolean, Property.PropertyFlag.Empty, false),
				new TelProperty("OpenTimeout", Property.PropertyType.Integer, Property.PropertyFlag.Empty, 10000),
				new TelProperty("UpdateCapsTimeout", Property.PropertyType.Integer, Property.PropertyFlag.Empty, 4000),
				new TelProperty("CloseTimeout", Property.PropertyType.Integer, Property.PropertyFlag.Empty, 2000),

			}; // propLine.

			// Static non changeable defaults.
			var propStatic = new List<Property>()
			{
                new TelProperty("BSUserId", Property.PropertyType.String, Property.PropertyFlag.Empty, string.Empty), // No variations allowed.
            }; // The static defaults.
                       
			// Initialize base.
			Init(propPbx, propLine, propStatic);

			// Pbx change events.
			OnPropertyChange += EvtOnPropertyChange;

			// Must be created before m_connection, because the connection receives the Coding
			// property, which returns this field.
			m_coding = new XMLCoding(Trace);

			// The connection shares this instance's trace, so its output goes to the same log as
			// the pbx.
			m_connection = new BSConnection(this.Coding, Trace);

			// Created after the connection, since the manager is given this fully set-up pbx.
			m_authenticationManager = new BSAuthenticationManager(this, Trace);

			// Update connection state.
			m_connection.StateChanged += HandleStateChanged;

			// Applies the registry configuration at construction time. It has an effect only if
			// EnableRegCfg is true and the pbx is Disconnected.
			RegCfgPbx();

            Test();

		} // Constructor.
		#endregion


		#region IDisposable Implementation 
		/// <summary>
		/// Does dispose.
		/// </summary>
		public void Dispose()
		{
			// Unsubscribes first, so that property resets done during Deinit do not re-enter the
			// change handler.
			OnPropertyChange -= EvtOnPropertyChange;
			m_connection.Dispose();
			Deinit();
			Trace.Flush();
		} // Dispose().		
		
		/// <summary>
		/// Handles property changes.
		/// </summary>
		/// <param name="a_prop"></param>
		/// <param name="a_oldValue">readonly -> a_oldValue == null</param>
		/// <param name="a_allowed"></param>
		void EvtOnPropertyChange(Property a_prop, object a_oldValue, ref bool a_allowed)
		{
			// A null a_oldValue marks a read-only or initial set. Several cases below skip their
			// side effect in that situation.
			switch (a_prop.Name)
			{
				// The three logging settings are applied together. Whichever one changes, the
				// current values of all three are passed to SetLogging.
				case "LogFile":
				case "LogLevel":
				case "LogMode2":
					// All delayed
					if (a_oldValue == null)
						break;
					// The change is accepted before SetLogging runs, so the new value is already
					// visible when the properties are read back.
					a_allowed = true;
					SetLogging(Properties["LogFile"].GetValue<string>(), Properties["LogMode2"].GetValue<enumLogModes2>(), Properties["LogLevel"].GetValue<int>());
					break;
				// LogCommand acts as a one-shot trigger. It is executed only on a real change and
				// then reset to None, so the same command can be issued again.
				case "LogCommand":
					a_allowed = true;
					if (a_oldValue != null)
						ExecuteLogCommand((int)a_prop.Value);
					SetProperty("LogCommand", (int)enumLogCommands.None, false);
					break;
				// On a real change, the registry configuration is re-applied at once. RegCfgPbx
				// itself still ignores it unless the pbx is Disconnected.
				case "EnableRegCfg":
					if (a_oldValue == null)
						break;
					RegCfgPbx();
					break;
				// The address rules are rebuilt only when the change was accepted by an earlier
				// handler.
				case "AdaptAddressNumbers":
					if (!a_allowed)
						break;
					AdaptAddressNumbers.Initialize(a_prop.GetValue<string>());
					Trace.TRACE_Information(AdaptAddressNumbers);
					break;
                // The system class decides the URI prefix and other defaults, so default
                // properties are reinitialized once the change is accepted.
                case "BSSystemClass":
                    if (!a_allowed)
                        break;
                    Lines.Snapshot.ForEach(x =>
                    {
                        OnInitDefaultProperties();
                    });
                    Trace.TRACE_Information(() => $"{nameof(BSSystemClass)} changed: {a_prop?.Value}", TraceLevel.Error);
                    break;
			} // switch
		} // EvtOnPropertyChange().
		#endregion IDisposable Implementation 


		#region COM Roothandler implementation
		/// <summary>
		/// RegisterFunction - Com register.
		/// </summary>
		/// <param name="t"></param>
		/// <remarks>Use compiler switch /reg:include.</remarks>
		[ComRegisterFunction]
		public static void RegisterFunction(Type t)
		{
			// Registration callbacks receive the type being registered. The COM category is added
			// only for this exact type.
			if (t == typeof(BroadsoftPbx))
				TelPbx.RegisterComCat(BroadsoftPbxComGuid, PhoneCmdComCategoryGuid);
		} // RegisterFunction().

		/// <summary>
		/// UnregisterFunction - Com unregister.
		/// </summary>
		/// <param name="t"></param>
		/// <remarks>Use compiler switch /reg:include.</remarks>
		[ComUnregisterFunction]
		public static void UnregisterFunction(Type t)
		{
			// Mirrors RegisterFunction. The category is removed only for this exact type.
			if (t == typeof(BroadsoftPbx))
				TelPbx.UnregisterComCat(BroadsoftPbxComGuid, PhoneCmdComCategoryGuid);
		} // UnregisterFunction().
		#endregion COM Roothandler implementation 
		

		#region Pbx Implementation
		/// <summary>
		/// Start.
		/// </summary>
		public override void Start()
		{
			// Start is not allowed before Init has populated the properties.
			VerifyInitialized();
			
			// Update the Log settings
			SetLogging(Properties["LogFile"].GetValue<string>(), Properties["LogMode2"].GetValue<enumLogModes2>(), Properties["LogLevel"].GetValue<int>());
			Trace.TRACE_Always("Try enter");

			Stopwatch sw = null;
			try
			{
				// This one budget covers both the connect and the later wait for in-service. The
				// default is 30000 ms.
				var timeout = TimeSpan.FromMilliseconds(Properties["ConnectionTimeout"].GetValue<int>());
			
				// Connecting is serialized with other operations that lock SyncRoot.
				using (var l = TimedLock.Lock(SyncRoot))
				{
					AdaptAddressNumbers.Initialize(Properties["AdaptAddressNumbers"].GetValue<string>());
					Trace.TRACE_Information(AdaptAddressNumbers);

					Trace.TRACE_Always(() => "Connecting to system=" + Properties["BSSystemClass"].GetValue<string>() + "....");

					// Cleared before connecting, so that connection state events raised from now
					// on update the pbx state.
					m_disconnecting = false;

					// Registry values must be copied into the properties before they are read
					// below. Otherwise a registry configuration would not take effect until the
					// next Start.
					RegCfgPbx();

					// Connection.

					// Caution: Connect() is async 'per se'!
					sw = Stopwatch.StartNew();

                    // Null means no explicit proxy. Per the property comment, the system default
                    // proxy is then used.
                    ValueTuple<string, int, string, string>? proxy = default;
                    if (Properties["WebProxyEnabled"].GetValue<bool>())
                    {
                        proxy = (Properties["WebProxyHost"].GetValue<string>(),
                            Properties["WebProxyPort"].GetValue<int>(),
                            Properties["WebProxyUserName"].GetValue<string>(),
                            Properties["WebProxyUserPwd"].GetValue<string>());
                    }
                    // ConnectAsync yields a pair: Item1 tells whether it succeeded, and Item2
                    // holds the error if there was one.
                    var task = Connection.ConnectAsync(Properties["BSConnectionType"].GetValue<BSConnectionType>(),
                        (
                            Properties["BSConnectionHost"].GetValue<string>(),
						    Properties["BSConnectionPort"].GetValue<int>(),
						    new BSAuthentication(Properties["BSAuthenticationName"].GetValue<string>(), Properties["BSAuthenticationPwd"].GetValue<string>()),
						    Properties["BSConnectionFlags"].GetValue<BSConnectionFlags>()
					    ),
                        proxy,
                        Properties["BSUriPrefix"].GetValue<string>(),
						((string)Properties["LocalIP"].GetValue<string>()).ToIPAddress(System.Net.IPAddress.Any),
						Properties["BSPagingMaxCount"].GetValue<int>(),
						Properties["ServicePointConnectionLimit"].GetValue<int>());
						
					// Wait ...
					if (!task.Wait(timeout))
						throw new TelException(enumTelErrors.TEL_E_IO, this, "Connect timeout");
					// An error from the connection is rethrown as is. ApplicationException is
					// handled separately below so that authentication failures can be reported.
					if (task.Result.Item2 != null)
						throw task.Result.Item2;
					// A false result with no error is still reported as an I/O failure.
					if (!task.Result.Item1)
						throw new TelException(enumTelErrors.TEL_E_IO, this, "Unknown error");

					// .. never blocks here anymore.
					FireOnPbxState(PbxState.Connected);

					// Called by hand, because the connection may already have raised StateChanged
					// before the pbx became Connected. The handler only acts once Connected is
					// set.
					HandleStateChanged(this, EventArgs.Empty);
				} // using l

				// The time left after connecting is used for the in-service wait. Example: a 30000
				// ms timeout with 12 s spent connecting leaves 18 s. If nothing is left, a 5 ms
				// minimum is used.
				timeout =  timeout - sw.Elapsed;
				if (timeout < TimeSpan.Zero)
					timeout = TimeSpan.FromMilliseconds(5);

				// Wait for inservice (outside of lock)
				using var waitInservice = new Tasks.TelAwaitState<BroadsoftPbx, bool>(this, c => (c.State != PbxState.Connected, c.State.IsInservice()));
				// This wait runs outside the lock, because the state change it waits for is fired
				// by HandleStateChanged.
				waitInservice.CheckResult();

				waitInservice.Task.Wait(timeout);
			}
			catch (TelException ex)
			{
				Trace.TRACE_Error(ex);
				throw;
			}
			catch (ApplicationException ex)
			{
				// Intercept unathorized.
				if (ex.Data.Contains("Unauthorized"))
				{
					// An Unauthorized marker in the exception data is forwarded to authentication
					// listeners as HTTP 401 before the error is wrapped.
					BSAuthenticationManager.RaiseUserAuthenticationChanged(ex.Data["UserAuthentication"] as BSUserAuthentication, false, System.Net.HttpStatusCode.Unauthorized);
				}

				Trace.TRACE_Error(ex);
				// Every failure leaves Start as a TelException with TEL_E_IO.
				throw new TelException(enumTelErrors.TEL_E_IO, this, ex.Message);
			}
			catch (Exception ex)
			{
				Trace.TRACE_Error(ex);
				throw new TelException(enumTelErrors.TEL_E_IO, this, ex.Message);
			}
			finally
			{
				Trace.TRACE_Always("Exit");
				Trace.Flush();
				// sw stays null if an exception is thrown before connecting begins.
				sw?.Stop();
			}
		} // Start().
		
		/// <summary>
		/// Stop.
		/// </summary>
		public override void Stop()
		{
			VerifyInitialized();

			Trace.TRACE_Always("Try enter");

			try
			{
				// Holds the same lock as Start, so a stop cannot interleave with a connect that is
				// in progress.
				using (var l = TimedLock.Lock(SyncRoot))
				{
					// To prevent from unnecessary data processing while shutdown!
                    m_disconnecting = true;

                    // This call forces to the XPLib to close all.
					Trace.TRACE_Always("Disconnecting...");
					// Disconnect completes while the lock is held. The line and pbx states are
					// fired only afterwards.
					Connection.DisconnectAsync().Wait();
                    FireOnLineState(enumLineStates.Uninitialized); // (Property LineState = "Uninitialized")
                    FireOnPbxState(PbxState.Disconnected);
				} // using l
			} 
			catch (Exception ex)
			{
				// Stop does not rethrow. Failures are only logged, so shutdown always continues.
				Trace.TRACE_Error(ex);
			}

			Trace.TRACE_Always("Exit");

            // File tracing is turned off only after the final Exit entry has been written.
            Trace.DisableFileTrace();
        } // Stop().		
		#endregion // Pbx Implementation


		/// <summary>
		/// StateDescription - Use this property if you need additional info to the provides States. Some additional info is added by the base.
		/// </summary>
		public override string[] StateDescription
		{
			get
			{
				try
				{
					var list = new List<string>();
					list.Add("BroadsoftPbx.dll");
					list.Add("    Version: " + TelServices.AssemblyInfo.FileVersion);
					list.Add($"    State: {State}");
					var lines = Lines.Snapshot;
					// SimpleState bit 1 marks an open line and bit 2 an in-service line. Example:
					// three lines with states 3, 1 and 0 give 3 / 2 / 1.
					list.Add($"    Lines (Count/Open/Inservice): {lines.Count} / {lines.Count(x => ((int)x.SimpleState & 1) != 0)} / {lines.Count(x => ((int)x.SimpleState & 2) != 0)}");
					if (m_authenticationManager.Enabled)
						list.Add($"    Authentications: {m_authenticationManager.Count}");
					else
						list.Add($"    Authentications: disabled");
                    return list.ToArray();
				}
				catch { }

                // If gathering the details fails for any reason, the base description is shown
                // instead.
                return base.StateDescription;
			}
		} // StateDescription.

		/// <summary>
		/// CreateLine - A virtual factory that creates a TelLine corrspanding to this TelPbx implementation.
		/// </summary>
		/// <returns>Returns the TelLine.</returns>
		protected override Line CreateLine()
		{
			return new BroadsoftLine();
		}

		/// <summary>
		/// Create a trace.
		/// </summary>
		/// <returns></returns>
		protected override TelTrace CreateTrace()
		{
			// Tracing starts with sources off and Info level. Start later applies the configured
			// log settings through SetLogging.
			return new TelTrace($"BSPbx({PbxIdFactory.NextId})", SourceLevels.Off, TraceLevel.Info)
			{
				EnableFileInfo = true
			};
		}// CreateTrace() 

		/// <summary>
		/// ShowConfigDialog - Dynamic/runtime registrar configurator. 
		/// </summary>
		/// <param name="a_hWndParent"></param>
		public override void ShowConfigDialog(int a_hWndParent)
		{
			try
			{
				// The dialog edits the registry configuration, so it is only available in
				// registry-configuration mode.
				if (!Properties["EnableRegCfg"].GetValue<bool>())
				{
					throw new InvalidOperationException("ConfigDialog is only available when setting 'EnableRegCfg' is true.");
				}

				var cfg = new RegCfg(Trace);
				cfg.Read();
				var dlg = new ConfigDlg(cfg, Trace);
				if (dlg.ShowDialog(new HWnd(a_hWndParent)) == DialogResult.OK)
				{
					// The configuration is applied to the properties only if it was written
					// successfully. It still takes effect only while Disconnected.
					if (cfg.Write())
						RegCfgPbx(cfg);
				}
			}
			catch (Exception ex)
			{
				Trace.TRACE_Error(ex);
				throw;
			}
		} // ShowConfigDialog().		


		/// <summary>
		///  Helper method for the RegCfg
		/// </summary>
		/// <param name="a_installedLines"></param>
		protected override void RegCfgInstalledLines(InstalledLines a_installedLines, ref int a_lastRegCfgHashValue)
		{
			// Without registry configuration, the installed lines are left untouched.
			if (!Properties["EnableRegCfg"].GetValue<bool>())
				return;
			RegCfg cfg = new RegCfg(Trace);
			// A missing or unreadable registry entry clears all lines and resets the hash, so that
			// the next successful read rebuilds the list.
			if (!cfg.Read())
			{// If a registry entry does not exist or is corrupt give up.
                a_installedLines.Clear();
                a_lastRegCfgHashValue = default;
				return;
			}
			// The hash covers only the line name and address. Any other registry change does not
			// rebuild the installed lines.
			int hashValue = $"{cfg.LineName}|{cfg.LineAddress}".GetHashCode();
			if (a_lastRegCfgHashValue != hashValue)
			{
				a_installedLines.Clear();
				// Exactly one line is installed from the registry, with an empty Guid.
				a_installedLines.Add(cfg.LineName, Guid.Empty, cfg.LineAddress); // .. empty url is by design.
			}
			a_lastRegCfgHashValue = hashValue;
		}


		// TelPbxExtensions.

		/// <summary>
		/// IsValidAddressAsync.
		/// </summary>
		/// <param name="a_address"></param>
		/// <param name="a_options"></param> 
		/// <returns>Returns true if valid else false.</returns>
		public override async Task<bool> IsValidAddressAsync(string a_address, TelOptions a_options = null)
		{
			// Null, empty or whitespace addresses are rejected without a server query.
			if (string.IsNullOrWhiteSpace(a_address))
				return false;

			try
			{
				// Looks the address up among the enterprise users. Any exception is logged and
				// reported as not valid.
				var (response, operation) = await Connection.GetEnterprisUsersAsync(Properties["BSEnterpriseUserName"].GetValue<string>(), a_address).ConfigureAwait(false);

				if (response == null)
				{
					Trace.TRACE_Error(()=> $"Find user by address '{a_address}' failed: {operation}");
					return false;
				}

				// An address counts as valid only if it matches exactly one user. Both zero
				// matches and several matches are rejected.
				if (response.numberOfRecords != 1)
				{
					Trace.TRACE_Error(() => $"Find user by address '{a_address}' is ambiguous (count={response.numberOfRecords}: {operation}");
					return false;
				}

                return true;
			}
			catch (Exception ex)
			{
				Trace.TRACE_Error(() => $"Find user by address '{a_address}' failed: {ex}");
			}

			return false;
		}

		/// <summary>
		/// FilterValidAddressesAsync.
		/// </summary>
		/// <param name="a_addresses"></param>
		/// <param name="a_options"></param>
		/// <returns>Returns the filtered addresses.</returns>
		public override async Task<string[]> FilterValidAddressesAsync(IEnumerable<string> a_addresses, TelOptions a_options = null)
		{
			// A null input gives an empty array rather than an exception.
			if (a_addresses == null)
				return Array.Empty<string>();

			var ret = new List<string>();
			int invalid = 0;
			foreach (var address in a_addresses)
			{
				// Addresses are checked one after another, so each address costs one server
				// request. Duplicates are checked and returned again.
				if (await IsValidAddressAsync(address).ConfigureAwait(false))
					ret.Add(address);
				else
					invalid++;
			}

			Trace.TRACE_Information(() => $"Filtered {invalid} of {ret.Count + invalid} addresses");

			return ret.ToArray();
		}


		/// <summary>
		/// ConnectionTestAsync - Verifies the connectivity. Stateless function that may be executed before starting the PBX interface.
		/// </summary>
		/// <param name="a_pbx"></param>
		/// <param name="a_proxy"></param>
		/// <param name="a_connectionType"></param>
		/// <param name="a_options"></param>
		/// <returns></returns>
		public override Task<(bool success, Exception lastError, bool? isAuthenticationFailed)> ConnectionTestAsync((string Host, int Port, string Username, string Password) a_pbx, (string Host, int Port, string Username, string Password)? a_proxy = null, string a_connectionType = null, string a_options = null) => BSConnectionTestAsync(a_pbx, a_proxy, a_connectionType);// ConnectionTestAsync() 

		#region properties

		/// <summary>
		/// Connection.
		/// </summary>
		internal BSConnection Connection { get { return m_connection; } }
		internal XMLCoding Coding { get { return m_coding; } }
		/// <summary>
		/// Example: with the factory at 3, the id is "CALBERELConferenceId3".
		/// </summary>
		internal string NextConferenceCallId { get { return $"CALBERELConferenceId{ConferenceIdFactory.NextId}"; } }


        public class BSSystemClass
        {
            public const string BroadWorks = "BroadWorks";
            public const string BroadCloud = "BroadCloud";
            public const string DLAN = "DLAN";
        }
        #endregion Properties


        private void HandleStateChanged(object sender, EventArgs e)
		{
			// Events raised during Stop are ignored, so the pbx is not reported as lost while it
			// is being disconnected on purpose.
			if (m_disconnecting)
				return;

			// Line update.
			if ((State & PbxState.Connected) != 0)
			{
				// Each flag test stops the same pbx state from being fired again on repeated
				// connection events.
				if (m_connection.State.IsConnected() && (State & PbxState.Inservice) != PbxState.Inservice)
				{
					FireOnPbxState(PbxState.Inservice);
				}
				else if (m_connection.State.IsFailed() && (State & PbxState.ConnectionLost) != PbxState.ConnectionLost)
				{
					// The lines are marked down before the pbx state changes to ConnectionLost.
					FireOnLineState(enumLineStates.PhoneSvcDown | enumLineStates.ClosedAccess);
					FireOnPbxState(PbxState.ConnectionLost);
				}
			}
		}

		/// <summary>
		/// Test.
		/// </summary>
		void Test()
		{
		}

		/// <summary>
		/// RegCfg
		/// </summary>     
		/// <param name="a_config"></param>
		private bool RegCfgPbx(RegCfg a_config = null)
		{
			// Called automatically on Init and on property 'EnableRegCfg'.
			if (!IsInitialized)
				return false;

			// Any failure while applying the configuration is only logged and never reaches the
			// caller.
			try
			{
				// Check if enabled
				if (!Properties["EnableRegCfg"].GetValue<bool>())
					return false;

				// Set is prohibited in open state.
				if (State != PbxState.Disconnected)
					return false;

				// If no configuration is passed in, it is read from the registry. A failed read
				// leaves all properties unchanged.
				if (a_config == null)
				{
					// Config by type RegCfg (recommended)
					a_config = new RegCfg(Trace);
					if (!a_config.Read())
						return false;
				}
				// RegCfg is given in the args

				// Apply the cfg. Note we read the RegCfg only, all other properties
				// are presets (don't care), or default states (don't care).

       
				Properties["BSConnectionType"].Value = a_config.ConnectionType.ToString();
				// Only connection, authentication, proxy and local IP values come from the
				// registry. All other properties keep their presets.
				Properties["BSConnectionHost"].Value = a_config.ConnectionHost;
				Properties["BSConnectionPort"].Value = a_config.ConnectionPort;
                Properties["BSAuthenticationName"].Value = a_config.AuthName;
				Properties["BSAuthenticationPwd"].Value = a_config.AuthPwd;
                Properties["BSUriPrefix"].Value = a_config.UriPrefix;
                Properties["BSEnterpriseUserName"].Value = a_config.EnterpriseUserName;
                Properties["BSCallControlUserAuthentication"].Value = a_config.CallControlUserAuthentication;
                Properties["WebProxyEnabled"].Value = a_config.ProxyEnabled;
                Properties["WebProxyHost"].Value = a_config.ProxyHost;
                Properties["WebProxyPort"].Value = a_config.ProxyPort;
                Properties["WebProxyUserName"].Value = a_config.ProxyUserName;
				Properties["WebProxyUserPwd"].Value = a_config.ProxyUserPwd;
				Properties["LocalIP"].Value = a_config.LocalIP;
			}
			catch (Exception ex)
			{
				Trace.TRACE_Error(ex);
			}
			return false;
		} // RegCfgPbx().

		public BSAuthenticationManager BSAuthenticationManager { get { return m_authenticationManager; } }
    } // BroadsoftPbx.
}
