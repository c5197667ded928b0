// Stands in for Unity.Options: command-line options read into the public static fields of [ProgramOptions] classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Unity.Options
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProgramOptionsAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HelpDetailsAttribute : Attribute
    {
        public HelpDetailsAttribute(string summary)
        {
            Summary = summary;
        }

        public string Summary { get; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class OptionAliasAttribute : Attribute
    {
        public OptionAliasAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideFromHelpAttribute : Attribute
    {
    }

    public static class OptionsFormatter
    {
        public static string NameFor<T>(string fieldName) => "--" + Kebab(fieldName);

        public static string FormatWithValue<T>(string fieldName, object value) => NameFor<T>(fieldName) + "=" + value;

        // IncludeXApi -> include-x-api
        internal static string Kebab(string name)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]))
                    sb.Append('-');
                sb.Append(char.ToLowerInvariant(name[i]));
            }
            return sb.ToString();
        }
    }

    public static class OptionsParser
    {
        public static bool HelpRequested(string[] args) => args.Any(a => a == "--help" || a == "-help" || a == "-h" || a == "-?" || a == "/?");

        public static void DisplayHelp(Assembly assembly, bool includeReferencedAssemblies)
        {
            Console.WriteLine("Options:");
            foreach (var field in Fields(assembly).Where(f => !f.IsDefined(typeof(HideFromHelpAttribute))))
            {
                var names = new[] { "--" + OptionsFormatter.Kebab(field.Name) }
                    .Concat(Aliases(field).Select(a => (a.Length == 1 ? "-" : "--") + a));
                var value = field.FieldType == typeof(bool) ? "" : "  <" + ValueType(field.FieldType).Name + ">";
                Console.WriteLine("  " + string.Join(", ", names) + value);
                var help = field.GetCustomAttribute<HelpDetailsAttribute>();
                if (help != null)
                    Console.WriteLine("      " + help.Summary);
            }
        }

        // Sets the fields named in args; returns the arguments that name no option
        public static IEnumerable<string> Prepare(string[] args, Assembly assembly, bool includeReferencedAssemblies, Func<Type, string, object> customParser)
        {
            var byName = new Dictionary<string, FieldInfo>();
            foreach (var field in Fields(assembly))
            {
                byName[OptionsFormatter.Kebab(field.Name)] = field;
                foreach (var alias in Aliases(field))
                    byName[alias] = field;
            }

            var unknown = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                var body = arg.StartsWith("--") ? arg.Substring(2) : arg.StartsWith("-") ? arg.Substring(1) : null;
                var eq = body?.IndexOf('=') ?? -1;
                var value = eq < 0 ? null : body.Substring(eq + 1);
                if (body == null || !byName.TryGetValue(eq < 0 ? body : body.Substring(0, eq), out var field))
                {
                    unknown.Add(arg);
                    continue;
                }

                if (field.FieldType == typeof(bool))
                {
                    field.SetValue(null, value == null || bool.Parse(value));
                    continue;
                }

                if (value == null)
                {
                    if (i + 1 == args.Length)
                    {
                        unknown.Add(arg);
                        continue;
                    }
                    value = args[++i];
                }

                Assign(field, value, customParser);
            }
            return unknown;
        }

        public static string[] RecreateArgumentsFromCurrentState(Type optionsType)
        {
            var args = new List<string>();
            foreach (var field in optionsType.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var name = "--" + OptionsFormatter.Kebab(field.Name);
                var value = field.GetValue(null);
                if (value == null || false.Equals(value) || "".Equals(value))
                    continue;
                if (value is bool)
                    args.Add(name);
                else if (value is IEnumerable items && !(value is string))
                    args.AddRange(items.Cast<object>().Select(item => name + "=" + item));
                else if (!field.FieldType.IsDefined(typeof(FlagsAttribute)))
                    args.Add(name + "=" + value);
                else if (Convert.ToInt64(value) != 0)
                    args.Add(name + "=" + value.ToString().Replace(" ", ""));
            }
            return args.ToArray();
        }

        static IEnumerable<FieldInfo> Fields(Assembly assembly)
        {
            return assembly.GetTypes()
                .Where(t => t.IsDefined(typeof(ProgramOptionsAttribute)))
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static));
        }

        static IEnumerable<string> Aliases(FieldInfo field) => field.GetCustomAttributes<OptionAliasAttribute>().Select(a => a.Name);

        static bool IsCollection(Type type) => type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        static Type ValueType(Type type) => !IsCollection(type) ? type : type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];

        // Collections gain the comma-separated items (created when null); flags enums gain the flags; the rest is replaced
        static void Assign(FieldInfo field, string value, Func<Type, string, object> customParser)
        {
            var type = field.FieldType;
            if (IsCollection(type))
            {
                var items = value.Split(',').Select(v => Parse(ValueType(type), v, customParser));
                if (type.IsArray)
                {
                    var all = new ArrayList((ICollection)field.GetValue(null) ?? new object[0]);
                    all.AddRange(items.ToArray());
                    field.SetValue(null, all.ToArray(type.GetElementType()));
                    return;
                }

                var list = (IList)field.GetValue(null);
                if (list == null)
                    field.SetValue(null, list = (IList)Activator.CreateInstance(type));
                foreach (var item in items)
                    list.Add(item);
            }
            else if (type.IsEnum && type.IsDefined(typeof(FlagsAttribute)))
                field.SetValue(null, Enum.ToObject(type, Convert.ToInt64(field.GetValue(null)) | Convert.ToInt64(Parse(type, value, customParser))));
            else
                field.SetValue(null, Parse(type, value, customParser));
        }

        static object Parse(Type type, string value, Func<Type, string, object> customParser)
        {
            var custom = customParser(type, value);
            if (custom != null)
                return custom;
            if (type.IsEnum)
                return Enum.Parse(type, value, true);
            return type == typeof(string) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
