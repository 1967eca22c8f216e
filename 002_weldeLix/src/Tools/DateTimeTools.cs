namespace weldeLix.Tools
{
    /// <summary>
    /// * APIS custom datetime format 
    /// </summary>
    public static class DateTimeTools
    {
        /// <summary>
        /// Millisecond precision on a 24-hour clock. The field is not readonly.
        /// </summary>
        public static string ServerDatetimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
    }
}
