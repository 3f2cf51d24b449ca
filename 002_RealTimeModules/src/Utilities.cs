/*
 * Extension helpers for reading typed settings from config nodes and for listing an assembly's
 * types without failing.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace RealTimeModules
{
    public static class Utilities
    {
        /// <summary>
        /// A missing or empty value yields the default; a malformed one throws. Parsing uses the
        /// invariant culture, so "1.5" reads the same whatever the machine's decimal separator.
        /// </summary>
        public static double GetSetting(this ConfigNode configNode, string name, double defaultValue)
        {
            var value = configNode.GetValue(name);
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            return double.Parse(value, CultureInfo.InvariantCulture);
        }

        public static int GetSetting(this ConfigNode configNode, string name, int defaultValue)
        {
            var value = configNode.GetValue(name);
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            // No provider is given, so the current culture applies, unlike the double overload.
            return int.Parse(value);
        }

        public static bool GetSetting(this ConfigNode configNode, string name, bool defaultValue)
        {
            var value = configNode.GetValue(name);
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            // Accepts only true or false, in any case; any other text throws FormatException.
            return bool.Parse(value);
        }

        public static void AddOrSetNodeValue(this ConfigNode node, string name, string value)
        {
            if (!node.HasValue(name))
                node.AddValue(name, value);
            else
                node.SetValue(name, value);
        }

        public static Type[] GetAssemblyTypes(this System.Reflection.Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (Exception)
            {
                // An assembly whose types cannot be loaded contributes nothing instead of stopping
                // the scan over the remaining assemblies.
                return new Type[0];
            }
        }
    }
}
