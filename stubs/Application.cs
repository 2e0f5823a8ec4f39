// Stand-in for the CAD host's application API. The CAD program is not on these machines; this
// class only stores system variables, so that DarkTheme's look-up by reflection meets a host.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        // System variable names are not case-sensitive in the host.
        private static readonly Dictionary<string, object> _vars = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The value stored under name, or null when none is.</summary>
        public static object? GetSystemVariable(string name) => _vars.TryGetValue(name, out var v) ? v : null;

        public static void SetSystemVariable(string name, object value) => _vars[name] = value;
    }
}
