/*
 * Turns command-line arguments that start with two dashes into key-value parameters and bare
 * flags. The constructor fills both collections once, and the query methods only read them
 * afterwards. Arguments without the leading dashes are skipped.
 */
using System;
using System.Collections.Generic;

namespace TorneTor.Helpers
{
    class CommandLineArgsParser
    {
        private Dictionary<string, string> Params = new Dictionary<string, string>();
        private List<string> Flags = new List<string>();
        public CommandLineArgsParser(string[] args)
        {
            ParseArguments(args);
        }
        private void ParseArguments(string[] args)
        {
            foreach (var t in args)
            {
                if (!t.StartsWith("--")) continue;
                var indexOfEqualSign = t.IndexOf('=');
                // The equals sign needs text on both sides. "--a=" fails the check, so it becomes
                // the flag "a=" with its text kept whole. "--=x" passes and stores the value "x"
                // under the empty key.
                if (indexOfEqualSign > 0 && indexOfEqualSign < t.Length - 1)
                {
                    var key = t.Substring(2, indexOfEqualSign - 2).Trim();
                    var value = t.Substring(indexOfEqualSign + 1).Trim();
                    // A repeated key keeps the last value given.
                    Params[key] = value;
                }
                else
                {
                    Flags.Add(t.Substring(2));
                }
            }
        }


        public bool DoesFlagExist(string flagName)
        {
            // Flag matching is exact and case-sensitive, and so is the lookup of parameter keys.
            return Flags.Exists(t => t == flagName);
        }

        public bool DoesParamExist(string paramName)
        {
            return Params.ContainsKey(paramName);
        }

        public string GetParamValue(string paramName)
        {
            if (Params.ContainsKey(paramName)) return Params[paramName];
            // A missing key and a stored empty value (from "--a= ") both return empty, and
            // DoesParamExist tells them apart.
            return "";
        }

    }
}
