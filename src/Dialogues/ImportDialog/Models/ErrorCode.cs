namespace RechnungsManager_V2.Models
{
    // Fehlercodes fuer CSVFile.setError (siehe FileErrorCode).
    public static class ErrorCode
    {
        /// <summary>
        /// 0 marks a file without an error.
        /// </summary>
        public const int NONE = 0;
        public const int INVALID_CSV = 4;
    }
}
