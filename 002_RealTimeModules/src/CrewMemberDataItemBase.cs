/*
 * Base for typed groups of per-crew-member values, stored as flat strings keyed by the subclass's
 * full type name plus a member name. A subclass registers its properties with RegisterProperty,
 * which builds string getter and setter delegates by property type. Load then parses each
 * registered value from the source map or applies its default, and Save formats the values back.
 * OnSave and OnLoad are hooks for extra keys under the same prefix.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

#endregion

// ReSharper disable ConvertClosureToMethodGroup

namespace RealTimeModules
{
    public class CrewMemberDataItemBase
    {
        private readonly string _prefix;

        private readonly IDictionary<string, DataItemInfo> _props;

        protected CrewMemberDataItemBase()
        {
            // The full type name as key prefix keeps the keys of different item types apart in the
            // shared map; e.g. a property Hours on type A.B is stored as A.B::Hours.
            _prefix = GetType().FullName;
            _props = new Dictionary<string, DataItemInfo>();
        }

        public double Test { get; set; }
        public double Test2 { get; set; }

        /// <summary>
        /// Only a plain member access such as () =&gt; Hours is accepted. Its member is written
        /// through PropertyInfo, and registering the same name twice makes Add throw.
        /// </summary>
        protected void RegisterProperty<T>(Expression<Func<T>> property, T defaultValue = default(T))
        {
            var memberAccess = property.Body as MemberExpression;

            if (memberAccess == null)
                throw new Exception(
                    "Invalid property registration expression, use property reference (like () => PropName)");

            var info = new DataItemInfo();

            if (memberAccess.Type == typeof (int))
            {
                // The getter compiles the expression on every call and formats the value in the
                // current culture.
                info.Get = () => Convert.ToString(property.Compile()());
                info.Set = x => ((PropertyInfo)memberAccess.Member).SetValue(this, int.Parse(x), null);
                // For an int the default is never null, so a missing value sets the property to 0
                // by parsing "0".
                info.SetDefault =
                    () => info.Set(defaultValue != null ? defaultValue.ToString() : string.Empty);
            }
            else if (memberAccess.Type == typeof (long))
            {
                info.Get = () => Convert.ToString(property.Compile()());
                info.Set = x => ((PropertyInfo) memberAccess.Member).SetValue(this, long.Parse(x), null);
                info.SetDefault =
                    () => info.Set(defaultValue != null ? defaultValue.ToString() : string.Empty);
            }
            else if (memberAccess.Type == typeof (double))
            {
                // Written and parsed in the invariant culture, so a save reads back in any locale.
                info.Get = () => Convert.ToString(property.Compile()(), CultureInfo.InvariantCulture);
                info.Set = x => ((PropertyInfo) memberAccess.Member).SetValue(this, double.Parse(x, CultureInfo.InvariantCulture), null);
                info.SetDefault =
                    () => info.Set(defaultValue != null ? Convert.ToString(defaultValue, CultureInfo.InvariantCulture) : string.Empty);
            }
            else if (memberAccess.Type == typeof (float))
            {
                info.Get = () => Convert.ToString(property.Compile()(), CultureInfo.InvariantCulture);
                info.Set = x => ((PropertyInfo) memberAccess.Member).SetValue(this, float.Parse(x, CultureInfo.InvariantCulture), null);
                info.SetDefault =
                    () => info.Set(defaultValue != null ? Convert.ToString(defaultValue, CultureInfo.InvariantCulture) : string.Empty);
            }
            else if (memberAccess.Type == typeof (string))
            {
                info.Get = () => Convert.ToString(property.Compile()());
                info.Set = x => ((PropertyInfo) memberAccess.Member).SetValue(this, x, null);
                // A null default sets the property to an empty string, not to null.
                info.SetDefault =
                    () => info.Set(defaultValue != null ? defaultValue.ToString() : string.Empty);
            }

            _props.Add(memberAccess.Member.Name, info);
        }

        internal IEnumerable<KeyValuePair<string, string>> Save()
        {
            // Union removes only pairs equal in both key and value, so an OnSave key clashing with
            // a registered property gives two entries, and the later one is saved.
            return
                _props.Select(itemInfo => new KeyValuePair<string, string>(FormatFullName(itemInfo.Key), itemInfo.Value.Get())).Union(
                    OnSave().Select(x => new KeyValuePair<string, string>(FormatFullName(x.Key), x.Value)));
        }

        /// <summary>
        /// Extra pairs to save; keys are given without the prefix, and Save adds it.
        /// </summary>
        protected virtual IEnumerable<KeyValuePair<string, string>> OnSave()
        {
            yield break;
        }

        private string FormatFullName(string name)
        {
            return string.Format("{0}::{1}", _prefix, name);
        }

        internal void Load(IDictionary<string, string> sourceData)
        {
            foreach (var dataItem in _props)
            {
                // e.g. key A.B::Hours. A present value is parsed by Set, which throws on text its
                // type cannot parse.
                var fullName = FormatFullName(dataItem.Key);
                if (sourceData.ContainsKey(fullName))
                {
                    dataItem.Value.Set(sourceData[fullName]);
                }
                else
                {
                    // A missing key resets the property to its registered default rather than
                    // leaving its current value.
                    dataItem.Value.SetDefault();
                }
            }

            // The prefix with an empty name, e.g. "A.B::", selects this type's keys. They reach
            // OnLoad with the prefix removed, including the keys of registered properties.
            var fullPrefix = FormatFullName(string.Empty);
            OnLoad(sourceData.Where(x => x.Key.StartsWith(fullPrefix)).ToDictionary(x => x.Key.Replace(fullPrefix,string.Empty), x => x.Value));
        }

        protected virtual void OnLoad(IDictionary<string, string> sourceData)
        { }

        #region Nested type: DataItemInfo

        private class DataItemInfo
        {
            /// <summary>
            ///     Return the value of the item as a string
            /// </summary>
            public Func<string> Get;

            /// <summary>
            ///     Set the value of the item based on a string value (Parse/Cast accordingly)
            /// </summary>
            public Action<string> Set;

            /// <summary>
            ///     Set the item to a default values (when it does not exist).
            /// </summary>
            public Action SetDefault;
        }

        #endregion
    }
}
