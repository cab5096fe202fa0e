/*
 * Marks a ConfigSettings field as a user-facing setting and carries its label, control type,
 * group, slider range and visibility conditions. Conditions arrive as flat field-name and value
 * string pairs, which the constructor turns into a list once. IsVisible later formats each named
 * field's current value the same way SaveToConfigFile writes it and compares that text with the
 * expected value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LongHaulOverhaul.GeneralManagers;

namespace LongHaulOverhaul.Config
{
    /// <summary>
    /// ConfigManager finds this attribute by reflection to decide which fields are saved and
    /// announced.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    public sealed class ConfigSettingAttribute : Attribute
    {
        public string Label { get; }
        public float Min { get; }
        public float Max { get; }
        public ConfigSettingType Type { get; }
        public string Group { get; }
        /// <summary>
        /// Never null, because the constructor always assigns a list, which may be empty.
        /// </summary>
        public IReadOnlyList<(string Field, string Value)> DependsOn { get; }

        // Constructor with min and max
        public ConfigSettingAttribute(string label, ConfigSettingType type, string group, float min, float max, params string[] dependsOn)
        {
            Label = label;
            Type = type;
            Group = group;
            Min = min;
            Max = max;

            var dependencies = new List<(string Field, string Value)>();
            // Entries are read as field, value, field, value; for example
            // ("EnableX","true","Mode","Fast") gives two conditions. An odd count is logged and
            // produces no conditions, and fewer than two entries also produce none, so such a
            // setting always shows.
            if (dependsOn != null && dependsOn.Length > 1)
            {
                if (dependsOn.Length % 2 != 0)
                {
                    DebugLogManager.WriteLog($"Invalid dependsOn array length ({dependsOn.Length}) for ConfigSettingAttribute on label '{label}'. Must be even (Field, Value pairs).", "Warning");
                }
                else
                {
                    for (int i = 0; i < dependsOn.Length; i += 2)
                    {
                        dependencies.Add((dependsOn[i], dependsOn[i + 1]));
                    }
                }
            }
            DependsOn = dependencies.AsReadOnly();
        }

        // Constructor without min and max (defaults to 0, 0)
        public ConfigSettingAttribute(string label, ConfigSettingType type, string group, params string[] dependsOn)
            : this(label, type, group, 0, 0, dependsOn)
        {
            // Slider types need min and max values
            if (type == ConfigSettingType.Slider)
            {
                DebugLogManager.WriteLog($"ConfigSettingAttribute for label '{label}' used Slider type without min/max values. Use the other constructor.", "Error");
                // Attribute constructors run when GetCustomAttribute reads the attribute, so this
                // surfaces inside ConfigManager's reflection loops. In SaveToConfigFile the outer
                // catch logs it and the whole save is abandoned.
                throw new ArgumentException("Slider type requires min and max values. Use the other constructor.");
            }
        }

        /// <summary>
        /// A setting is visible when it has no conditions or when any one condition matches, so the
        /// conditions are combined with OR. Unknown fields and unsupported types are skipped, so if
        /// none of the conditions can be checked the result is false.
        /// </summary>
        public bool IsVisible(ConfigSettings settings)
        {
            if (DependsOn == null || DependsOn.Count == 0)
            {
                return true;
            }

            foreach (var (field, value) in DependsOn)
            {
                // GetField with only a name is case-sensitive and finds public fields only, unlike
                // the case-insensitive key lookup used during loading.
                var fieldInfo = typeof(ConfigSettings).GetField(field);
                if (fieldInfo == null)
                {
                    DebugLogManager.WriteLog($"Dependency field '{field}' not found in ConfigSettings for setting with label '{Label}'.", "Warning");
                    continue;
                }

                var fieldValue = fieldInfo.GetValue(settings);
                string fieldValueStr;
                switch (fieldInfo.FieldType.Name)
                {
                    case "Boolean":
                        fieldValueStr = ((bool)fieldValue).ToString().ToLower();
                        break;
                    case "Single":
                        // Expected values must use the saved text: "true" or "false", floats with
                        // two decimals such as "1.00", and KeyCode enum names. Values such as
                        // "True" or "1" never match.
                        fieldValueStr = ((float)fieldValue).ToString("F2");
                        break;
                    case "String":
                        fieldValueStr = (string)fieldValue;
                        break;
                    case "KeyCode":
                        fieldValueStr = fieldValue.ToString();
                        break;
                    default:
                        DebugLogManager.WriteLog($"Unsupported dependency field type '{fieldInfo.FieldType.Name}' for field '{field}' in ConfigSettings for setting with label '{Label}'.", "Warning");
                        continue;
                }

                // An ordinal, case-sensitive string comparison.
                if (fieldValueStr == value)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
