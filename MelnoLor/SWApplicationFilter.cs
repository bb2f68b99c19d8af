/*
 * Narrows a query rule to licensed applications. It keeps the rule's existing WHERE clause, adds
 * one NOT LIKE condition per keyword on the rule's filter field, and writes the result back, so
 * the passed rule is changed in place.
 */
using System.Linq;
using MqUtilsNET;
using CyneZo;

namespace MelnoLor
{
    class SWApplicationFilter
    {
        public static void Apply_IncludeOnlyLicensedApplications(ExtSystemQueryRule queryRule)
        {
            string[] exceptionsInApplicationsList = new string[]
                    { "update", "Microsoft Policy Platform", "runtime", "installer", "redistributable","configuration manager client",
                      "hotfix", ".net", "Setup", "Adobe Refresh Manager", "Google Legacy Browser Support", "Microsoft Azure Information Protection",
                        "quickstart", "audio driver",
                   "language pack", "language resources", "office proof", "office server proof", "office web apps proof", "paquete de idioma"};

            SQLStatementBuilder sb = new SQLStatementBuilder();
            sb.AndToAllWhere(queryRule.SQLQuery.Where);
            // Each of the 20 keywords adds its own condition.
            foreach (string keyWord in exceptionsInApplicationsList)
            {
                sb.AddNotLikeCondition(queryRule.FilterField, keyWord, true);
            }
            queryRule.SQLQuery.Where = sb.Where;
        }
    }
}
