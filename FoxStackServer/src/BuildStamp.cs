namespace FoxStack.Server
{
    // Sello de compilacion: el dia en que se construyo, en formato ISO (YYYY-MM-DD).
    public static class BuildStamp
    {
        /// <summary>
        /// As a const, this value is copied into any assembly that uses it at compile time, and it
        /// stays in YYYY-MM-DD form.
        /// </summary>
        public const string BuildDate = "2026-11-07";
    }
}
