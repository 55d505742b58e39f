/*
 * Copies command-line arguments onto the public instance properties of any object by reflection.
 * Map walks the arguments once and keeps the property chosen by the last "/Name" switch until a
 * value fills it. A switch that names a bool property and gets no value sets that property to
 * true. A null argument list or a null target leaves everything unchanged.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Utilities
{
    /// <inheritdoc />
    public class CommandLineArgsManager : ICommandLineArgsManager
    {
        /// <inheritdoc />
        public void Map(string[] args, object toObject)
        {
            if (args == null)
            {
                return;
            }

            if (toObject == null)
            {
                return;
            }

            var type = toObject.GetType();
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

            // Holds the property chosen by the last switch; it is null when no switch is open or
            // the last switch matched no property, and then the next value is dropped.
            PropertyInfo currentPropertyInfo = null;
            foreach (var arg in args)
            {
                // nothing.
                if (string.IsNullOrEmpty(arg))
                {
                    // An empty argument closes a pending bool switch as true, while a pending
                    // non-bool switch stays open for the next value.
                    if (currentPropertyInfo != null &&
                        currentPropertyInfo.PropertyType == typeof(bool))
                    {
                        currentPropertyInfo.SetValue(toObject, true);
                        currentPropertyInfo = null;
                    }

                    continue;
                }

                if (arg.StartsWith("/"))
                {
                    if (currentPropertyInfo != null &&
                        currentPropertyInfo.PropertyType == typeof(bool))
                    {
                        currentPropertyInfo.SetValue(toObject, true);
                    }

                    // Names match case-insensitively, so "/count" selects Count; an unknown name
                    // gives null.
                    currentPropertyInfo = properties.FirstOrDefault(propertyInfo => propertyInfo.Name.ToLowerInvariant() == arg.Remove(0, 1).ToLowerInvariant());
                    continue;
                }

                if (currentPropertyInfo != null)
                {
                    // Enum.Parse and Convert.ChangeType throw on text that doesn't convert, and
                    // the exception leaves Map with the earlier properties already set. For
                    // example, "/Count" followed by "5" stores the int 5, and "/Verbose" followed
                    // by "false" stores false.
                    currentPropertyInfo.SetValue(toObject,
                                                     currentPropertyInfo.PropertyType.IsEnum ? Enum.Parse(currentPropertyInfo.PropertyType, arg) : Convert.ChangeType(arg, currentPropertyInfo.PropertyType));
                    currentPropertyInfo = null;
                }
            }

            // anything left in current needs to be applied (meaning switch).
            if (currentPropertyInfo != null &&
                currentPropertyInfo.PropertyType == typeof(bool))
            {
                currentPropertyInfo.SetValue(toObject, true);
            }
        }
    }
}
