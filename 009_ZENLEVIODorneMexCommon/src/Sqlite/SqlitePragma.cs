namespace ZENLEVIO.DorneMex.Common.Sqlite
{
    public static class SqlitePragma
    {
        public const string ApplicationId = "application_id";
        public const string AutoVacuum = "auto_vacuum";
        public const string FreelistCount = "freelist_count";
        public const string ForeignKeys = "foreign_keys";
        /// <summary>
        /// Run in call form with a page count rather than set with a value.
        /// </summary>
        public const string Incremental = "incremental_vacuum";
        public const string JournalMode = "journal_mode";
        public const string PageCount = "page_count";
        public const string UserVersion = "user_version";
    }
}
