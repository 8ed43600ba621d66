/*
 * Describes device parameters loaded from JSON and the typed values that hold them.
 * DeserializeParameters checks every "$type" tag against the concrete ValueTemplate subclasses of
 * the same assembly before Json.NET builds the objects. Each value keeps the reading given to Set
 * as a baseline; assigning Value later flags IsModified when it differs and clears CheckPassed.
 */
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Telrovik.Models.Parameters
{
    public class Parameter
    {
        public SolidColorBrush Background
        {
            get
            {
                // Address parameters are highlighted; a new brush is built on every read.
                return IsAddressParameter ? new SolidColorBrush(Colors.GreenYellow) : new SolidColorBrush(Colors.White);
            }
        }

        public string Descr { get; set; }
        public ValueTemplate Value { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsHidden { get; set; }
        public int DeviceParameterNumber { get; set; }
        public string Tab { get; set; }
        public bool IsVirtual { get; set; }
        public bool IsAddressParameter { get; set; }

        public static Parameter[] DeserializeParameters(string json)
        {
            // The check runs first, so a disallowed type name throws before any object is created.
            CheckValueTypeNames(json);
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto
            };
            return JsonConvert.DeserializeObject<Parameter[]>(json, settings);
        }

        private static void CheckValueTypeNames(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return;

            var assembly = typeof(ValueTemplate).Assembly;
            var assemblyName = assembly.GetName().Name;
            // Allowed names are the full names of the non-abstract ValueTemplate types in that
            // assembly, such as IntValue or SelectValue with their namespace.
            var allowed = new HashSet<string>(assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(ValueTemplate).IsAssignableFrom(t))
                .Select(t => t.FullName));

            // A scalar root is not a container and holds no "$type" tags, so nothing is checked.
            if (!(JToken.Parse(json) is JContainer root))
                return;

            // Tags are checked at any depth, not only under Value.
            foreach (var property in root.Descendants().OfType<JProperty>().Where(pr => pr.Name == "$type"))
            {
                var name = property.Value.Type == JTokenType.String ? (string)property.Value : property.Value.ToString();
                // The first comma part must be an allowed full type name and the second must equal
                // the assembly's short name exactly; a tag with no second part fails, and parts
                // after the second, such as a version, are not checked.
                var parts = name.Split(',');
                var typeName = parts[0].Trim();
                var typeAssembly = parts.Length > 1 ? parts[1].Trim() : null;

                if (!allowed.Contains(typeName) || typeAssembly != assemblyName)
                    throw new JsonSerializationException($"Недопустимый тип значения параметра: {name}");
            }
        }
    }

    /// <summary>
    /// Base for a parameter's value: Set loads a device reading as an int and resets the change
    /// flags, Get returns the value as an int, and WarningPresent gives the text for the current
    /// value.
    /// </summary>
    public abstract class ValueTemplate
    {
        bool _isModified = false;

        [JsonIgnore]
        public bool IsModified
        {
            get => _isModified;
            set => _isModified = value;
        }

        [JsonIgnore]
        public bool CheckPassed = false;
        public string Warning { get; set; }

        public abstract void Set(int val);
        public abstract int Get();
        public abstract string WarningPresent();
    }

    public class IntValue : ValueTemplate
    {
        int _prevValue = 0;
        int _value = 0;

        public int MaxValue { get; set; }
        public int MinValue { get; set; }

        [JsonIgnore]
        public int Value
        {
            get => _value;
            set
            {
                _value = value;
                // Compared against the last Set value, so changing and then restoring it clears
                // IsModified again; any assignment resets CheckPassed.
                IsModified = _prevValue != _value;
                CheckPassed = false;
            }
        }

        public override int Get() => _value;

        public override void Set(int val)
        {
            // A fresh reading becomes both the current value and the baseline.
            _value = _prevValue = val;
            IsModified = false;
            CheckPassed = false;
        }

        public override string WarningPresent() => Warning;
    }

    public class StringValue : ValueTemplate
    {
        string _value;

        [JsonIgnore]
        public string Value
        {
            get => _value;
            set { }
        }

        public decimal? Mul { get; set; }
        public string Format { get; set; }

        public override int Get() => 0;
        /// <summary>
        /// The reading is formatted, scaled by Mul when present; e.g. val 1234 with Mul 0.1 and
        /// Format "0.0" gives "123.4", with the current culture's decimal separator.
        /// </summary>
        public override void Set(int val) => _value = Mul.HasValue ? (val * Mul.Value).ToString(Format) : val.ToString(Format);

        public override string WarningPresent() => null;
    }

    public class BoolValue : ValueTemplate
    {
        private bool _prevValue = false;
        private bool _value = false;

        [JsonIgnore]
        public bool Value
        {
            get => _value;
            set
            {
                _value = value;
                IsModified = _prevValue != _value;
                CheckPassed = false;
            }
        }

        public override int Get() => _value ? 1 : 0;

        public override void Set(int val)
        {
            // Any positive reading counts as true; zero and negatives count as false.
            _value = _prevValue = val > 0;
            IsModified = false;
            CheckPassed = false;
        }

        public override string WarningPresent() => Warning;
    }

    public class SelectValue : ValueTemplate
    {
        private Option _value;
        private Option _prevValue;

        public class Option
        {
            public int Value { get; set; }
            public string Descr { get; set; }
            public string Warning { get; set; }
        };

        public List<Option> Options { get; set; }

        [JsonIgnore]
        public Option Value
        {
            get => _value;
            set
            {
                _value = value;
                // Options are compared by reference, so only the instance chosen by Set counts as
                // unchanged.
                IsModified = _prevValue != _value;
                CheckPassed = false;
            }
        }

        public override void Set(int val)
        {
            // An unlisted device value is kept as an option of its own, outside the list, so Get
            // returns it as it came and WarningPresent gives no warning.
            _value = _prevValue = Options.Where(a => a.Value == val).FirstOrDefault() ?? new Option { Value = val };
            IsModified = false;
            CheckPassed = false;
        }

        public override int Get() => _value.Value;
        public override string WarningPresent() => Value.Warning;
    }
}
