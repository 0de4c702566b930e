namespace IxleDor
{
    /// <summary>
    /// Data carries nested JSON in requests and plain text in replies.
    /// </summary>
    public class RequestDto
    {
        public string Type { get; set; }
        public string Data { get; set; }
    }
}
