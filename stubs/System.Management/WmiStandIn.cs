// Stand-in for WMI, which is part of Windows: builds outside Windows reference this instead of the
// System.Management package. It holds only the members that Disks.cs calls and answers their WQL
// from a JSON description of a machine, named by the WMI_DATA environment variable and read at
// each query, laid out namespace -> class -> objects.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

/// <summary>Пространство имён WMI, например <c>\\.\root\cimv2</c>.</summary>
public sealed class ManagementScope(string path)
{
    /// <summary>Путь без имени машины: <c>root\cimv2</c>.</summary>
    internal string Namespace { get; } = Regex.Replace(path, @"^\\\\[^\\]+\\", "");
}

/// <summary>Текст запроса WQL.</summary>
public sealed class ObjectQuery(string text)
{
    internal string Text { get; } = text.Trim();
}

/// <summary>Объект WMI: свойства по имени без учёта регистра; отсутствующее свойство даёт null.</summary>
public sealed class ManagementObject(Dictionary<string, object?> properties)
{
    internal IEnumerable<object?> Values => properties.Values;
    public object this[string name] => properties.GetValueOrDefault(name)!;
}

/// <summary>Выполняет запрос WQL в пространстве имён по данным из файла WMI_DATA.</summary>
public sealed partial class ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : IDisposable
{
    public IReadOnlyList<ManagementObject> Get()
    {
        var ns = Namespace();
        if (Select().Match(query.Text) is { Success: true } s)
        {
            var objects = Objects(ns, s.Groups[1].Value);
            if (!s.Groups[2].Success) return objects;
            var value = Literal(s.Groups[3].Value);
            return objects.Where(o => Same(o[s.Groups[2].Value], value)).ToList();
        }
        if (Associators().Match(query.Text) is { Success: true } a)
        {
            var target = (Class: a.Groups[1].Value, Key: a.Groups[2].Value, Value: Unescape(a.Groups[3].Value));
            var result = new List<ManagementObject>();
            // Each association object holds two references; the one that names the given object
            // leads to the object that the other one names.
            foreach (var link in Objects(ns, a.Groups[4].Value))
            {
                var ends = link.Values.OfType<string>().Select(Reference).OfType<(string Class, string Key, string Value)>().ToList();
                var self = ends.FindIndex(r => Same(r.Class, target.Class) && Same(r.Key, target.Key) && Same(r.Value, target.Value));
                if (self < 0) continue;
                foreach (var (cls, key, value) in ends.Where((_, i) => i != self))
                    result.AddRange(Objects(ns, cls).Where(o => Same(o[key], value)));
            }
            return result;
        }
        throw new InvalidOperationException("Invalid query");
    }

    public void Dispose() { }

    [GeneratedRegex(@"^SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Select();

    [GeneratedRegex(@"^ASSOCIATORS\s+OF\s+\{(\w+)\.(\w+)='((?:[^'\\]|\\.)*)'\}\s+WHERE\s+AssocClass\s*=\s*(\w+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Associators();

    /// <summary>Ссылка на объект вида <c>Class.Key='value'</c> или <c>\\PC\root\cimv2:Class.Key="value"</c>.</summary>
    [GeneratedRegex(@"^(?:.*:)?(\w+)\.(\w+)=(['""])(.*)\3$", RegexOptions.Singleline)]
    private static partial Regex ReferenceRegex();

    private static (string Class, string Key, string Value)? Reference(string s) =>
        ReferenceRegex().Match(s) is { Success: true } m ? (m.Groups[1].Value, m.Groups[2].Value, Unescape(m.Groups[4].Value)) : null;

    private static string Unescape(string s) => Regex.Replace(s, @"\\(.)", "$1");

    private static object? Literal(string s) =>
        s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ? true
        : s.Equals("FALSE", StringComparison.OrdinalIgnoreCase) ? false
        : long.TryParse(s, out var n) ? n
        : s.Length >= 2 && (s[0] == '\'' || s[0] == '"') && s[^1] == s[0] ? Unescape(s[1..^1])
        : throw new InvalidOperationException("Invalid query");

    /// <summary>Строки WQL сравнивает без учёта регистра, числа и логические — по значению.</summary>
    private static bool Same(object? a, object? b) =>
        a is string x && b is string y ? x.Equals(y, StringComparison.OrdinalIgnoreCase) : Equals(a, b);

    /// <summary>Пространство имён запроса из файла WMI_DATA, прочитанного заново; неизвестное — ошибка, как у WMI.</summary>
    private JsonElement Namespace()
    {
        var file = Environment.GetEnvironmentVariable("WMI_DATA");
        using var doc = JsonDocument.Parse(string.IsNullOrEmpty(file) ? "{}" : File.ReadAllText(file));
        var ns = doc.RootElement.EnumerateObject().FirstOrDefault(p => Same(p.Name, scope.Namespace));
        if (ns.Value.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("Invalid namespace");
        return ns.Value.Clone();
    }

    /// <summary>Объекты класса в пространстве имён; неизвестный класс — ошибка, как у WMI.</summary>
    private static List<ManagementObject> Objects(JsonElement ns, string cls)
    {
        var objects = ns.EnumerateObject().FirstOrDefault(p => Same(p.Name, cls));
        if (objects.Value.ValueKind != JsonValueKind.Array) throw new InvalidOperationException("Invalid class");
        return objects.Value.EnumerateArray()
            .Select(o => new ManagementObject(o.EnumerateObject().ToDictionary(p => p.Name, p => Value(p.Value), StringComparer.OrdinalIgnoreCase)))
            .ToList();
    }

    private static object? Value(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var n) ? (object)n : e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };
}
