namespace EvtaRo.Models.RequestDtos
{
    /// <summary>
    /// A mail for the user's mail program: recipients are separated by ';' or ','.
    /// </summary>
    public class SendMailRequestDto
    {
        public string? To { get; set; }
        public string? Cc { get; set; }
        public string? Subject { get; set; }
        public string? Body { get; set; }
    }
}
