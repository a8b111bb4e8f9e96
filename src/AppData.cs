namespace SYNOVEX
{
    using System.ComponentModel;

    /// <summary>
    /// Everything one session reads from or writes to the radio: the channels and the general
    /// settings.
    /// </summary>
    public class AppData
    {
        public AppData()
        {
            this.ChannelInfos = new CHInfoData[99];
            for (int i = 0; i < this.ChannelInfos.Length; i++)
            {
                this.ChannelInfos[i] = new CHInfoData();
            }
        }

        [Browsable(false)]
        public CHInfoData[] ChannelInfos { get; set; }

        public int SaveMode { get; set; }

        public int ScramActivated { get; set; }

        public int VoxSwitch { get; set; }

        public int Beep { get; set; }

        public int VoiceSwitch { get; set; }

        public int Tot { get; set; }

        public int KeySide1S { get; set; }

        public int Sql { get; set; }

        public int VoxDelayTime { get; set; }

        public int VoxLv { get; set; }

        public int Roger { get; set; }
    }
}
