using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace Welvavia.REPO.Core
{
    internal static class CoreApi
    {
        /// <summary>
        /// "de" gives German, any other code English. Starts from the system's UI language.
        /// </summary>
        internal static string Language { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        internal static class Context
        {
            internal static int Scene => SceneManager.GetActiveScene().handle;
            internal static string SceneName => SceneManager.GetActiveScene().name;
        }
    }

    internal static class CoreReflection
    {
        internal static FieldInfo Field(Type type, string name) => type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
    }

    internal static class CoreTraffic
    {
        internal static readonly Dictionary<string, long> Totals = new();
        internal static void Record(string label, int bytes) => Totals[label] = Totals.GetValueOrDefault(label) + bytes;
    }

    internal static class CombatText
    {
        /// <summary>
        /// Drops control characters and angle brackets, trims and keeps at most 100 characters, so
        /// EnemyState.Decode accepts the name. Nothing left gives the fallback.
        /// </summary>
        internal static string Clean(string value, string fallback)
        {
            string text = new string((value ?? "").Where(character => !char.IsControl(character) && character is not '<' and not '>').ToArray()).Trim();
            text = text.Length > 100 ? text.Substring(0, 100) : text;
            return text.Length == 0 ? fallback : text;
        }
    }

    internal sealed class AddonDefinition
    {
        internal Func<string> NameProvider;
        internal Func<string> DescriptionProvider;
    }
}
