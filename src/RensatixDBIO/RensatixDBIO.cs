/*
 * Wraps SQLite access for the rules store. BaseDBIO holds one connection opened from the
 * RensatixDB app setting and binds values by position as @0, @1, .... It reports failures through
 * return values and a LastError string rather than through exceptions. AliasIO stores each alias
 * as a serialized blob keyed by ID, and copies the process name and type into columns so SQL can
 * filter on them. UnRulyEventIO reads and removes rows of pending events. Callers must connect
 * before any query and call Close afterwards.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using Mono.Data.Sqlite;
using RensatixRules;

namespace RensatixDBIO
{
	public class BaseDBIO
	{
		protected SqliteConnection Connection;
		protected string LastError = "";

		public bool ConnectToRensatixDB()
		{
			try
			{
				Connection = new SqliteConnection(ConfigurationManager.AppSettings["RensatixDB"]);
				Connection.Open();
				return true;
			}
			catch (Exception e)
			{
				// A failed open becomes false plus a message, which GetLastError returns.
				LastError = e.Message;
				return false;
			}
		}

		public bool DoesTableExist(string Table)
		{
			// Looks the name up in SQLite's catalog table. A query error also gives false, because
			// FindRecords returns null both for no rows and for errors.
			return FindRecords("sqlite_master", "name = @0", Table) != null;
		}

		public bool CreateTable(string Table)
		{
			string Columns;
			// ALIASES and UNRULYEVENTS have their own layouts. Any other name, such as RULES or
			// RENSATIXRULES, gets the rule-project layout: a version counter, publish data, an
			// owner and the serialized project in DATA.
			switch (Table)
			{
				case "ALIASES":
					Columns = "ID TEXT PRIMARY KEY, PROCESSNAME TEXT, TYPE INTEGER, DATA BLOB";
					break;
				case "UNRULYEVENTS":
					Columns = "EVENTID TEXT, TYPE INTEGER, PROCESSNAME TEXT, PROCESSVERSION INTEGER, INCIDENT INTEGER, STEPID TEXT, STEPLABEL TEXT, TASKID TEXT";
					break;
				default:
					Columns = "NAME TEXT PRIMARY KEY, VERSION INTEGER, PUBLISHDATE TEXT, PUBLISHUSER TEXT, OWNER TEXT, DATA BLOB";
					break;
			}
			// DDL doesn't change rows, so any count other than the -1 error result counts as
			// success; that is why the test is >= 0 and not > 0.
			return ExecuteSQL("CREATE TABLE " + Table + " (" + Columns + ")") >= 0;
		}

		/// <summary>
		/// The rows of Table that meet Condition, its values bound as @0, @1, ...; null when none or on an error.
		/// </summary>
		public DataSet FindRecords(string Table, string Condition, params object[] Values)
		{
			DataSet ds = new DataSet();
			try
			{
				// Table and Condition become part of the SQL text, while the values go through
				// parameters; Fill puts the result set in ds.Tables[0].
				new SqliteDataAdapter(Command("SELECT * FROM " + Table + " WHERE " + Condition, Values)).Fill(ds);
				if (ds.Tables[0].Rows.Count > 0) return ds;
			}
			catch (Exception e)
			{
				LastError = e.Message;
			}
			// This line is reached both for an empty result and for an error. Callers tell the two
			// apart by LastError, which Command clears before every statement.
			ds.Dispose();
			return null;
		}

		/// <summary>
		/// The count of rows that the statement changes; -1 on an error.
		/// </summary>
		public int ExecuteSQL(string SQL, params object[] Values)
		{
			try
			{
				return Command(SQL, Values).ExecuteNonQuery();
			}
			catch (Exception e)
			{
				LastError = e.Message;
				return -1;
			}
		}

		SqliteCommand Command(string SQL, object[] Values)
		{
			// Each statement starts with an empty error, which lets FindAliases and the API
			// separate "no rows" from "failed".
			LastError = "";
			SqliteCommand cmd = new SqliteCommand(SQL, Connection);
			// Values are bound by position: in "EVENTID = @0 AND TYPE = @1", Values[0] fills @0
			// and Values[1] fills @1.
			for (int i = 0; i < Values.Length; i++) cmd.Parameters.AddWithValue("@" + i, Values[i]);
			return cmd;
		}

		public string GetLastError()
		{
			return LastError;
		}

		public void Close()
		{
			if (Connection != null) Connection.Close();
		}
	}

	public class AliasIO : BaseDBIO
	{
		public bool SaveAlias(AliasClass Alias)
		{
			// The generated GUID is written into the caller's object before it is serialized, so
			// the blob and the ID column hold the same ID.
			if (String.IsNullOrEmpty(Alias.ID)) Alias.ID = Guid.NewGuid().ToString();
			// INSERT OR REPLACE on the ID primary key makes a save with an existing ID overwrite
			// that row; success means at least one row changed.
			return ExecuteSQL("INSERT OR REPLACE INTO ALIASES (ID, PROCESSNAME, TYPE, DATA) VALUES (@0, @1, @2, @3)",
				Alias.ID, Alias.ProcessName, Alias.Type, AliasClass.AliasClass_TO_Bytes(ref Alias)) > 0;
		}

		public bool DeleteAlias(AliasClass Alias)
		{
			// Gives false both when no row has that ID and on an error.
			return ExecuteSQL("DELETE FROM ALIASES WHERE ID = @0", Alias.ID) > 0;
		}

		public AliasClass FindAlias(AliasClass Alias)
		{
			ArrayList Aliases = FindAliases("ID = @0", Alias.ID);
			return Aliases != null && Aliases.Count > 0 ? (AliasClass)Aliases[0] : null;
		}

		/// <summary>
		/// The aliases that meet Condition over ALIASES; empty when none, null on an error.
		/// </summary>
		public ArrayList FindAliases(string Condition, params object[] Values)
		{
			ArrayList rtList = new ArrayList();
			DataSet ds = FindRecords("ALIASES", Condition, Values);
			// No rows with an empty LastError gives an empty list, while a query error gives null.
			if (ds == null) return LastError == "" ? rtList : null;
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				// Only the DATA blob is read; the alias is rebuilt whole from it, and the other
				// columns are there for filtering.
				byte[] Bytes = (byte[])row["DATA"];
				AliasClass Alias = null;
				AliasClass.Bytes_TO_AliasClass(ref Bytes, ref Alias);
				rtList.Add(Alias);
			}
			ds.Dispose();
			return rtList;
		}
	}

	public class UnRulyEventIO : BaseDBIO
	{
		public bool FindEvent(string EventID, int Type, ref UnRulyEvent Event)
		{
			DataSet ds = FindRecords("UNRULYEVENTS", "EVENTID = @0 AND TYPE = @1", EventID, Type);
			if (ds == null) return false;
			// FindRecords returns null for zero rows, so Rows[0] exists here; if several rows
			// match, only the first is used.
			DataRow row = ds.Tables[0].Rows[0];
			// The row's values are copied into the caller's object; the EventID is not stored on
			// it.
			Event.Type = Type;
			Event.ProcessName = row["PROCESSNAME"].ToString();
			Event.ProcessVersion = Convert.ToInt32(row["PROCESSVERSION"]);
			Event.Incident = Convert.ToInt32(row["INCIDENT"]);
			Event.StepID = row["STEPID"].ToString();
			Event.StepLabel = row["STEPLABEL"].ToString();
			Event.TaskId = row["TASKID"].ToString();
			ds.Dispose();
			return true;
		}

		public bool DeleteEvent(string EventID, int Type)
		{
			return ExecuteSQL("DELETE FROM UNRULYEVENTS WHERE EVENTID = @0 AND TYPE = @1", EventID, Type) > 0;
		}
	}
}
