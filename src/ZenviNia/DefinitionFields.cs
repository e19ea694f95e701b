/*
 * Splits a comma-separated definition into trimmed fields and takes the part of a name that
 * follows its last colon.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZenviNia
{
    internal static class DefinitionFields
    {
        internal const char Separator = ',';
        internal const char SubDefinitionSeparator = ':';

        internal static List<string> fieldsFromDefMsg(string definition)
        {
            if (string.IsNullOrWhiteSpace(definition))
                return new List<string>();
            // Empty fields are kept, so "a,,b " gives "a", "", "b".
            return definition.Split(Separator).Select(x => x.Trim()).ToList();
        }
        // "GRID:AXIS" gives "AXIS"; a name without a sub-definition is returned as it is.
        internal static string getSubDefFromName(string field0)
        {
            if (field0 == null)
                return "";
            // The last colon counts, so "A:B:C" gives "C".
            int pos = field0.LastIndexOf(SubDefinitionSeparator);
            return (pos < 0 ? field0 : field0.Substring(pos + 1)).Trim();
        }
    }
}
