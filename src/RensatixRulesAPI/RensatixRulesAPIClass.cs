/*
 * Serves rule editing and evaluation on top of the DBIO classes, the rule engine and the workflow
 * server. Every database helper's error is copied into LastError before the helper is closed, so
 * callers read GetLastError after each call. ProcessName and Incident must be set before the
 * option lookups or EvaluateRule; EvaluateRule passes them, along with the projects, to a new
 * RuleEngine.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using RensatixDBIO;
using RensatixRules;
using RensatixRulesEngine;
using Workflow;

namespace RensatixRulesAPI
{
	/// <summary>
	/// Each call opens and closes its own connection; the project calls work on the table that SetTable names.
	/// </summary>
	public class RensatixRulesAPIClass
	{
		public string ProcessName;
		public int Incident;
		string Table = "RULES";
		string LastError = "";

		public void SetTable(string Table)
		{
			this.Table = Table;
		}

		public string GetLastError()
		{
			return LastError;
		}

		ArrayList FindAliases(string Condition, params object[] Values)
		{
			AliasIO io = new AliasIO();
			// A failed connect gives null, and LastError then holds the connect message.
			ArrayList rtList = io.ConnectToRensatixDB() ? io.FindAliases(Condition, Values) : null;
			LastError = io.GetLastError();
			io.Close();
			return rtList;
		}

		public ArrayList GetAliases(string Project)
		{
			return FindAliases("PROCESSNAME = @0", Project);
		}

		public ArrayList GetActions(string Project)
		{
			// Gets the project's own actions plus the shared "<System>" ones. A type number at or
			// above ACTION_ACTIVATESTEP marks an action, the same test that IsAction uses.
			return FindAliases("PROCESSNAME IN (@0, @1) AND TYPE >= @2", Project, "<System>", (int)RULES_ALIASTYPES.ACTION_ACTIVATESTEP);
		}

		public ArrayList GetAliasOptions(AliasClass Alias)
		{
			// Only a VARIABLE gets choices: the variable names of the process in the ProcessName
			// field. A CONSTANT takes free text and gets an empty list.
			return Alias.Type == (int)RULES_ALIASTYPES.VARIABLE ? WorkflowServer.GetNames(ProcessName, "variable") : new ArrayList();
		}

		public ArrayList GetActionOptions(AliasClass Alias)
		{
			switch ((RULES_ALIASTYPES)Alias.Type)
			{
				case RULES_ALIASTYPES.ACTION_ACTIVATESTEP:
				case RULES_ALIASTYPES.ACTION_ABORTSTEP:
				case RULES_ALIASTYPES.ACTION_EVALUATESTEP:
					return WorkflowServer.GetNames(ProcessName, "step");
				case RULES_ALIASTYPES.ACTION_SETVALUE:
					return WorkflowServer.GetNames(ProcessName, "variable");
				case RULES_ALIASTYPES.ACTION_SETRECIPIENT:
					// The choices are the names of the recipient types, which here is only USER.
					return new ArrayList(Enum.GetNames(typeof(RULES_RECIPIENTTYPES)));
			}
			return new ArrayList();
		}

		public RULES_STATUSTYPES EvaluateRule(RuleProjectClass rp, RuleProjectClass gp, string RuleSetName, string RuleName,
			bool ExecuteActions, ref RuleSetEvaluateInfo EvalInfo)
		{
			using (RuleEngine re = new RuleEngine())
			{
				re.ProcessName = ProcessName;
				re.Incident = Incident;
				re.CurrentRuleProject = rp;
				re.GlobalRuleProject = gp;
				re.EvaluateInfo = EvalInfo;
				// EvalInfo is handed to the engine, so its log lines land in the caller's object.
				// Status starts as ERROR, so it stays ERROR when the rule is missing.
				EvalInfo.RuleSetName = RuleSetName;
				EvalInfo.Status = RULES_STATUSTYPES.ERROR;
				// Searches rp before gp. If rp's ruleset lacks the rule name, the same-named
				// ruleset in gp can still supply it.
				RuleClass Rule = re.FindRule(RuleSetName, RuleName);
				if (Rule == null)
				{
					LastError = "Rule not found: " + RuleName;
				}
				else
				{
					EvalInfo.Status = re.EvalRule(Rule, ExecuteActions);
				}
				return EvalInfo.Status;
			}
		}

		/// <summary>
		/// The row of the project in Table; null with the last error when absent.
		/// </summary>
		DataRow FindProject(string Table, string Name)
		{
			BaseDBIO db = new BaseDBIO();
			DataSet ds = db.ConnectToRensatixDB() ? db.FindRecords(Table, "NAME = @0", Name) : null;
			// There are three outcomes. A found row leaves LastError empty, a missing row sets a
			// not-found message, and a connect or query failure keeps that failure's message.
			LastError = ds == null && db.GetLastError() == "" ? "Rule project not found: " + Name : db.GetLastError();
			db.Close();
			return ds == null ? null : ds.Tables[0].Rows[0];
		}

		bool ExecuteSQL(string SQL, params object[] Values)
		{
			BaseDBIO db = new BaseDBIO();
			bool rtvalue = db.ConnectToRensatixDB() && db.ExecuteSQL(SQL, Values) > 0;
			// When nothing changed and no error occurred, Values[0] is taken as the project name;
			// every caller passes the name first.
			LastError = rtvalue || db.GetLastError() != "" ? db.GetLastError() : "Rule project not found: " + Values[0];
			db.Close();
			return rtvalue;
		}

		public bool SaveRuleProject(RuleProjectClass rp)
		{
			DataRow row = FindProject(Table, rp.Name);
			// VERSION counts saves: 1 for a new row, otherwise the stored value plus one, so a
			// second save gives 2. REPLACE rewrites the whole row, so OWNER is read from the old
			// row to keep it; it is null for a new project.
			return ExecuteSQL("INSERT OR REPLACE INTO " + Table + " (NAME, VERSION, PUBLISHDATE, PUBLISHUSER, OWNER, DATA) VALUES (@0, @1, @2, @3, @4, @5)",
				rp.Name, row == null ? 1 : Convert.ToInt32(row["VERSION"]) + 1, DateTime.Now.ToString(), Environment.UserName,
				row == null ? null : row["OWNER"], RuleProjectClass.RuleProjectClass_TO_Bytes(ref rp));
		}

		public RuleProjectClass ReadRuleProject(string Name)
		{
			RuleProjectClass rp = null;
			DataRow row = FindProject(Table, Name);
			if (row != null)
			{
				// DATA holds the serialized RuleProjectClass, which is restored whole.
				byte[] Bytes = (byte[])row["DATA"];
				RuleProjectClass.Bytes_TO_RuleProjectClass(ref Bytes, ref rp);
			}
			return rp;
		}

		public bool GetProjectProperties(string Name, ref int Version, ref string PublishDate, ref string PublishUser, ref string Owner)
		{
			DataRow row = FindProject(Table, Name);
			if (row == null) return false;
			Version = Convert.ToInt32(row["VERSION"]);
			PublishDate = row["PUBLISHDATE"].ToString();
			PublishUser = row["PUBLISHUSER"].ToString();
			// A NULL OWNER comes back as an empty string, because DBNull's ToString is empty.
			Owner = row["OWNER"].ToString();
			return true;
		}

		public bool UpdateProjectOwner(string Name, string Owner)
		{
			// Name is bound as @0 and passed first, so ExecuteSQL's not-found message names the
			// project.
			return ExecuteSQL("UPDATE " + Table + " SET OWNER = @1 WHERE NAME = @0", Name, Owner);
		}

		/// <summary>
		/// True when the project saved in RULES holds the same bytes as the one published in RENSATIXRULES.
		/// </summary>
		public bool DoesPublishedProjectMatch(string Name)
		{
			DataRow Saved = FindProject("RULES", Name);
			DataRow Published = FindProject("RENSATIXRULES", Name);
			// The table names are fixed here and SetTable does not affect them. The result is
			// false if either row is missing; otherwise the two DATA blobs must match byte for
			// byte.
			return Saved != null && Published != null && ((byte[])Saved["DATA"]).SequenceEqual((byte[])Published["DATA"]);
		}
	}
}
