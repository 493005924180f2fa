/*
 * SOAP web service for a rules system. It creates the rules tables and seeds the built-in action
 * aliases, reads and saves aliases, turns stored aliases into values for one incident, evaluates
 * rule sets and re-evaluates stored unruly events, and saves, reads and exports rule projects.
 * Every web method carries AuthExtension and binds the AuthHeader SOAP header to Credentials, so
 * the credentials are checked after deserialization and a mismatch becomes a client SOAP fault
 * before the method body runs. Arguments and results cross the wire as byte arrays, which
 * HelperClass, AliasClass, RuleProjectClass and RuleSetEvaluateInfo convert to objects and back.
 * Each call builds its own database, API or engine objects.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Resources;
using System.IO;
using System.Xml;

using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

using RensatixDBIO;
using RensatixRules;
using RensatixRulesEngine;
using HelperFunctions;
using RensatixRulesAPI;

namespace QuameVex
{
	/// <summary>
	/// SOAP header a client sends with each call; AuthExtension replaces its Password in place with
	/// the encrypted form before the web method runs.
	/// </summary>
	public class AuthHeader : System.Web.Services.Protocols.SoapHeader
	{
		public string UserName; 
		public string Password;
	}

	/// <summary>
	/// Marks a web method so ASP.NET runs AuthExtension on its messages; Priority defaults to 1,
	/// and ExtensionType names the extension class to create.
	/// </summary>
	[AttributeUsage(System.AttributeTargets.Method)]
    public class AuthExtensionAttribute : System.Web.Services.Protocols.SoapExtensionAttribute
    {
        private int _priority = 1;
        public override int Priority
        {
             get { return _priority; }
            set { _priority = value; }
        }

		public override Type ExtensionType
        {
            get { return typeof(AuthExtension); }
        }
    }

	public class AuthExtension : System.Web.Services.Protocols.SoapExtension
	{
		/// <summary>
		/// Called at every SOAP message stage, but acts only at AfterDeserialize, when the incoming
		/// headers exist as objects and the web method has not yet been invoked.
		/// </summary>
		public override void ProcessMessage(System.Web.Services.Protocols.SoapMessage message)
		{
			if (message.Stage == SoapMessageStage.AfterDeserialize) 
			{
				foreach (SoapHeader Header in message.Headers)
				{
					if (Header is AuthHeader)
					{
						AuthHeader AuthInfo = (AuthHeader) Header;
						// Overwrites the header's Password with its encrypted value, so the
						// comparison below is made on encrypted text, and the header object the
						// method receives holds that text too.
						AuthInfo.Password = HelperClass.Encrypt(AuthInfo.Password);
						if (AuthInfo.UserName == "Rensatix-Director" &
							AuthInfo.Password == "<encrypted-password>" )
						{
							return;
						}
						// Only the first AuthHeader is examined; on a mismatch the search stops
						// instead of trying another header.
						break;
					}
				}
				// Reached both on a credential mismatch and when no AuthHeader was sent at all,
				// rejecting the call as a client fault.
				throw new System.Web.Services.Protocols.SoapException(
					"Unauthorized User !",
					System.Web.Services.Protocols.SoapException.ClientFaultCode);
			}
		}
		public override object GetInitializer(Type type)
		{
			return this.GetType();
		}

		public override object GetInitializer(LogicalMethodInfo info, SoapExtensionAttribute attribute) 
		{
			return null;
		}

		/// <summary>
		/// Ignores the value from either GetInitializer overload, so the extension keeps no
		/// per-type or per-method configuration.
		/// </summary>
		public override void Initialize(object initializer)
		{
			return;
		}
	}
	
	/// <summary>
	/// Web methods that deserialize their inputs, build their own data-access, rules API or engine
	/// objects, and report failure through the return value; some also fill LastError.
	/// </summary>
	public class Main : System.Web.Services.WebService
	{
		/// <summary>
		/// Bound to the incoming AuthHeader by the SoapHeader("Credentials") attribute on each web
		/// method.
		/// </summary>
		public AuthHeader Credentials; 
		private System.ComponentModel.IContainer components = null;

		public Main()
		{
			InitializeComponent();
		}
		#region Component Designer generated code
		//Required by the Web Services Designer 
				
		private void InitializeComponent()
		{
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);		
		}
		
		#endregion

		/// <summary>
		/// Create internal Tables
		/// </summary>
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public bool CreateTables([System.Xml.Serialization.XmlIgnore] ref string LastError)
		{
			// Creates each missing table in array order and stops at the first failure. The result
			// is that of the last step run. If the connection fails, the result is false and
			// LastError holds the database error.
			LastError = "";
			BaseDBIO db;
			// Index 2 must stay ALIASES, because the loop seeds the built-in actions on its
			// index-2 turn; reordering would run the seeding on another table's turn, possibly
			// before ALIASES exists.
			string[] Tables = new string[] {"RENSATIXRULES","RULES","ALIASES","UNRULYEVENTS"};
			bool rtvalue = false;
			
			db = new BaseDBIO();
			if (db.ConnectToRensatixDB())
			{
				for (int i = 0; i < Tables.Length; i++)
				{
					if (db.DoesTableExist(Tables[i]) == false)
					{
						rtvalue  = db.CreateTable(Tables[i]);
						if (rtvalue == false)
						{
							LastError = db.GetLastError();
							break;
						}
						else
						{
							// ALIASES was just created, so it is filled with the built-in actions;
							// a failure ends the loop with LastError already set by AddActions.
							if (i == 2)
							{
								rtvalue = AddActions(ref LastError);
								if (rtvalue == false)
								{
									break;
								}
							}
						}
					}
					else
					{
						//This table already exists.

						rtvalue = true; //Table exist
						// An existing ALIASES table is seeded only when FindRecords returns null
						// for the '<System>' process; otherwise the returned set is disposed and
						// nothing is added. With all four tables present and seeded, nothing is
						// touched and the result is true.
						if (i == 2)
						{
							string strCondition = "ALIASES.PROCESSNAME = '<System>'";
							DataSet ds = db.FindRecords("ALIASES",strCondition);
							if (ds == null)
							{
								rtvalue = AddActions(ref LastError);
								if (rtvalue == false)
								{
									break;
								}
							
							}
							else
							{
								ds.Dispose();
							}
						}
					}
				}
				db.Close();
			}
			else
			{
				LastError = db.GetLastError();
			}
			return (rtvalue);
		}
		/// <summary>
		/// Saves the seven built-in action aliases under process '&lt;System&gt;'. Each has a
		/// resource-based name, an ObjectValue, a RULES_ALIASTYPES type and its argument list. It
		/// opens its own AliasIO connection. The first failed save closes it and returns false with
		/// LastError; aliases saved before that are not removed here.
		/// </summary>
		private bool AddActions(ref string LastError)
		{
			AliasIO io;
			bool rtflag = false;
			AliasClass alias;
			ArgumentClass arg;
			string strProcessName = "<System>";
			LastError = "";
			io = new AliasIO();
			if (io.ConnectToRensatixDB() == false)
			{
				LastError = io.GetLastError();
				return false;
			}

			// GetString looks names up for the current UI culture and returns null for a key
			// missing from the QuameVex.RensatixRules resources.
			ResourceManager rm = new ResourceManager("QuameVex.RensatixRules", this.GetType().Assembly);
			
			//Activate Step
			alias = new AliasClass();
			alias.AliasName = rm.GetString("ACTIVATESTEP");
			alias.ObjectValue = "ActivateStepInContext";
			alias.ProcessName = strProcessName;
			alias.Flags = 0;
			alias.Type = (int)RULES_ALIASTYPES.ACTION_ACTIVATESTEP;
			// Each of the three step actions takes a single string argument named Step.
			arg = new ArgumentClass();
			arg.Name = "Step";
			arg.TheType = typeof(string);
			alias.Args.Add(arg);
			rtflag = io.SaveAlias(alias);
			if (rtflag == false)
			{
				LastError = io.GetLastError();
				io.Close ();
				return rtflag;
			}
			
			//Abort Step
			alias = new AliasClass();
			alias.AliasName = rm.GetString("ABORTSTEP");
			alias.ObjectValue = "AbortStep";
			alias.ProcessName = strProcessName;
			alias.Flags = 0;
			alias.Type = (int)RULES_ALIASTYPES.ACTION_ABORTSTEP;
			arg = new ArgumentClass();
			arg.Name = "Step";
			arg.TheType = typeof(string);
			alias.Args.Add(arg);
			rtflag = io.SaveAlias(alias);
			if (rtflag == false)
			{
				LastError = io.GetLastError();
				io.Close ();
				return rtflag;
			}
			
			//Evaluate Step
			alias = new AliasClass();
			alias.AliasName = rm.GetString("EVALUATESTEP");
			alias.ObjectValue = "EvaluateStep";
			alias.ProcessName = strProcessName;
			alias.Flags = 0;
			alias.Type = (int)RULES_ALIASTYPES.ACTION_EVALUATESTEP;
			arg = new ArgumentClass();
			arg.Name = "Step";
			arg.TheType = typeof(string);
			alias.Args.Add(arg);
			rtflag = io.SaveAlias(alias);
			if (rtflag == false)
			{
				LastError = io.GetLastError();
				io.Close ();
				return rtflag;
			}
			
			//Abort Incident
			alias = new AliasClass();
			alias.AliasName = rm.GetString("ABORTINCIDENT");
			alias.ObjectValue = "AbortIncident";
			alias.ProcessName = strProcessName;
			alias.Flags = 0;
			alias.Type = (int)RULES_ALIASTYPES.ACTION_ABORTINCIDENT;
			// Abort Incident is saved without adding any argument; No Action below likewise takes
			// none.
			rtflag = io.SaveAlias(alias);
			if (rtflag == false)
			{
				LastError = io.GetLastError();
				io.Close ();
				return rtflag;
			}

			//No Action
			alias = new AliasClass();
			alias.AliasName = rm.GetString("NOACTION");
			alias.ObjectValue = "NoAction";
			alias.ProcessName = strProcessName;
			alias.Flags = 0;
			alias.Type = (int)RULES_ALIASTYPES.ACTION_NOACTION;
			rtflag = io.SaveAlias(alias);
			if (rtflag == false)
			{
				LastError = io.GetLastError();
				io.Close ();
				return rtflag;
			}

			//Set Alias action
			alias = new AliasClass();
			alias.AliasName = rm.GetString("SETALIASVALUE");
			alias.ObjectValue = "SetVariableValue";
			alias.ProcessName = strProcessName;
			alias.Flags = 0;
			alias.Type = (int)RULES_ALIASTYPES.ACTION_SETVALUE;
			
			// Set Alias action takes two string arguments, Name first and then Value.
			arg = new ArgumentClass();
			arg.Name = "Name";
			arg.TheType = typeof(string);
			alias.Args.Add(arg);
			arg = new ArgumentClass();
			arg.Name = "Value";
			arg.TheType = typeof(string);
			alias.Args.Add(arg);
			rtflag = io.SaveAlias(alias);
			if (rtflag == false)
			{
				LastError = io.GetLastError();
				io.Close ();
				return rtflag;
			}

			//Set Recipient
			alias = new AliasClass();
			alias.AliasName = rm.GetString("SETRECIPIENT");
			alias.ObjectValue = "SetRecipient";
			alias.ProcessName = strProcessName;
			alias.Flags = 0;
			alias.Type = (int)RULES_ALIASTYPES.ACTION_SETRECIPIENT;
			
			arg = new ArgumentClass();
			arg.Name = "Type";
			arg.TheType = typeof(int);
			// The Type argument is stored preset to RULES_RECIPIENTTYPES.USER; the Recipient
			// argument added next has no preset value.
			arg.Value = RULES_RECIPIENTTYPES.USER;
			
			alias.Args.Add(arg);

			arg = new ArgumentClass();
			arg.Name = "Recipient";
			alias.ProcessName = strProcessName;
			arg.TheType = typeof(string);
			alias.Args.Add(arg);
			rtflag = io.SaveAlias(alias);
			if (rtflag == false)
			{
				LastError = io.GetLastError();
				io.Close ();
				return rtflag;
			}
			// Reached only after all seven saves succeed, so rtflag is true here.
			io.Close (); 
			return rtflag;
		}
		/// <summary>
		/// Get alias options to be used when populating the UI for alias setup page.
		/// </summary>
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public byte[] GetAliasOptions(
			byte[] AliasBytes,
			string ProcessName,
			[System.Xml.Serialization.XmlIgnore] ref string LastError
			)
		{
			// Deserializes one alias and asks the rules API, scoped to ProcessName, for its
			// selectable options. The list is returned serialized, or null when the API gives
			// none; LastError is only cleared.
			ArrayList Options;
			byte[] rtvalue = null;
			LastError = "";
			
			RensatixRulesAPIClass ar = new RensatixRulesAPIClass ();
			ar.ProcessName = ProcessName;
			AliasClass Alias = new AliasClass ();
			AliasClass.Bytes_TO_AliasClass (ref AliasBytes, ref Alias); 
			// Actions and other aliases get their options from different API calls.
			if (Alias.IsAction () == false) 
			{
				Options = ar.GetAliasOptions (Alias);
			}
			else
			{
				Options = ar.GetActionOptions (Alias);
			}
			if (Options != null)
			{
                rtvalue = HelperClass.ArrayList_TO_Bytes(ref Options);
			}
			return (rtvalue);
		}
		
		/// <summary>
		/// Get Aliases
		/// </summary>
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public byte[] GetAliases(
			string ProjectName,
			[System.Xml.Serialization.XmlIgnore] ref string LastError
			)
		{
			// Returns every alias of ProjectName as a serialized ArrayList, or null when the API
			// returns null; GetActions below does the same but asks only for actions.
			ArrayList Aliases;
			byte[] rtbytes = null;
			LastError = "";
			RensatixRulesAPIClass ar = new RensatixRulesAPIClass ();
			Aliases = ar.GetAliases (ProjectName);
			if (Aliases == null) return null;
			rtbytes = HelperClass.ArrayList_TO_Bytes (ref Aliases); 
			return (rtbytes);
		}
		/// <summary>
		/// Get Actions only
		/// </summary>
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public byte[] GetActions(
			string ProjectName,
			[System.Xml.Serialization.XmlIgnore] ref string LastError)
		{
			ArrayList Aliases;
			byte[] rtbytes = null;
			LastError = "";
			RensatixRulesAPIClass ar = new RensatixRulesAPIClass ();
			Aliases = ar.GetActions (ProjectName);
			if (Aliases == null) return null;

			rtbytes = HelperClass.ArrayList_TO_Bytes (ref Aliases);
			return (rtbytes);
		}

		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public bool SaveAliasAction(
				byte[] AliasBytes,
				[System.Xml.Serialization.XmlIgnore] ref string LastError
			)
		{
			// Connects before deserializing, so a failed connection returns false without reading
			// AliasBytes; this method never writes LastError.
			AliasIO io;
			AliasClass Alias;
			bool rtvalue = false;
			Alias = new AliasClass ();

			io = new AliasIO ();
			if (io.ConnectToRensatixDB() == false)
			{
				return false;
			}
			AliasClass.Bytes_TO_AliasClass (ref AliasBytes, ref Alias);
			rtvalue = io.SaveAlias (Alias);
			io.Close ();
			return rtvalue;
		}
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public bool SaveAliasActions(
			byte[] ArrayBytes,
			[System.Xml.Serialization.XmlIgnore] ref string LastError
			)
		{
			AliasIO io;
			// An empty list is rejected before any connection is opened.
			ArrayList Aliases = new ArrayList ();
			HelperClass.Bytes_TO_ArrayList (ref ArrayBytes, ref Aliases); 
			if (Aliases.Count == 0) 
			{
				return false;
			}
			
			bool rtvalue = true;
			
			io = new AliasIO ();
			if (io.ConnectToRensatixDB() == false)
			{
				return false;
			}

			for (int i = 0; i < Aliases.Count; i++)
			{
				// The save call is on the left of a non-short-circuit &, so every alias is
				// attempted even after one fails, and the result is true only if all succeed. For
				// three aliases where the second fails, all three are tried and false is returned.
				rtvalue = io.SaveAlias ((AliasClass) Aliases[i]) & rtvalue;
			}
			io.Close ();
			
			return rtvalue;
		}
		
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public bool DeleteAliasAction(
			string ID,
			[System.Xml.Serialization.XmlIgnore] ref string LastError
			)
		{
			bool rtflag = false;
			AliasIO io;

			io = new AliasIO ();
			if (io.ConnectToRensatixDB() == false)
			{
				return false;
			}

			// Only ID is set on the alias passed to DeleteAlias.
			AliasClass Alias = new AliasClass ();
			Alias.ID = ID;
			rtflag = io.DeleteAlias (Alias);
			
			io.Close ();
			return (rtflag);
		}
		
		/// <summary>
		/// Returns an array of alias values as TEXT
		/// </summary>
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public byte[] GetAliasValues(
			string ProcessName,
			int Incident,
			byte[] AliasesBytes,
			[System.Xml.Serialization.XmlIgnore] ref string LastError
			)
		{
			// Takes a serialized list of alias IDs and returns one text entry per ID, in the same
			// order, resolved for Incident of ProcessName.
			LastError = "";
			ArrayList rtList = new ArrayList ();
			
			ArrayList Aliases = new ArrayList ();
			HelperClass.Bytes_TO_ArrayList (ref AliasesBytes, ref Aliases);
			AliasIO io = new AliasIO ();
			
			byte [] rtvalue = null;
			
			// On a failed connection, null is returned and nothing is evaluated.
			if (io.ConnectToRensatixDB() == false)
			{
				return rtvalue;
			}
			
			// One AliasClass is reused across passes: FindAlias replaces it with its result, and a
			// null result is swapped for a fresh instance at the top of the next pass.
			AliasClass Alias = new AliasClass ();
			RuleEngine re = new RuleEngine();
			re.ProcessName = ProcessName;
			re.Incident = Incident;
			
			object objValue = "";
			
			for (int i = 0; i < Aliases.Count; i++)
			{	
				if (Alias == null) Alias = new AliasClass ();
				Alias.ID = Aliases[i].ToString ();
				Alias = io.FindAlias (Alias);
				if (Alias != null)
				{
					// Only PERSISTENT or FINAL aliases are evaluated by the engine; other found
					// aliases give "**" and unfound IDs give "<Invalid>". For IDs a, b and c,
					// where a is persistent, b has neither flag and c is not found, the list is
					// a's value, "**", "<Invalid>".
					if (Convert.ToBoolean(Alias.Flags & (int) RULES_ALIASFLAGS.PERSISTENT) ||
						Convert.ToBoolean(Alias.Flags & (int) RULES_ALIASFLAGS.FINAL))
					{
						objValue = re.AliasTOValue (Alias);
						// Values flagged as dates are converted to DateTime, and a year of 1000 is
						// reported as "<Invalid>" instead of the date.
						if (Convert.ToBoolean (Alias.Flags & (int) RULES_ALIASFLAGS.VALUE_IS_DATETIME))
						{
							DateTime dtTime;
							
							objValue = HelperClass.ConvertObject (objValue,typeof(System.DateTime));
							dtTime = (DateTime)objValue;
							if (dtTime.Year == 1000)
							{
								objValue = "<Invalid>";
							}
						}
						rtList.Add ( objValue.ToString());
					}
					else
					{
						rtList.Add ("**");
					}
				}
				else
				{
					rtList.Add ("<Invalid>");
				}
			}
		
			io.Close();
			rtvalue = HelperClass.ArrayList_TO_Bytes (ref rtList);
			re.Dispose ();
			return (rtvalue);
		}
		
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public RULES_STATUSTYPES EvaluateRule(
			string ProcessName,
			int Incident,
			int Version,
			byte[] RuleProjectBytes,
			byte[] GlobalRuleProjectBytes,
			string RuleSetName,
			string RuleName,
			[System.Xml.Serialization.XmlIgnore] ref string LastError,
			out byte[] EventInfoBytes
			)
		{
			// Starts as ERROR, which is what returns when the project cannot be read or no rule
			// set matches RuleSetName.
			RULES_STATUSTYPES rtvalue = RULES_STATUSTYPES.ERROR;
			RuleProjectClass rp = null;
			RuleProjectClass gp = null;

			LastError = "";
			EventInfoBytes = null;
			HelperClass.Debug("EvaluateRule: " + ProcessName +
			" :Inc " + Incident.ToString() + "Ver:" + Version.ToString  () +
			"RuleSet- " + RuleSetName + " Rule:" + RuleName);
			
			RensatixRulesAPIClass rengine = new RensatixRulesAPIClass ();
			RuleSetEvaluateInfo EvalInfo = new RuleSetEvaluateInfo();

			RuleProjectClass.Bytes_TO_RuleProjectClass (ref RuleProjectBytes, ref rp);
			RuleProjectClass.Bytes_TO_RuleProjectClass (ref GlobalRuleProjectBytes, ref gp);
			// A missing global project is only traced; evaluation continues with gp null.
			if (gp == null)
			{
				Trace.WriteLine("GlobalRuleProject is NULL !");
			}
			if (rp == null)
			{
				LastError = "RuleProject is NULL !";
				HelperClass.ToLog ("",0, LastError, LogMsgTypes.ERROR );
				return rtvalue;
			}
			
			rengine.ProcessName = ProcessName;
			rengine.Incident = Incident;
			
			// The first rule set whose name equals RuleSetName is used. The named rule is
			// evaluated, and the details go into EventInfoBytes, which stays null when no rule set
			// matches.
			for (int i = 0; i < rp.RuleSets.Count; i++)
			{
				RulesetClass rs = (RulesetClass) rp.RuleSets[i];
				if (rs.Name == RuleSetName)
				{
					rtvalue = rengine.EvaluateRule (rp,gp,rs.Name,RuleName,false,ref EvalInfo);
					EventInfoBytes = RuleSetEvaluateInfo.RuleSetEvaluateInfo_TO_Bytes (ref EvalInfo);
					return rtvalue;
				}
			}
			return rtvalue;
		}
		
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public bool ReEvaluateEvent(
			string EventID,
			string ProcessName,
			int Incident,
			int Version,
			bool ExecuteActions,
			byte[] RuleProjectBytes,
			byte[] GlobalRuleProjectBytes,
			string RuleSetName,
			[System.Xml.Serialization.XmlIgnore] ref string LastError,
			out byte[] EventInfoBytes
			)
		{
			// Re-runs a stored unruly event against the named rule set and returns the engine's
			// result. It returns false when the project, connection, event or rule set is missing.
			bool rtvalue = true;
			UnRulyEvent Event;

			UnRulyEventIO io;
			RuleEngine re;
			RuleProjectClass rp = null;
			RuleProjectClass gp = null;

			RULES_STATUSTYPES eStatus = RULES_STATUSTYPES.ERROR;
			LastError = "";
			
			HelperClass.Debug("ReEvaluateEvent: " + ProcessName +
				" :Inc " + Incident.ToString() + "Ver:" + Version.ToString  () +
				"RuleSet- " + RuleSetName);
			EventInfoBytes = null;
			RuleProjectClass.Bytes_TO_RuleProjectClass (ref RuleProjectBytes, ref rp);
			if (rp == null)
			{
				return false;
			}
			// The global project is optional: null bytes leave gp null, but bytes that do not
			// deserialize end the call with false.
			if (GlobalRuleProjectBytes != null)
			{
				RuleProjectClass.Bytes_TO_RuleProjectClass (ref GlobalRuleProjectBytes, ref gp);
				if (gp == null)
				{
					return false;
				}
			}
			if (rp == null)
			{
				return false;
			}

			re = new RuleEngine ();
			re.ProcessName = ProcessName;
			re.Incident = Incident;
			// The engine gets both projects and logs events while it evaluates.
			re.EnableEventLog = true;
			re.CurrentRuleProject = rp;
			re.GlobalRuleProject = gp;
			
			if (rp.RuleSets.Count == 0)
			{
				return false;
			}
			
			io = new UnRulyEventIO ();
			if (io.ConnectToRensatixDB () == false)
			{
				return false;
			}

			Event = new UnRulyEvent ();

			// The event type is the number after the first colon of RuleSetName. For "Rules:3",
			// iColon is 5 and Substring(6, 1) gives "3", so type 3. Without a colon, IndexOf gives
			// -1 and the whole name is parsed, so a non-numeric name makes Convert.ToInt32 throw
			// FormatException.
			int iColon = RuleSetName.IndexOf(":",0,RuleSetName.Length);
			string strEventType = RuleSetName.Substring(iColon+1,RuleSetName.Length - iColon -1 );
			int EventType = Convert.ToInt32(strEventType);
			
			if (io.FindEvent(EventID,EventType,ref Event))
			{
				// TaskId and EventType come from the stored event. EvalNormalEvent is given the
				// event's own process, version, incident and step, not the ProcessName and
				// Incident arguments.
				re.TaskId = Event.TaskId;
				re.EventType = Event.Type;
				
				for (int i = 0; i < rp.RuleSets.Count; i++)
				{
					RulesetClass rs = (RulesetClass) rp.RuleSets[i];
					if (rs.Name == RuleSetName)
					{
						// rtvalue is EvalNormalEvent's return value, while the rule set's truth
						// comes back separately in eStatus.
						rtvalue = re.EvalNormalEvent (
							EventID,Event.ProcessName,
							Event.ProcessVersion,
							Event.Incident,
							Event.StepID,
							Event.StepLabel,
							Event.Type,
							ExecuteActions,
							ref eStatus
							);
						EventInfoBytes = RuleSetEvaluateInfo.RuleSetEvaluateInfo_TO_Bytes (ref re.EvaluateInfo);
						// The stored event is deleted only when the rule set is TRUE and
						// ExecuteActions was requested.
						if (eStatus == RULES_STATUSTYPES.TRUE)
						{
							if (ExecuteActions == true)
							{
								HelperClass.Debug("Deleting UNRULY Event ID:" + EventID);							
								re.Dispose ();
								io.DeleteEvent (EventID,Event.Type);
								io.Close ();
								return rtvalue;
							}
						}
						else
						{
							//RuleSet is false so no actions need to be executed.
							//Keep the unruly record to be used for another RuleSet
							HelperClass.Debug("RuleSet is not TRUE !:" + rs.Name);
						}
						re.Dispose ();
						io.Close ();
						return rtvalue;
					}
				}
			}
			else
			{
				io.Close ();
				re.Dispose ();
				return false;
			}
			// Reached when the event exists but no rule set is named RuleSetName.
			io.Close ();
			re.Dispose ();
			return false;
		}
		
		/* Project Methods */
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public bool UpdateProjectOwner(
			string ProjectName,
			string Owner,
			[System.Xml.Serialization.XmlIgnore] ref string LastError
			)
		{
			// Passes straight to the rules API; only the boolean reports failure.
			LastError = "";
			bool rtvalue;
			RensatixRulesAPIClass ar = new RensatixRulesAPIClass ();
			rtvalue = ar.UpdateProjectOwner (ProjectName,Owner);
			return (rtvalue);
		}
		
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public bool DoesPublishedProjectMatch(
			string ProjectName
			)
		{
			// Passes straight to the rules API; this method has no LastError parameter.
			bool rtvalue;
			RensatixRulesAPIClass ar = new RensatixRulesAPIClass ();
			rtvalue = ar.DoesPublishedProjectMatch (ProjectName);
			return (rtvalue);
		}
		
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public bool GetProjectProperties(
			string RuleProjectName,
			ref int PublishedVersion,
			ref string LastPublishedDate,
			ref string PublishedUser,
			bool ReadFromPublishedTable,
			ref string Owner,
			[System.Xml.Serialization.XmlIgnore] ref string LastError
			)
		{
			bool rtvalue = false;
			LastError = "";
			RensatixRulesAPIClass ar = new RensatixRulesAPIClass ();
			// True reads RENSATIXRULES, the table SaveRuleProject writes when Publish is set;
			// false reads RULES.
			if (ReadFromPublishedTable == true)
			{
				ar.SetTable ("RENSATIXRULES");
			}
			else
			{
				ar.SetTable ("RULES");
			}

			rtvalue = ar.GetProjectProperties (RuleProjectName,ref PublishedVersion,ref LastPublishedDate,ref PublishedUser,ref Owner);
			if (rtvalue == false)
			{
				LastError = ar.GetLastError ();
			} 
			return rtvalue;
		}
		
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public bool SaveRuleProject(
			byte[] Bytes,
			string RuleProjectName,
			bool Publish,
			[System.Xml.Serialization.XmlIgnore] ref string LastError
			)
		{
			bool rtvalue = false;
			LastError = "";
			RensatixRulesAPIClass ar = new RensatixRulesAPIClass ();
			RuleProjectClass rp = new RuleProjectClass (RuleProjectName); 
			// Null bytes are logged and rejected before any deserialization.
			if (Bytes == null)
			{
				HelperClass.ToLog ("",0,"Bytes is NULL !",LogMsgTypes.ERROR);
				LastError = "Bytes is NULL !";
				return false;
			}
			
			RuleProjectClass.Bytes_TO_RuleProjectClass (ref Bytes, ref rp);
			// Publish selects RENSATIXRULES, the same table ReadRuleProject reads with Import and
			// GetProjectProperties with ReadFromPublishedTable; otherwise RULES is used.
			if (Publish == true)
			{
				ar.SetTable ("RENSATIXRULES");
			}
			else
			{
				ar.SetTable ("RULES");
			}
			rtvalue = ar.SaveRuleProject (rp);
			if (rtvalue == false)
			{
				LastError = ar.GetLastError ();
				return false;
			}
			// Logged only after a successful save, so Error is empty at this point.
			HelperClass.Debug ("Save-Publish Status:" + rtvalue.ToString () + " Error:" + LastError);
		    return rtvalue;
		}
		
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public byte[] ReadRuleProject(
			string RuleProjectName,
			bool Import,
			[System.Xml.Serialization.XmlIgnore] ref string LastError
			)
		{
			RensatixRulesAPIClass ar;
			byte[] RuleProjectBytes = null;
			LastError = "";
			ar = new RensatixRulesAPIClass();
			if (Import == true)
			{
				ar.SetTable ("RENSATIXRULES");
			}
			else
			{
				ar.SetTable ("RULES");	
			}

			RuleProjectClass rp = new RuleProjectClass (RuleProjectName);
			// The instance built above is replaced by the API's result; a null result returns null
			// bytes while LastError stays empty.
			rp = ar.ReadRuleProject(RuleProjectName);
			if (rp != null)
			{
				RuleProjectBytes = RuleProjectClass.RuleProjectClass_TO_Bytes (ref rp);
			}			
			return (RuleProjectBytes);
		}
		
		[WebMethod]
		[AuthExtension]
		[SoapHeader("Credentials")]
		public byte[] GetExportedRulesBLOB(
		string ProcessName,
		[System.Xml.Serialization.XmlIgnore] ref string LastError)
		{
			// Builds one blob from the RULES table: the process name as a BinaryWriter string, a
			// four-byte length and the project bytes, then a four-byte alias count and a length
			// plus bytes for each alias. For a 500-byte project and aliases of 40 and 60 bytes,
			// the name is followed by 4+500, 4, 4+40 and 4+60 bytes.
			LastError = String.Empty;
			try
			{
				RensatixRulesAPIClass ar = new RensatixRulesAPIClass();
				ar.SetTable ("RULES");

				RuleProjectClass rp = new RuleProjectClass(ProcessName);
	
				MemoryStream ms;
				ms = new MemoryStream();
				BinaryWriter bw = new BinaryWriter(ms);
				
				//Get the Rule Project
				bw.Write(ProcessName);
				rp = ar.ReadRuleProject(ProcessName);
				if (rp != null)
				{
					byte [] buffer = RuleProjectClass.RuleProjectClass_TO_Bytes (ref rp);
					bw.Write (buffer.Length); //Write Length
					bw.Write (buffer); //Now write it
				}
				else
				{
					// Without the project, no blob is returned.
					LastError = ar.GetLastError(); 
					bw.Close();
					ms.Close();
					return null;
				}
				
				//Now write the aliases
				ArrayList als = ar.GetAliases(ProcessName);
				// Missing aliases do not fail the export: a count of 0 is written, and LastError
				// carries the API error while the blob is still returned.
				if (als == null)
				{
		            LastError = ar.GetLastError();
					bw.Write(0);
				}
				else
				{
					bw.Write (als.Count);
					for(int i = 0; i < als.Count; i++)
					{
						AliasClass alias = (AliasClass)als[i];
						byte [] buffer = AliasClass.AliasClass_TO_Bytes (ref alias);
						bw.Write (buffer.Length);
						bw.Write (buffer);
					}
				}
				bw.Close();
				// MemoryStream.ToArray still works after the writer has closed the stream.
				byte [] tmpbuffer = ms.ToArray();
				ms.Close();
				return tmpbuffer;
		    }
			catch(Exception e)
			{
				// Any exception gives a null result with its message in LastError.
				LastError = e.Message;
			}
			return null;
		}
	}
}
