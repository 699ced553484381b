using System;
using System.Collections.Generic;

namespace MicroIO.Core.Utils
{
    /// <summary>
    /// Builds "?a=1&amp;b=2" with escaped values, or "" when nothing was added.
    /// </summary>
    public class QueryStringBuilder
    {
        private readonly List<string> parameters = new List<string>();

        public void Add(string name, string value)
        {
            parameters.Add(name + "=" + Uri.EscapeDataString(value ?? ""));
        }

        public override string ToString()
        {
            return parameters.Count == 0 ? "" : "?" + string.Join("&", parameters);
        }
    }
}
