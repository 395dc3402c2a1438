/*
 * Holds twelve fields of an incoming message, each kept as a string, so any numeric conversion is
 * left to whoever reads them.
 */
namespace CloudantService.Domain.Model
{
    public class LoriotFields
    {
        public string Cmd { get; set; }
        public string EUI { get; set; }
        public string SeqNo { get; set; }
        public string Ts { get; set; }
        public string Fcnt { get; set; }
        public string Rssi { get; set; }
        public string Snr { get; set; }
        public string Toa { get; set; }
        public string Dr { get; set; }
        public string Ack { get; set; }
        public string Bat { get; set; }
        public string Port { get; set; }
    }
}
