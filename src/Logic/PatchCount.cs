using System.Globalization;

namespace ZaltaVel.Logic
{
    public static class PatchCount
    {
        /// <summary>Classify one patch class from its own report.</summary>
        public static PatchClassState Classify(bool hasPatchedMethod, bool threw)
        {
            // Any patched method counts as installed, even if the class also threw.
            if (hasPatchedMethod) { return PatchClassState.Installed; }
            // Nothing patched: failed if it threw, otherwise skipped.
            return threw ? PatchClassState.Failed : PatchClassState.Skipped;
        }

        /// <summary>A null count counts as nothing patched.</summary>
        public static PatchClassState Classify(int? patchedMethods, bool threw)
        {
            // A null, zero or negative count all mean nothing was patched.
            return Classify(patchedMethods.HasValue && patchedMethods.Value > 0, threw);
        }

        /// <summary>A concise startup line.</summary>
        public static string StartupLine(int installed, int total, int skipped, int failed)
        {
            // The counts are not cross-checked: installed, skipped and failed need not add up to
            // total.
            return "Installed "
                + installed.ToString(CultureInfo.InvariantCulture)
                + "/"
                + total.ToString(CultureInfo.InvariantCulture)
                + " patch classes ("
                + skipped.ToString(CultureInfo.InvariantCulture)
                + " skipped: Prepare() said no, usually because the partner mod is absent; "
                + failed.ToString(CultureInfo.InvariantCulture)
                + " failed).";
        }
    }
}
