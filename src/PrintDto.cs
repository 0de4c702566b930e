namespace IxleDor
{
    /// <summary>
    /// Sent serialized as the Data string of a "print" RequestDto.
    /// </summary>
    public class PrintDto
    {
        public string Url { get; set; }
        public string Printer { get; set; }
        public string FilePath { get; set; }
    }
}
