/*
 * Evaluates rules from a current and a global rule project for one process incident. An alias's
 * value is either a constant's text or a workflow variable read for the incident. The alias list
 * is loaded once per engine, and each evaluation places the values as columns of a one-row
 * DataTable, where the rule's condition becomes a computed boolean column. Actions of a true rule
 * are public methods of this class called by name through reflection, and they forward to the
 * workflow server. Every outcome is appended to EvaluateInfo.Log. ProcessName and Incident must be
 * set before EvalRule; EvalNormalEvent sets them itself.
 */
using System;
using System.Collections;
using System.Data;
using HelperFunctions;
using RensatixDBIO;
using RensatixRules;
using Workflow;

namespace RensatixRulesEngine
{
	public class RuleEngine : IDisposable
	{
		public string ProcessName;
		public int Incident;
		public string TaskId;
		public int EventType;
		public bool EnableEventLog;
		public RuleProjectClass CurrentRuleProject;
		public RuleProjectClass GlobalRuleProject;
		public RuleSetEvaluateInfo EvaluateInfo = new RuleSetEvaluateInfo();
		/// <summary>
		/// Filled on the first EvalRule and not reloaded, so this engine won't see aliases saved
		/// later or a change of ProcessName.
		/// </summary>
		ArrayList Aliases;

		public object AliasTOValue(AliasClass Alias)
		{
			object Value = Alias.ObjectValue;
			// A VARIABLE's ObjectValue is the variable name. Its value is read again on every
			// evaluation, so a value set by an earlier action is seen.
			if (Alias.Type == (int)RULES_ALIASTYPES.VARIABLE) Value = WorkflowServer.GetVariable(ProcessName, Incident, Alias.ObjectValue);
			// Null becomes an empty string so that every value has a type for its column.
			return Value == null ? "" : Value;
		}

		/// <summary>
		/// The rulesets of that name: CurrentRuleProject's, then GlobalRuleProject's.
		/// </summary>
		ArrayList FindRuleSets(string RuleSetName)
		{
			ArrayList rtList = new ArrayList();
			// Putting the current project first makes FindRule and EvalNormalEvent prefer its
			// rulesets; either project may be null.
			foreach (RuleProjectClass rp in new RuleProjectClass[] { CurrentRuleProject, GlobalRuleProject })
			{
				if (rp == null) continue;
				foreach (RulesetClass rs in rp.RuleSets)
				{
					if (rs.Name == RuleSetName) rtList.Add(rs);
				}
			}
			return rtList;
		}

		public RuleClass FindRule(string RuleSetName, string RuleName)
		{
			foreach (RulesetClass rs in FindRuleSets(RuleSetName))
			{
				foreach (RuleClass Rule in rs.Rules)
				{
					if (Rule.Name == RuleName) return Rule;
				}
			}
			return null;
		}

		/// <summary>
		/// The rule's condition over the process's aliases; with ExecuteActions, a TRUE rule's actions run.
		/// </summary>
		public RULES_STATUSTYPES EvalRule(RuleClass Rule, bool ExecuteActions)
		{
			try
			{
				if (Aliases == null)
				{
					AliasIO io = new AliasIO();
					io.ConnectToRensatixDB();
					Aliases = io.FindAliases("PROCESSNAME = @0", ProcessName);
					io.Close();
				}
				DataTable dt = new DataTable();
				ArrayList Values = new ArrayList();
				foreach (AliasClass Alias in Aliases)
				{
					// Actions carry no value, so they get no column.
					if (Alias.IsAction()) continue;
					object Value = AliasTOValue(Alias);
					// A flagged value that can't be converted becomes 1000-01-01 rather than
					// failing the rule.
					if ((Alias.Flags & (int)RULES_ALIASFLAGS.VALUE_IS_DATETIME) != 0) Value = HelperClass.ConvertObject(Value, typeof(DateTime));
					// The column type follows the value: string unless the alias is flagged as a
					// date. Two aliases with the same AliasName make Add throw, which turns the
					// rule into ERROR.
					dt.Columns.Add(Alias.AliasName, Value.GetType());
					Values.Add(Value);
				}
				// One row holds every alias value, in the same order as the columns.
				dt.Rows.Add(Values.ToArray());
				// The condition becomes an unnamed computed boolean column after the alias
				// columns, so its index equals Values.Count; for example, two aliases put it at
				// index 2. An empty condition counts as true, and a condition that names a column
				// no alias supplies fails here, which gives ERROR.
				dt.Columns.Add(null, typeof(bool), String.IsNullOrEmpty(Rule.Condition) ? "true" : Rule.Condition);
				RULES_STATUSTYPES Status = (bool)dt.Rows[0][Values.Count] ? RULES_STATUSTYPES.TRUE : RULES_STATUSTYPES.FALSE;
				EvaluateInfo.Log.Add(Rule.Name + ": " + Status);
				if (Status == RULES_STATUSTYPES.TRUE && ExecuteActions)
				{
					foreach (AliasClass Action in Rule.Actions)
					{
						object[] Args = new object[Action.Args.Count];
						for (int i = 0; i < Args.Length; i++)
						{
							ArgumentClass arg = (ArgumentClass)Action.Args[i];
							// Each stored value is converted to the argument's saved type; for
							// example, the enum USER becomes int 0 for SetRecipient.
							Args[i] = HelperClass.ConvertObject(arg.Value, arg.TheType);
						}
						// ObjectValue must name a public method of this class whose parameters fit
						// the converted Args. If one action fails, the rule is logged as ERROR,
						// but the actions before it have already run.
						GetType().GetMethod(Action.ObjectValue).Invoke(this, Args);
						// The line is logged only after the call succeeds, for example
						// "SetVariableValue(Amount, 7)".
						EvaluateInfo.Log.Add(Action.ObjectValue + "(" + String.Join(", ", Args) + ")");
					}
				}
				return Status;
			}
			catch (Exception e)
			{
				EvaluateInfo.Log.Add(Rule.Name + ": " + RULES_STATUSTYPES.ERROR + " " + e.Message);
				return RULES_STATUSTYPES.ERROR;
			}
		}

		/// <summary>
		/// TRUE when any rule is, else ERROR when one errs, else FALSE.
		/// </summary>
		RULES_STATUSTYPES EvalRuleSet(RulesetClass RuleSet, bool ExecuteActions)
		{
			RULES_STATUSTYPES Status = RULES_STATUSTYPES.FALSE;
			foreach (RuleClass Rule in RuleSet.Rules)
			{
				RULES_STATUSTYPES RuleStatus = EvalRule(Rule, ExecuteActions);
				// Every rule runs, even after a TRUE. For example, ERROR, FALSE, TRUE ends as
				// TRUE, while FALSE, ERROR, FALSE ends as ERROR, because only TRUE can replace an
				// ERROR.
				if (RuleStatus == RULES_STATUSTYPES.TRUE || Status == RULES_STATUSTYPES.FALSE) Status = RuleStatus;
			}
			return Status;
		}

		/// <summary>
		/// Evaluates the ruleset "StepLabel:Type" for a workflow event; false when there is none or it errs.
		/// </summary>
		public bool EvalNormalEvent(string EventID, string ProcessName, int ProcessVersion, int Incident,
			string StepID, string StepLabel, int Type, bool ExecuteActions, ref RULES_STATUSTYPES Status)
		{
			this.ProcessName = ProcessName;
			this.Incident = Incident;
			// A new info object per event keeps earlier events' log lines out, and callers read
			// this object afterwards.
			EvaluateInfo = new RuleSetEvaluateInfo();
			EvaluateInfo.RuleSetName = StepLabel + ":" + Type;
			ArrayList RuleSets = FindRuleSets(EvaluateInfo.RuleSetName);
			// Only the first matching ruleset runs, which is the current project's when it has
			// one; no matching ruleset counts as ERROR.
			Status = RuleSets.Count == 0 ? RULES_STATUSTYPES.ERROR : EvalRuleSet((RulesetClass)RuleSets[0], ExecuteActions);
			EvaluateInfo.Status = Status;
			if (EnableEventLog)
			{
				HelperClass.ToLog(ProcessName, Incident, "Event " + EventID + " " + EvaluateInfo.RuleSetName + ": " + Status, LogMsgTypes.INFO);
			}
			return Status != RULES_STATUSTYPES.ERROR;
		}

		public void ActivateStepInContext(string Step)
		{
			// The action methods work on the engine's ProcessName and Incident, and their
			// parameter lists are what an action's Args must fit.
			WorkflowServer.Request("ActivateStep", ProcessName, Incident, Step);
		}

		public void AbortStep(string Step)
		{
			WorkflowServer.Request("AbortStep", ProcessName, Incident, Step);
		}

		public void EvaluateStep(string Step)
		{
			WorkflowServer.Request("EvaluateStep", ProcessName, Incident, Step);
		}

		public void AbortIncident()
		{
			WorkflowServer.Request("AbortIncident", ProcessName, Incident);
		}

		public void NoAction()
		{
		}

		public void SetVariableValue(string Name, string Value)
		{
			WorkflowServer.SetVariable(ProcessName, Incident, Name, Value);
		}

		public void SetRecipient(int Type, string Recipient)
		{
			// The request names the task in TaskId, which the caller sets. The cast makes Type
			// print as its name, giving a line such as "T1, USER, bob".
			WorkflowServer.Request("SetRecipient", ProcessName, Incident, TaskId, (RULES_RECIPIENTTYPES)Type, Recipient);
		}

		/// <summary>
		/// There is nothing to release; the interface lets callers wrap the engine in using.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
