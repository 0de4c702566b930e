namespace IxleDor
{
    public class TimeZoneApiDto
    {
        /// <summary>
        /// The lowercase name matches the JSON key; Newtonsoft would match any casing anyway.
        /// </summary>
        public long timestamp { get; set; }
    }
}
