/*
 * Joins dictionary entries into "key=value" pairs separated by "&", in enumeration order,
 * inserting keys and values as given.
 */
using System.Collections.Generic;

namespace LorroMex.Web
{
    public class FmPostParameter
    {
        public static string ConvertToParameterString(Dictionary<string, string> parameters) {
            string parameterString = string.Empty;
            bool first = true;

            foreach (KeyValuePair<string, string> parameter in parameters) {
                // The flag puts "&" only between pairs. For example, {a:1, b:2} becomes "a=1&b=2",
                // and an empty dictionary gives an empty string.
                if (!first) {
                    parameterString += "&";
                }

                parameterString += string.Format("{0}={1}", parameter.Key, parameter.Value);
                first = false;
            }

            return parameterString;
        }
    }
}
