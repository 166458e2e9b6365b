/*
 * Shared groundwork for the framework and its container. Log stamps each line with the time and
 * level, prints it and re-raises it through Logged, and FormatObjectLazy puts off a reflection
 * dump of data objects until the line is formatted. TimeCounter and PerfStatistic measure
 * durations and total them per name. Configuration<T> builds one settings object on first access
 * and fills it from XML through Util, whose ReadValue recurses through nested objects and arrays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace EasyGame
{
	/// <summary>
	/// Sent over the wire as its int value, so reordering the members changes what each side reads.
	/// </summary>
	public enum ServiceStatus { Starting, Running, Busy, Shutdown }

	/// <summary>In the order of AppSetting.LogCategoryColors.</summary>
	public enum LogLevel { Info, Debug, Warning, Error, Fatal }

	public class ServiceInfo
	{
		public string Name;
		public string IP;
		public ServiceStatus Status;
		public DateTime StartTime;
		public string CustomInfo;
	}

	public class MetricSampleDescData
	{
		public int Item;
		public string Name;
	}

	public class MetricSampleData
	{
		public int Item;
		public double Value;
	}

	public class ParameterData
	{
		public string Name;
	}

	public class CommandData
	{
		public string Name;
		public ParameterData[] Parameters = new ParameterData[0];
	}

	public class ServiceClassData
	{
		public string Name;
		public string Path;
		public CommandData[] Commands = new CommandData[0];
	}

	public static class Log
	{
		/// <summary>Each formatted line with its level, from whichever thread logged it.</summary>
		public static event Action<LogLevel, string> Logged;

		public static void Debug(string format, params object[] args) { Write(LogLevel.Debug, format, args); }
		public static void Info(string format, params object[] args) { Write(LogLevel.Info, format, args); }
		public static void Warning(string format, params object[] args) { Write(LogLevel.Warning, format, args); }
		public static void Error(string format, params object[] args) { Write(LogLevel.Error, format, args); }

		/// <summary>
		/// The caller's format is applied before the stamp is added, so Info("x {0}", 5) yields
		/// "HH:mm:ss.fff [Info] x 5". Too few args makes string.Format throw before anything is
		/// printed, and an exception from a Logged handler reaches the caller.
		/// </summary>
		static void Write(LogLevel level, string format, object[] args)
		{
			var line = string.Format("{0:HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, string.Format(format, args));
			Console.WriteLine(line);
			Logged?.Invoke(level, line);
		}

		/// <summary>
		/// Its ToString runs when string.Format renders the argument, so the fields are read as
		/// they are at that moment.
		/// </summary>
		class LazyFormat
		{
			public object Value;
			public override string ToString() { return Format(Value); }
		}

		/// <summary>Renders arrays and data objects field by field, once the line is formatted.</summary>
		public static object FormatObjectLazy(object value) { return new LazyFormat { Value = value }; }

		/// <summary>
		/// Null prints as null and an array as a bracketed list of its items. Primitives, enums,
		/// strings and DateTime print through ToString, and any other object prints as Name=value
		/// pairs of its public fields in braces, recursing into each value.
		/// </summary>
		static string Format(object value)
		{
			if (value == null) return "null";
			var type = value.GetType();
			if (value is Array) return "[" + string.Join(", ", ((Array)value).Cast<object>().Select(Format)) + "]";
			if (type.IsPrimitive || type.IsEnum || value is string || value is DateTime) return value.ToString();
			return "{" + string.Join(", ", type.GetFields().Select(f => f.Name + "=" + Format(f.GetValue(value)))) + "}";
		}
	}

	public class TimeCounter
	{
		readonly Stopwatch _watch = Stopwatch.StartNew();

		public static TimeCounter BeginNew() { return new TimeCounter(); }

		/// <summary>Milliseconds since BeginNew.</summary>
		public double End() { return _watch.Elapsed.TotalMilliseconds; }
	}

	public static class PerfStatistic
	{
		/// <summary>Per name: the count of items and their total milliseconds.</summary>
		public static readonly Dictionary<string, long[]> Items = new Dictionary<string, long[]>();

		public static void AddItem(string name, int ms)
		{
			lock (Items)
			{
				long[] item;
				// A name seen for the first time gets a pair [count, total ms], so AddItem("db",
				// 5) then AddItem("db", 7) leaves [2, 12].
				if (!Items.TryGetValue(name, out item)) Items[name] = item = new long[2];
				item[0]++;
				item[1] += ms;
			}
		}
	}

	/// <summary>One T, read once from T's name + ".xml" in the working directory where it exists.</summary>
	public static class Configuration<T> where T : new()
	{
		/// <summary>
		/// Lazy's default mode runs this once even if threads race on first access. With no file,
		/// the new T keeps its field initializers, and the relative file name resolves against the
		/// current directory.
		/// </summary>
		static readonly Lazy<T> _settings = new Lazy<T>(() =>
		{
			var settings = new T();
			var file = typeof(T).Name + ".xml";
			if (File.Exists(file))
			{
				var doc = new XmlDocument();
				doc.Load(file);
				Util.LoadObjectFromXML(settings, doc.DocumentElement);
			}
			return settings;
		});

		public static T AppSettings { get { return _settings.Value; } }
	}

	public static class Util
	{
		/// <summary>Sets each public field that has a child element of its name; array items are &lt;e&gt; elements.</summary>
		public static void LoadObjectFromXML(object target, XmlNode node)
		{
			foreach (var field in target.GetType().GetFields())
			{
				// node[field.Name] is the first child element with that name; a field without one
				// keeps its current value.
				var element = node[field.Name];
				if (element != null) field.SetValue(target, ReadValue(field.FieldType, element));
			}
		}

		static object ReadValue(Type type, XmlNode element)
		{
			if (type.IsArray)
			{
				// Each <e> child becomes one item in document order, so an element with two <e>
				// children gives a two-item array and one with none gives an empty array.
				var items = element.SelectNodes("e");
				var array = Array.CreateInstance(type.GetElementType(), items.Count);
				for (int i = 0; i < items.Count; i++) array.SetValue(ReadValue(type.GetElementType(), items[i]), i);
				return array;
			}
			if (type == typeof(string)) return element.InnerText;
			// Enum names must match exactly, and primitives are parsed with the invariant culture,
			// so "1.5" reads the same on any locale; a bad value throws.
			if (type.IsEnum) return Enum.Parse(type, element.InnerText);
			if (type.IsPrimitive) return Convert.ChangeType(element.InnerText, type, CultureInfo.InvariantCulture);
			var value = Activator.CreateInstance(type);
			LoadObjectFromXML(value, element);
			return value;
		}
	}
}
