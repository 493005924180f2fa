using System;
using System.Collections;
using HelperFunctions;

namespace RensatixRules
{
	public enum RULES_ALIASTYPES { CONSTANT, VARIABLE, ACTION_ACTIVATESTEP, ACTION_ABORTSTEP, ACTION_EVALUATESTEP, ACTION_ABORTINCIDENT, ACTION_NOACTION, ACTION_SETVALUE, ACTION_SETRECIPIENT }
	public enum RULES_ALIASFLAGS { PERSISTENT = 1, FINAL = 2, VALUE_IS_DATETIME = 4 }
	public enum RULES_RECIPIENTTYPES { USER }
	public enum RULES_STATUSTYPES { ERROR, FALSE, TRUE }

	[Serializable]
	public class ArgumentClass
	{
		public string Name;
		public Type TheType;
		public object Value;
	}

	/// <summary>
	/// A CONSTANT's value is ObjectValue, a VARIABLE's the incident's variable that ObjectValue names;
	/// an action's ObjectValue names the RuleEngine method that runs it, with Args.
	/// </summary>
	[Serializable]
	public class AliasClass
	{
		public string ID;
		public string AliasName;
		public string ProcessName;
		public string ObjectValue;
		public int Type;
		public int Flags;
		public ArrayList Args = new ArrayList();

		public bool IsAction()
		{
			return Type >= (int)RULES_ALIASTYPES.ACTION_ACTIVATESTEP;
		}

		public static void Bytes_TO_AliasClass(ref byte[] Bytes, ref AliasClass Alias)
		{
			if (Bytes != null) Alias = (AliasClass)HelperClass.Bytes_TO_Object(Bytes);
		}

		public static byte[] AliasClass_TO_Bytes(ref AliasClass Alias)
		{
			return HelperClass.Object_TO_Bytes(Alias);
		}
	}

	/// <summary>
	/// Condition: a DataColumn expression over the process's aliases as [AliasName]; empty is true.
	/// </summary>
	[Serializable]
	public class RuleClass
	{
		public string Name;
		public string Condition;
		public ArrayList Actions = new ArrayList();
	}

	/// <summary>
	/// The ruleset of a workflow event is named "StepLabel:EventType".
	/// </summary>
	[Serializable]
	public class RulesetClass
	{
		public string Name;
		public ArrayList Rules = new ArrayList();
	}

	[Serializable]
	public class RuleProjectClass
	{
		public string Name;
		public ArrayList RuleSets = new ArrayList();

		public RuleProjectClass(string Name)
		{
			this.Name = Name;
		}

		public static void Bytes_TO_RuleProjectClass(ref byte[] Bytes, ref RuleProjectClass Project)
		{
			if (Bytes != null) Project = (RuleProjectClass)HelperClass.Bytes_TO_Object(Bytes);
		}

		public static byte[] RuleProjectClass_TO_Bytes(ref RuleProjectClass Project)
		{
			return HelperClass.Object_TO_Bytes(Project);
		}
	}

	[Serializable]
	public class RuleSetEvaluateInfo
	{
		public string RuleSetName;
		public RULES_STATUSTYPES Status;
		public ArrayList Log = new ArrayList();

		public static byte[] RuleSetEvaluateInfo_TO_Bytes(ref RuleSetEvaluateInfo Info)
		{
			return HelperClass.Object_TO_Bytes(Info);
		}
	}

	/// <summary>
	/// A workflow event that no ruleset has handled yet: a row of UNRULYEVENTS.
	/// </summary>
	[Serializable]
	public class UnRulyEvent
	{
		public string ProcessName;
		public int ProcessVersion;
		public int Incident;
		public string StepID;
		public string StepLabel;
		public int Type;
		public string TaskId;
	}
}
