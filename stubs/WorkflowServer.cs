// A plain stand-in for the workflow (BPM) server that runs the processes' incidents, which this back end can't have.
// It reads the steps and variables of each process from the XML file that the WorkflowProcesses setting names
// (<processes><process name="Order"><step name="Review"/><variable name="Amount" value="100"/></process></processes>),
// keeps each incident's variable values in memory and records the step, incident and recipient calls.
using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace Workflow
{
	public class WorkflowServer
	{
		static Hashtable Values = new Hashtable();
		public static ArrayList Requests = ArrayList.Synchronized(new ArrayList());

		static ArrayList Definitions(string ProcessName, string Kind)
		{
			ArrayList rtList = new ArrayList();
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["WorkflowProcesses"]));
			foreach (XmlElement e in doc.SelectNodes("/processes/process/" + Kind))
			{
				if (((XmlElement)e.ParentNode).GetAttribute("name") == ProcessName) rtList.Add(e);
			}
			return rtList;
		}

		/// <summary>
		/// The names of the process's steps (Kind "step") or variables (Kind "variable").
		/// </summary>
		public static ArrayList GetNames(string ProcessName, string Kind)
		{
			ArrayList rtList = new ArrayList();
			foreach (XmlElement e in Definitions(ProcessName, Kind)) rtList.Add(e.GetAttribute("name"));
			return rtList;
		}

		public static string GetVariable(string ProcessName, int Incident, string Name)
		{
			string Value = (string)Values[ProcessName + "#" + Incident + "#" + Name];
			foreach (XmlElement e in Definitions(ProcessName, "variable"))
			{
				if (Value == null && e.GetAttribute("name") == Name) Value = e.GetAttribute("value");
			}
			return Value;
		}

		public static void SetVariable(string ProcessName, int Incident, string Name, string Value)
		{
			lock (Values) Values[ProcessName + "#" + Incident + "#" + Name] = Value;
			Request("SetVariable", ProcessName, Incident, Name, Value);
		}

		/// <summary>
		/// Records what is asked of the server for an incident: ActivateStep, AbortStep, EvaluateStep, AbortIncident, SetRecipient.
		/// </summary>
		public static void Request(string What, string ProcessName, int Incident, params object[] Args)
		{
			string Line = What + " " + ProcessName + " #" + Incident + ": " + String.Join(", ", Args);
			Requests.Add(Line);
			Trace.WriteLine(Line);
		}
	}
}
