// What a feature of the plug-in asks of the machine's memory, as its start-up steps measured it.
namespace CysaRa.Content
{
    /// <summary>
    /// The memory a feature took while it was made, in whole megabytes: the commit MemoryReport
    /// credited to the start-up step named after the feature (its own measure and what was added
    /// to it later). 0 when nothing was measured under that name, so no cost is shown.
    /// </summary>
    internal static class FeatureMemory
    {
        private const long Megabyte = 1024L * 1024L;

        internal static int Mb(string feature)
        {
            if (string.IsNullOrEmpty(feature)) return 0;
            long bytes = MemoryReport.Committed(feature);
            if (bytes <= 0) return 0;
            // Half a megabyte and up shows as 1; less than that is not worth a note.
            return (int)((bytes + Megabyte / 2) / Megabyte);
        }
    }
}
