/*
 * Turns the exception type name and message from a failed patch into a short cause phrase that
 * names the game build. Load failures are tested first, then missing fields, missing methods or
 * unexpected nulls. Anything else falls back to a generic phrase.
 */
using System;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Classifies why an interop patch was skipped, so the log names the
    /// cause instead of one generic phrase.
    /// </summary>
    public static class InteropSkipRules
    {
        public static string ReasonClass(string exceptionTypeName, string message, string valheimVersion)
        {
            // A null or empty version gives the generic "this Valheim build".
            string when = string.IsNullOrEmpty(valheimVersion)
                ? "this Valheim build" : "Valheim " + valheimVersion;
            string t = exceptionTypeName ?? "";
            string m = message ?? "";
            // Type-name checks are case-sensitive, while "VTable setup" ignores case. Because this
            // group is tested first, an input that also matches the next group is reported as a
            // load failure.
            if (t.IndexOf("TypeLoad", StringComparison.Ordinal) >= 0
                || m.IndexOf("TypeLoadException", StringComparison.Ordinal) >= 0
                || m.IndexOf("VTable setup", StringComparison.OrdinalIgnoreCase) >= 0)
                return "type does not load under " + when;
            if (m.IndexOf("Unexpected null", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("Field not found", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("Method not found", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("MissingField", StringComparison.Ordinal) >= 0
                || t.IndexOf("MissingMethod", StringComparison.Ordinal) >= 0)
                return "target does not compile under " + when;
            // Null inputs become empty strings above, so they end here.
            return "patch failed";
        }

        public static string SkippedLabel(string label, string reasonClass)
        {
            // Example: label "X" with "patch failed" gives "X (patch failed)".
            return label + " (" + reasonClass + ")";
        }
    }
}
