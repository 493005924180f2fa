/*
 * Runs xUnit tests of the Main service, each on a freshly created SQLite file. The tests rely on
 * the workflow process definitions the asserts expect: process Order, with variable Amount at 100
 * and steps Review and Ship. Helpers build aliases, rules and single-ruleset projects and
 * serialize them, because the service takes and returns byte arrays along with a ref error string.
 * Tests run one at a time because they share the database file, the static incident counter and
 * WorkflowServer's static values and request log.
 */
using System;
using System.Collections;
using System.IO;
using HelperFunctions;
using RensatixDBIO;
using RensatixRules;
using RensatixRulesEngine;
using Workflow;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuameVex.Tests
{
	public class MainTests
	{
		/// <summary>
		/// xUnit creates the class anew for each test method, so every test gets its own service
		/// and fields.
		/// </summary>
		Main service = new Main();
		string LastError = "";
		/// <summary>
		/// Holds the serialized RuleSetEvaluateInfo from the last EvaluateRule or ReEvaluateEvent
		/// call, which Log reads.
		/// </summary>
		byte[] InfoBytes;
		static int Incident;

		public MainTests()
		{
			// Every test starts from an empty database; File.Delete does nothing when the file is
			// absent.
			File.Delete(AppDomain.CurrentDomain.BaseDirectory + "/Rensatix.db");
			Assert.True(service.CreateTables(ref LastError), LastError);
			// The counter is static and rises once per test, so each test works on its own
			// incident. WorkflowServer keys variable values by process, incident and name, so
			// values set by earlier tests don't leak in.
			Incident++;
		}

		static ArrayList List(byte[] Bytes)
		{
			ArrayList rtList = null;
			HelperClass.Bytes_TO_ArrayList(ref Bytes, ref rtList);
			return rtList;
		}

		static AliasClass Alias(string ID, RULES_ALIASTYPES Type, string ObjectValue, int Flags)
		{
			AliasClass Alias = new AliasClass();
			Alias.ID = ID;
			// AliasName equals ID, so a condition refers to an alias as [ID].
			Alias.AliasName = ID;
			Alias.ProcessName = "Order";
			Alias.Type = (int)Type;
			Alias.ObjectValue = ObjectValue;
			Alias.Flags = Flags;
			return Alias;
		}

		bool Save(AliasClass Alias)
		{
			return service.SaveAliasAction(AliasClass.AliasClass_TO_Bytes(ref Alias), ref LastError);
		}

		AliasClass Action(string Method, params object[] Values)
		{
			// Takes the system action together with its argument definitions and writes the given
			// values into Args in order. Each argument keeps its stored TheType, which the engine
			// converts to at run time. The result is null if no action has that method name.
			foreach (AliasClass Action in List(service.GetActions("<System>", ref LastError)))
			{
				if (Action.ObjectValue != Method) continue;
				for (int i = 0; i < Values.Length; i++) ((ArgumentClass)Action.Args[i]).Value = Values[i];
				return Action;
			}
			return null;
		}

		static RuleClass Rule(string Condition, params AliasClass[] Actions)
		{
			RuleClass Rule = new RuleClass();
			// The rule's name comes from its condition, for example "Rule true"; Evaluate looks
			// rules up by that name.
			Rule.Name = "Rule " + Condition;
			Rule.Condition = Condition;
			Rule.Actions.AddRange(Actions);
			return Rule;
		}

		static RuleProjectClass Project(string RuleSetName, params RuleClass[] Rules)
		{
			RulesetClass RuleSet = new RulesetClass();
			RuleSet.Name = RuleSetName;
			RuleSet.Rules.AddRange(Rules);
			// Every project is named Order and holds a single ruleset.
			RuleProjectClass rp = new RuleProjectClass("Order");
			rp.RuleSets.Add(RuleSet);
			return rp;
		}

		static byte[] Bytes(RuleProjectClass rp)
		{
			return RuleProjectClass.RuleProjectClass_TO_Bytes(ref rp);
		}

		[Fact]
		public void CreateTablesMakesTablesAndSystemActionsOnce()
		{
			// Calling CreateTables a second time, after the constructor's call, must still succeed
			// and must not add the system actions again: seven remain.
			Assert.True(service.CreateTables(ref LastError), LastError);
			ArrayList Actions = List(service.GetAliases("<System>", ref LastError));
			Assert.Equal(7, Actions.Count);
			AliasClass Recipient = Action("SetRecipient");
			Assert.Equal("Set Recipient", Recipient.AliasName);
			Assert.Equal((int)RULES_ALIASTYPES.ACTION_SETRECIPIENT, Recipient.Type);
			// SetRecipient takes the recipient type as an int first, then an argument named
			// Recipient.
			Assert.Equal(typeof(int), ((ArgumentClass)Recipient.Args[0]).TheType);
			Assert.Equal("Recipient", ((ArgumentClass)Recipient.Args[1]).Name);
			BaseDBIO db = new BaseDBIO();
			Assert.True(db.ConnectToRensatixDB());
			Assert.True(db.DoesTableExist("UNRULYEVENTS"));
			db.Close();
		}

		[Fact]
		public void AliasesAreSavedListedAndDeleted()
		{
			// A null ID must be replaced by a generated one when the alias is saved.
			Assert.True(Save(Alias(null, RULES_ALIASTYPES.CONSTANT, "1", 0)));
			AliasClass Saved = (AliasClass)List(service.GetAliases("Order", ref LastError))[0];
			Assert.False(String.IsNullOrEmpty(Saved.ID));
			Saved.ObjectValue = "2";
			// Saving with the existing ID overwrites that alias, which is why the count below is 3
			// and not 4.
			Assert.True(Save(Saved));
			ArrayList Aliases = new ArrayList { Alias("Limit", RULES_ALIASTYPES.CONSTANT, "50", 0), Alias("Ship", RULES_ALIASTYPES.ACTION_ACTIVATESTEP, "ActivateStepInContext", 0) };
			Assert.True(service.SaveAliasActions(HelperClass.ArrayList_TO_Bytes(ref Aliases), ref LastError));
			Aliases = new ArrayList();
			// Saving an empty list is expected to fail.
			Assert.False(service.SaveAliasActions(HelperClass.ArrayList_TO_Bytes(ref Aliases), ref LastError));
			Aliases = List(service.GetAliases("Order", ref LastError));
			Assert.Equal(3, Aliases.Count);
			Assert.Contains(Aliases.ToArray(), a => ((AliasClass)a).ObjectValue == "2");
			ArrayList Actions = List(service.GetActions("Order", ref LastError));
			// Eight is the seven <System> actions plus Order's Ship.
			Assert.Equal(8, Actions.Count);
			Assert.All(Actions.ToArray(), a => Assert.True(((AliasClass)a).IsAction()));
			Assert.True(service.DeleteAliasAction(Saved.ID, ref LastError));
			// Three aliases less the deleted one leaves two.
			Assert.Equal(2, List(service.GetAliases("Order", ref LastError)).Count);
		}

		[Fact]
		public void AliasOptionsFollowTheAliasType()
		{
			string[] Variables = { "Amount" }, Steps = { "Review", "Ship" }, None = { };
			foreach (object[] Case in new object[][]
			{
				new object[] { RULES_ALIASTYPES.VARIABLE, Variables }, new object[] { RULES_ALIASTYPES.CONSTANT, None },
				new object[] { RULES_ALIASTYPES.ACTION_EVALUATESTEP, Steps }, new object[] { RULES_ALIASTYPES.ACTION_SETVALUE, Variables },
				new object[] { RULES_ALIASTYPES.ACTION_SETRECIPIENT, new string[] { "USER" } }, new object[] { RULES_ALIASTYPES.ACTION_NOACTION, None }
			})
			{
				AliasClass Option = Alias("A", (RULES_ALIASTYPES)Case[0], "", 0);
				// The alias type alone decides the options; for SETRECIPIENT they are the names of
				// the recipient types.
				Assert.Equal((string[])Case[1], List(service.GetAliasOptions(AliasClass.AliasClass_TO_Bytes(ref Option), "Order", ref LastError)).ToArray());
			}
		}

		[Fact]
		public void AliasValuesShowPersistentAndFinalOnes()
		{
			// The flags combine as bits: 4 | 1 = 5 makes a persistent date alias.
			int Date = (int)RULES_ALIASFLAGS.VALUE_IS_DATETIME | (int)RULES_ALIASFLAGS.PERSISTENT;
			Save(Alias("Const", RULES_ALIASTYPES.CONSTANT, "abc", (int)RULES_ALIASFLAGS.PERSISTENT));
			Save(Alias("Var", RULES_ALIASTYPES.VARIABLE, "Amount", (int)RULES_ALIASFLAGS.FINAL));
			Save(Alias("Hidden", RULES_ALIASTYPES.CONSTANT, "x", 0));
			Save(Alias("NoDate", RULES_ALIASTYPES.CONSTANT, "abc", Date));
			Save(Alias("Date", RULES_ALIASTYPES.CONSTANT, "2020-01-02", Date));
			ArrayList IDs = new ArrayList { "Const", "Var", "Hidden", "NoDate", "Date", "Unknown" };
			ArrayList Values = List(service.GetAliasValues("Order", Incident, HelperClass.ArrayList_TO_Bytes(ref IDs), ref LastError));
			// The expected values go by position. The PERSISTENT constant shows its text and the
			// FINAL variable its process value 100. The unflagged alias is masked as "**".
			// Date-flagged text that is not a date gives "<Invalid>", as does an unknown ID. A
			// valid date shows as DateTime.ToString() in the current culture.
			Assert.Equal(new object[] { "abc", "100", "**", "<Invalid>", new DateTime(2020, 1, 2).ToString(), "<Invalid>" }, Values.ToArray());
		}

		[Fact]
		public void RuleProjectsAreSavedPublishedAndRead()
		{
			// Passing false saves the working copy, not the published one.
			Assert.True(service.SaveRuleProject(Bytes(Project("Review:1", Rule("true"))), "Order", false, ref LastError), LastError);
			RuleProjectClass rp = null;
			byte[] Read = service.ReadRuleProject("Order", false, ref LastError);
			RuleProjectClass.Bytes_TO_RuleProjectClass(ref Read, ref rp);
			Assert.Equal("Rule true", ((RuleClass)((RulesetClass)rp.RuleSets[0]).Rules[0]).Name);
			// Nothing has been published yet, so reading the published copy gives null.
			Assert.Null(service.ReadRuleProject("Order", true, ref LastError));
			Assert.True(service.SaveRuleProject(Read, "Order", true, ref LastError), LastError);
			// Publishing stores the bytes unchanged.
			Assert.Equal(Read, service.ReadRuleProject("Order", true, ref LastError));
			Assert.Null(service.ReadRuleProject("Unknown", false, ref LastError));
			Assert.False(service.SaveRuleProject(null, "Order", false, ref LastError));
			// A null blob is rejected with exactly this message.
			Assert.Equal("Bytes is NULL !", LastError);
		}

		[Fact]
		public void ProjectPropertiesAndOwner()
		{
			int Version = 0;
			string Date = "", User = "", Owner = "";
			service.SaveRuleProject(Bytes(Project("Review:1", Rule("true"))), "Order", false, ref LastError);
			Assert.True(service.UpdateProjectOwner("Order", "bob", ref LastError));
			service.SaveRuleProject(Bytes(Project("Review:1", Rule("false"))), "Order", false, ref LastError);
			Assert.True(service.GetProjectProperties("Order", ref Version, ref Date, ref User, false, ref Owner, ref LastError));
			// Two saves give version 2. The owner set between them survives the second save, and
			// the user is the one running the tests.
			Assert.Equal(2, Version);
			Assert.Equal(Environment.UserName, User);
			Assert.Equal("bob", Owner);
			// An unpublished project has no published properties, and the call sets an error.
			Assert.False(service.GetProjectProperties("Order", ref Version, ref Date, ref User, true, ref Owner, ref LastError));
			Assert.NotEqual("", LastError);
			Assert.False(service.UpdateProjectOwner("Unknown", "bob", ref LastError));
		}

		[Fact]
		public void PublishedProjectMatchesTheSavedOne()
		{
			byte[] Saved = Bytes(Project("Review:1", Rule("true")));
			service.SaveRuleProject(Saved, "Order", false, ref LastError);
			service.SaveRuleProject(Saved, "Order", true, ref LastError);
			// The same bytes were saved to both copies.
			Assert.True(service.DoesPublishedProjectMatch("Order"));
			service.SaveRuleProject(Bytes(Project("Review:1", Rule("false"))), "Order", false, ref LastError);
			// Only the working copy changed, so the two copies no longer match.
			Assert.False(service.DoesPublishedProjectMatch("Order"));
		}

		[Fact]
		public void ExportedBlobHoldsProjectAndAliases()
		{
			byte[] Saved = Bytes(Project("Review:1", Rule("true")));
			service.SaveRuleProject(Saved, "Order", false, ref LastError);
			Save(Alias("Limit", RULES_ALIASTYPES.CONSTANT, "50", 0));
			// The export is laid out as the project name as a length-prefixed string, the project
			// bytes behind an Int32 length, an Int32 alias count, then each alias's bytes behind
			// an Int32 length.
			BinaryReader br = new BinaryReader(new MemoryStream(service.GetExportedRulesBLOB("Order", ref LastError)));
			Assert.Equal("Order", br.ReadString());
			Assert.Equal(Saved, br.ReadBytes(br.ReadInt32()));
			// There is one alias, Limit, the only one saved for Order.
			Assert.Equal(1, br.ReadInt32());
			byte[] AliasBytes = br.ReadBytes(br.ReadInt32());
			AliasClass Limit = null;
			AliasClass.Bytes_TO_AliasClass(ref AliasBytes, ref Limit);
			Assert.Equal("50", Limit.ObjectValue);
			Assert.Null(service.GetExportedRulesBLOB("Unknown", ref LastError));
			Assert.NotEqual("", LastError);
		}

		RULES_STATUSTYPES Evaluate(RuleProjectClass rp, RuleProjectClass gp, string RuleName)
		{
			// Always evaluates ruleset Review:1 with event type 1; a null project is passed as
			// null bytes.
			return service.EvaluateRule("Order", Incident, 1, rp == null ? null : Bytes(rp), gp == null ? null : Bytes(gp), "Review:1", RuleName, ref LastError, out InfoBytes);
		}

		ArrayList Log()
		{
			return ((RuleSetEvaluateInfo)HelperClass.Bytes_TO_Object(InfoBytes)).Log;
		}

		[Fact]
		public void EvaluateRuleGivesTheConditionsStatus()
		{
			Save(Alias("Amount", RULES_ALIASTYPES.VARIABLE, "Amount", 0));
			Save(Alias("Limit", RULES_ALIASTYPES.CONSTANT, "50", 0));
			RuleProjectClass rp = Project("Review:1", Rule("[Amount] > 99 AND [Limit] = 50", Action("AbortIncident")));
			// Amount is the process variable 100 and Limit is the constant 50, so both parts of
			// the condition hold.
			Assert.Equal(RULES_STATUSTYPES.TRUE, Evaluate(rp, null, "Rule [Amount] > 99 AND [Limit] = 50"));
			// Only the rule's line is logged, so the AbortIncident action does not run during
			// EvaluateRule.
			Assert.Equal(new object[] { "Rule [Amount] > 99 AND [Limit] = 50: TRUE" }, Log().ToArray());
			Assert.Equal(RULES_STATUSTYPES.FALSE, Evaluate(Project("Review:1", Rule("[Amount] < 99")), null, "Rule [Amount] < 99"));
			// The current project's Review:1 has no rule of that name, so the rule is found in the
			// global project.
			Assert.Equal(RULES_STATUSTYPES.TRUE, Evaluate(Project("Review:1", Rule("false")), rp, "Rule [Amount] > 99 AND [Limit] = 50"));
			Assert.Equal(RULES_STATUSTYPES.ERROR, Evaluate(rp, null, "Unknown"));
			// A condition naming a column that no alias supplies makes the evaluation fail.
			Assert.Equal(RULES_STATUSTYPES.ERROR, Evaluate(Project("Review:1", Rule("[Missing] > 1")), null, "Rule [Missing] > 1"));
			Assert.Equal(RULES_STATUSTYPES.ERROR, Evaluate(null, null, "Rule true"));
			// With no current and no global project, the service reports this message.
			Assert.Equal("RuleProject is NULL !", LastError);
		}

		bool ReEvaluate(string EventID, string RuleSetName, RuleProjectClass rp)
		{
			return service.ReEvaluateEvent(EventID, "Order", Incident, 1, true, Bytes(rp), null, RuleSetName, ref LastError, out InfoBytes);
		}

		[Fact]
		public void ReEvaluateEventRunsTheActionsOfATrueRuleSet()
		{
			BaseDBIO db = new BaseDBIO();
			db.ConnectToRensatixDB();
			foreach (string EventID in new string[] { "E1", "E2" })
			{
				// Two pending events for the same incident, both with type 1 and step label
				// Review, so each one maps to ruleset Review:1.
				db.ExecuteSQL("INSERT INTO UNRULYEVENTS VALUES (@0, 1, 'Order', 1, @1, 'S1', 'Review', 'T1')", EventID, Incident);
			}
			Save(Alias("Amount", RULES_ALIASTYPES.VARIABLE, "Amount", (int)RULES_ALIASFLAGS.PERSISTENT));
			// E1's rule is TRUE for Amount 100 and runs both actions, giving three log lines: the
			// rule's and one per action.
			Assert.True(ReEvaluate("E1", "Review:1", Project("Review:1", Rule("[Amount] = 100", Action("SetVariableValue", "Amount", "7"), Action("ActivateStepInContext", "Ship")))));
			Assert.Equal(3, Log().Count);
			// E1 set Amount to 7: E2's ruleset is FALSE, so its action doesn't run and its row stays.
			Assert.True(ReEvaluate("E2", "Review:1", Project("Review:1", Rule("[Amount] = 100", Action("AbortIncident")))));
			// E1's ActivateStepInContext action sends an ActivateStep request for Ship.
			Assert.Contains("ActivateStep Order #" + Incident + ": Ship", WorkflowServer.Requests.ToArray());
			Assert.DoesNotContain("AbortIncident Order #" + Incident + ": ", WorkflowServer.Requests.ToArray());
			ArrayList IDs = new ArrayList { "Amount" };
			// The persistent alias shows the value that E1's action set.
			Assert.Equal("7", List(service.GetAliasValues("Order", Incident, HelperClass.ArrayList_TO_Bytes(ref IDs), ref LastError))[0]);
			// One row is left, because E1's row went away after its TRUE evaluation.
			Assert.Equal(1, db.FindRecords("UNRULYEVENTS", "1 = 1").Tables[0].Rows.Count);
			// An event with no pending row fails.
			Assert.False(ReEvaluate("E9", "Review:1", Project("Review:1", Rule("true"))));
			db.Close();
		}

		[Fact]
		public void RuleSetStatusFollowsItsRules()
		{
			using (RuleEngine re = new RuleEngine())
			{
				Func<RuleProjectClass, RuleProjectClass, RULES_STATUSTYPES> Eval = (rp, gp) =>
				{
					// Starts as TRUE so the asserts show that EvalNormalEvent overwrites it.
					RULES_STATUSTYPES Status = RULES_STATUSTYPES.TRUE;
					re.CurrentRuleProject = rp;
					re.GlobalRuleProject = gp;
					bool Evaluated = re.EvalNormalEvent("E1", "Order", 1, Incident, "S1", "Review", 1, false, ref Status);
					Assert.Equal(Status != RULES_STATUSTYPES.ERROR, Evaluated);
					return Status;
				};
				// A later TRUE outweighs the earlier error.
				Assert.Equal(RULES_STATUSTYPES.TRUE, Eval(Project("Review:1", Rule("[Missing] > 1"), Rule("false"), Rule("true")), null));
				// With no TRUE rule, the error outweighs the FALSE results around it.
				Assert.Equal(RULES_STATUSTYPES.ERROR, Eval(Project("Review:1", Rule("false"), Rule("[Missing] > 1"), Rule("false")), null));
				Assert.Equal(RULES_STATUSTYPES.FALSE, Eval(Project("Review:1", Rule("false"), Rule("1 > 2")), null));
				// The current project has no Review:1, so the global project's rule runs, and its
				// empty condition counts as true.
				Assert.Equal(RULES_STATUSTYPES.TRUE, Eval(Project("Other:1"), Project("Review:1", Rule(""))));
				// With no matching ruleset in either project, the status is ERROR and the call
				// returns false.
				Assert.Equal(RULES_STATUSTYPES.ERROR, Eval(Project("Other:1"), null));
			}
		}

		[Fact]
		public void ActionArgumentsAreConvertedToTheirTypes()
		{
			using (RuleEngine re = new RuleEngine())
			{
				re.ProcessName = "Order";
				re.Incident = Incident;
				re.TaskId = "T1";
				// No Order aliases are saved in this test, so the table holds only the condition
				// column. The empty condition is true, and ExecuteActions lets both actions run.
				Assert.Equal(RULES_STATUSTYPES.TRUE, re.EvalRule(Rule("", Action("SetRecipient", RULES_RECIPIENTTYPES.USER, "bob"), Action("SetVariableValue", "Amount", 7)), true));
				// The stored USER is converted to int 0 before the call, so the log shows 0, while
				// SetRecipient's cast puts the name USER into the request line.
				Assert.Equal(new object[] { "Rule : TRUE", "SetRecipient(0, bob)", "SetVariableValue(Amount, 7)" }, re.EvaluateInfo.Log.ToArray());
				Assert.Contains("SetRecipient Order #" + Incident + ": T1, USER, bob", WorkflowServer.Requests.ToArray());
				// SetVariableValue takes a string, so the int 7 reaches the workflow server as
				// "7".
				Assert.Equal("7", WorkflowServer.GetVariable("Order", Incident, "Amount"));
			}
		}
	}
}
