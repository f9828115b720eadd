using System.Globalization;
using System.Reflection;
using System.Resources;

namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>
/// Puts placeholders such as "#APPNAME#" in the program's resource texts in place once, at
/// start: <see cref="SetReplacements"/> gives every generated resource class of the maker's
/// assemblies (those whose name starts with "MelsaRa.") a resource manager that returns its
/// texts with the placeholders replaced.
/// </summary>
public class AppResourceManager
{
    /// <summary>The placeholder → text pairs; <see cref="Finish"/> closes the set.</summary>
    public sealed class ReplacementTexts
    {
        private readonly Dictionary<string, string> _texts = new(StringComparer.Ordinal);

        public bool IsFinished { get; private set; }

        public void AddReplacement(string placeholder, string? text)
        {
            if (IsFinished)
                throw new InvalidOperationException("The replacement set is finished.");
            _texts[placeholder] = text ?? string.Empty;
        }

        public void Finish() => IsFinished = true;

        public string Apply(string text)
        {
            if (text.IndexOf('#') < 0)
                return text;
            foreach (var (placeholder, replacement) in _texts)
                text = text.Replace(placeholder, replacement, StringComparison.Ordinal);
            return text;
        }
    }

    private sealed class ReplacingResourceManager(string baseName, Assembly assembly, ReplacementTexts texts)
        : ResourceManager(baseName, assembly)
    {
        public override string? GetString(string name, CultureInfo? culture)
        {
            string? text = base.GetString(name, culture);
            return text == null ? null : texts.Apply(text);
        }
    }

    private static ReplacementTexts? _replacements;

    public static void SetReplacements(ReplacementTexts replacements)
    {
        if (!replacements.IsFinished)
            throw new InvalidOperationException("Call Finish before handing the replacements over.");
        bool first = _replacements == null;
        _replacements = replacements;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            Install(assembly);
        if (first)
            AppDomain.CurrentDomain.AssemblyLoad += (_, e) => Install(e.LoadedAssembly);
    }

    // A generated resource class keeps its manager in the static field "resourceMan".
    private static void Install(Assembly assembly)
    {
        if (_replacements == null || assembly.IsDynamic || assembly.GetName().Name?.StartsWith("MelsaRa.", StringComparison.Ordinal) != true)
            return;
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            types = ex.Types.OfType<Type>().ToArray();
        }
        foreach (Type type in types)
        {
            FieldInfo? field = type.GetField("resourceMan", BindingFlags.Static | BindingFlags.NonPublic);
            PropertyInfo? property = type.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field?.FieldType != typeof(ResourceManager) || property?.GetValue(null) is not ResourceManager original)
                continue;
            string baseName = original.BaseName;
            field.SetValue(null, new ReplacingResourceManager(baseName, type.Assembly, _replacements));
        }
    }
}
