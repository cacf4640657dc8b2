using System;

namespace PeldeFen.Connect.Core
{
    public static class ModelNames
    {
        /// <summary>
        /// The model's name from a local, network, server or cloud path, or from a title: the last
        /// segment after either slash, without .rvt; null when nothing is left.
        /// </summary>
        public static string FromPath(string path)
        {
            var name = (path ?? "").Trim().TrimEnd('/', '\\');
            name = name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1).Trim();
            if (name.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4).Trim();
            return name.Length == 0 ? null : name;
        }
    }
}
