namespace SYNOVEX
{
    /// <summary>
    /// One channel as WriFreq reads and writes it: frequencies and tones as text, options as
    /// numbers. A channel with no RxFreq is empty.
    /// </summary>
    public class CHInfoData
    {
        public string No { get; set; }

        public string RxFreq { get; set; }

        public string TxFreq { get; set; }

        public string Cts_dcs_decoder { get; set; } = "OFF";

        public string Cts_dcs_encoder { get; set; } = "OFF";

        public int Compand { get; set; }

        public int BusyLock { get; set; }

        public int Scram { get; set; }

        public int TxPower { get; set; }

        public int BandWide { get; set; }

        public int Fhss { get; set; }

        public int ScanAdd { get; set; }

        public int ScramSw { get; set; }
    }
}
