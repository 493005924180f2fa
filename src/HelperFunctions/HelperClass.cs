/*
 * Provides a Base64 SHA-256 digest of text, binary serialization between objects and byte arrays,
 * a type conversion with fixed fallbacks, and logging to trace listeners. The alias, rule project
 * and evaluate-info classes build their byte conversions on Object_TO_Bytes and Bytes_TO_Object,
 * so a byte array made by one can be read back by the other.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;

namespace HelperFunctions
{
	public enum LogMsgTypes { INFO, ERROR }

	public class HelperClass
	{
		public static string Encrypt(string Text)
		{
			using (SHA256 sha = SHA256.Create())
			{
				// Text + "" turns a null Text into an empty string, so null and empty hash alike;
				// the 32-byte digest comes out as 44 Base64 characters.
				return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Text + "")));
			}
		}

		public static byte[] Object_TO_Bytes(object Value)
		{
			MemoryStream ms = new MemoryStream();
			// BinaryFormatter needs every object in the graph to be marked [Serializable], as the
			// rule classes are; otherwise Serialize throws.
			new BinaryFormatter().Serialize(ms, Value);
			return ms.ToArray();
		}

		public static object Bytes_TO_Object(byte[] Bytes)
		{
			return new BinaryFormatter().Deserialize(new MemoryStream(Bytes));
		}

		public static byte[] ArrayList_TO_Bytes(ref ArrayList List)
		{
			return Object_TO_Bytes(List);
		}

		public static void Bytes_TO_ArrayList(ref byte[] Bytes, ref ArrayList List)
		{
			// A null Bytes leaves List as the caller passed it, so a caller that starts from null
			// gets null back.
			if (Bytes != null) List = (ArrayList)Bytes_TO_Object(Bytes);
		}

		/// <summary>
		/// Value as TheType; a DateTime that can't be had is 1000-01-01.
		/// </summary>
		public static object ConvertObject(object Value, Type TheType)
		{
			try
			{
				return Convert.ChangeType(Value, TheType);
			}
			catch (Exception)
			{
				// Any conversion failure, such as "abc" to DateTime or null to a value type, ends
				// here: DateTime gets the fixed date and every other type gets null.
				return TheType == typeof(DateTime) ? (object)new DateTime(1000, 1, 1) : null;
			}
		}

		public static void Debug(string Message)
		{
			Trace.WriteLine(Message);
		}

		public static void ToLog(string ProcessName, int Incident, string Message, LogMsgTypes MsgType)
		{
			// The enum prints by name, so a line reads like "INFO Order #3: Event E1 Review:1:
			// TRUE".
			Trace.WriteLine(MsgType + " " + ProcessName + " #" + Incident + ": " + Message);
		}
	}
}
