namespace SYNOVEX.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>
    /// Sessions of WriFreq against the stand-in radio (run under stubs/radio.sh). The stand-in is
    /// one radio, and xunit runs the tests of one class one at a time.
    /// </summary>
    public class SessionTests
    {
        private static readonly string ImagePath = Environment.GetEnvironmentVariable("RADIO_IMAGE");

        private static SerialPort Port(string name)
        {
            SerialPort port = new SerialPort(name);
            port.Open();
            return port;
        }

        private static SerialPort Radio()
        {
            return Port(Environment.GetEnvironmentVariable("RADIO_PORT"));
        }

        /// <summary>
        /// A radio's memory filled with one byte, but for the empty password.
        /// </summary>
        private static byte[] Image(byte fill)
        {
            byte[] image = Enumerable.Repeat(fill, 0x350).ToArray();
            Fill(image, 0x320, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff);
            return image;
        }

        private static void Fill(byte[] image, int address, params byte[] data)
        {
            data.CopyTo(image, address);
        }

        private static byte[] At(byte[] image, int address, int count)
        {
            return image.Skip(address).Take(count).ToArray();
        }

        private static AppData Read(byte[] image)
        {
            File.WriteAllBytes(ImagePath, image);
            WriFreq session = new WriFreq(Radio(), "");
            Assert.Equal(WRIFREQ_RESULT.SUCCESS, session.DoIt());
            return session.BufForAppData;
        }

        private static byte[] Write(AppData data)
        {
            File.WriteAllBytes(ImagePath, Image(0));
            Assert.Equal(WRIFREQ_RESULT.SUCCESS, new WriFreq(Radio(), data, "", "", false).DoIt());
            return File.ReadAllBytes(ImagePath);
        }

        [Fact]
        public void ReadShowsTheRadiosChannelsAndSettings()
        {
            byte[] image = Image(0xff);
            Fill(image, 0x10, 0x50, 0x62, 0x25, 0x46, 0x50, 0x62, 0x75, 0x46);
            Fill(image, 0x18, 0x75, 0x03, 0x13, 0x20, 0x53, 0x0d);
            Fill(image, 0x30f, 0x66);
            Fill(image, 0x310, 30, 0, 2, 0, 5, 0x35, 0x20);
            Fill(image, 0x330, 0x01);
            Fill(image, 0x340, 0x02);

            AppData data = Read(image);

            CHInfoData channel = data.ChannelInfos[0];
            Assert.Equal(new object[] { "1", "462.56250", "467.56250", "88.5", "D023N" }, new object[] { channel.No, channel.RxFreq, channel.TxFreq, channel.Cts_dcs_decoder, channel.Cts_dcs_encoder });
            Assert.Equal(new[] { 1, 1, 3, 1, 1, 1, 1, 0 }, new[] { channel.Compand, channel.BusyLock, channel.Scram, channel.TxPower, channel.BandWide, channel.Fhss, channel.ScanAdd, channel.ScramSw });
            Assert.Equal(1, data.ChannelInfos[1].ScramSw);
            Assert.Equal(new[] { 1, 1, 0, 1, 1, 30, 2, 5, 3, 5, 1 }, new[] { data.SaveMode, data.ScramActivated, data.VoxSwitch, data.Beep, data.VoiceSwitch, data.Tot, data.KeySide1S, data.Sql, data.VoxDelayTime, data.VoxLv, data.Roger });
        }

        [Fact]
        public void WritePutsTheDataAtItsAddresses()
        {
            AppData data = new AppData { SaveMode = 2, VoxSwitch = 1, Tot = 12, KeySide1S = 3, Sql = 4, VoxDelayTime = 2, VoxLv = 6, Roger = 1 };
            CHInfoData channel = data.ChannelInfos[1];
            channel.RxFreq = "146.52000";
            channel.TxFreq = "146.52500";
            channel.Cts_dcs_encoder = "D023N";
            channel.BusyLock = 2;
            channel.Scram = 5;
            channel.TxPower = 1;
            channel.ScanAdd = 1;

            byte[] image = Write(data);

            Assert.Equal(new byte[] { 0x00, 0x20, 0x65, 0x14, 0x00, 0x25, 0x65, 0x14 }, At(image, 0x20, 8));
            Assert.Equal(new byte[] { 0xff, 0xff, 0x13, 0x20, 0x25, 0x01, 0xff, 0xff }, At(image, 0x28, 8));
            Assert.Equal(Enumerable.Repeat((byte)0xff, 16), At(image, 0x10, 16));
            Assert.Equal(new byte[] { 0xff, 0xff, 0xff, 0x90 }, At(image, 0x30c, 4));
            Assert.Equal(new byte[] { 12, 0xff, 3, 0xff, 4, 0x26, 0x20, 0xff }, At(image, 0x310, 8));
            Assert.Equal(At(Image(0), 0x320, 16), At(image, 0x320, 16));
            Assert.Equal(new byte[] { 0x02, 0 }, At(image, 0x330, 2));
        }

        [Fact]
        public void ChangedPasswordIsTheOneTheNextSessionTakes()
        {
            File.WriteAllBytes(ImagePath, Image(0xff));
            Assert.Equal(WRIFREQ_RESULT.SUCCESS, new WriFreq(Radio(), new AppData(), "", "ab12", true).DoIt());

            byte[] image = File.ReadAllBytes(ImagePath);
            Assert.Equal(new byte[] { 0x61, 0x62, 0x31, 0x32, 0xff, 0xff, 0x59, 0xff }, At(image, 0x320, 8));
            Assert.Equal(Enumerable.Repeat((byte)0xff, 8), At(image, 0x328, 8));
            Assert.Equal(WRIFREQ_RESULT.PASSWORD_ERROR, new WriFreq(Radio(), "").DoIt());
            Assert.Equal(WRIFREQ_RESULT.SUCCESS, new WriFreq(Radio(), "ab12").DoIt());
        }

        [Fact]
        public void WrongPasswordIsRefusedAndChangesNothing()
        {
            byte[] image = Image(0xff);
            Fill(image, 0x320, 0x31, 0x32, 0x33, 0x34);
            File.WriteAllBytes(ImagePath, image);

            Assert.Equal(WRIFREQ_RESULT.PASSWORD_ERROR, new WriFreq(Radio(), new AppData(), "4321", "", false).DoIt());
            Assert.Equal(image, File.ReadAllBytes(ImagePath));
        }

        [Fact]
        public void SilentPortFails()
        {
            // A new pseudo-terminal whose other end nobody opens.
            Assert.Equal(WRIFREQ_RESULT.FAILURE, new WriFreq(Port("/dev/ptmx"), "").DoIt());
        }

        [Theory]
        [InlineData(0x08, 0x06)] // a block of another address, which the program leaves unacknowledged
        [InlineData(0x00, 0x15)] // the block asked for, then 0x15 for the program's acknowledgement
        public async Task ReadFailsWhenTheRadioAnswersOutOfStep(byte echoedAddress, byte answerToAck)
        {
            // A radio of the test's own on a new pseudo-terminal pair: it takes the handshake and
            // the first read request, then gives the answers above.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            Process pair = Process.Start("socat", $"pty,raw,echo=0,link={dir}/radio pty,raw,echo=0,link={dir}/port");
            try
            {
                while (!File.Exists(dir + "/radio") || !File.Exists(dir + "/port"))
                {
                    Thread.Sleep(100);
                }
                using (SerialPort radio = Port(dir + "/radio"))
                {
                    _ = Task.Run(() =>
                    {
                        Answer(radio, 8, 0x06);
                        Answer(radio, 1, 0x53, 0x48, 0x58, 0x2d, 0x33, 0x35, 0x31, 0x30);
                        Answer(radio, 1, 0x06);
                        Answer(radio, 6, 0x53);
                        Answer(radio, 4, 0x52, 0, echoedAddress, 8, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff);
                        Answer(radio, 1, answerToAck);
                    });
                    Task<WRIFREQ_RESULT> session = Task.Run(() => new WriFreq(Port(dir + "/port"), "").DoIt());
                    Assert.Same(session, await Task.WhenAny(session, Task.Delay(TimeSpan.FromSeconds(10))));
                    Assert.Equal(WRIFREQ_RESULT.FAILURE, await session);
                }
            }
            finally
            {
                pair.Kill();
                Directory.Delete(dir, true);
            }
        }

        private static void Answer(SerialPort radio, int count, params byte[] answer)
        {
            while (radio.BytesToRead < count)
            {
                Thread.Sleep(10);
            }
            radio.Read(new byte[count], 0, count);
            radio.Write(answer, 0, answer.Length);
        }

        [Theory]
        [InlineData("88.5", 0x75, 0x03)]
        [InlineData("131.8", 0x26, 0x05)]
        [InlineData("D754N", 0xec, 0x21)]
        [InlineData("D023I", 0x13, 0xa0)]
        [InlineData("OFF", 0xff, 0xff)]
        public void ToneIsWrittenAndReadBack(string tone, byte low, byte high)
        {
            AppData data = new AppData();
            data.ChannelInfos[0].RxFreq = data.ChannelInfos[0].TxFreq = "446.00625";
            data.ChannelInfos[0].Cts_dcs_decoder = tone;

            byte[] image = Write(data);

            Assert.Equal(new byte[] { 0x25, 0x06, 0x60, 0x44, low, high }, new[] { image[0x10], image[0x11], image[0x12], image[0x13], image[0x18], image[0x19] });
            Assert.Equal(tone, Read(image).ChannelInfos[0].Cts_dcs_decoder);
        }

        [Fact]
        public void BlankRadioReadsAsEmptyChannelsAndClampedSettings()
        {
            AppData data = Read(Image(0xff));

            CHInfoData channel = data.ChannelInfos[0];
            Assert.Equal(new[] { null, null, "OFF", "OFF" }, new[] { channel.RxFreq, channel.TxFreq, channel.Cts_dcs_decoder, channel.Cts_dcs_encoder });
            Assert.Equal(new[] { 40, 4, 9, 5, 8 }, new[] { data.Tot, data.KeySide1S, data.Sql, data.VoxDelayTime, data.VoxLv });
        }

        [Fact]
        public void ChannelsPast64HaveTheirScanAndScrambleBits()
        {
            AppData data = new AppData();
            data.ChannelInfos[64].ScanAdd = 1;
            data.ChannelInfos[98].ScanAdd = 1;
            data.ChannelInfos[70].ScramSw = 1;

            byte[] image = Write(data);

            Assert.Equal(new byte[] { 0x01, 0, 0, 0, 0x04 }, At(image, 0x338, 5));
            Assert.Equal(new byte[] { 0x40, 0 }, At(image, 0x348, 2));
            AppData back = Read(image);
            Assert.Equal(new[] { 1, 0, 1, 1 }, new[] { back.ChannelInfos[64].ScanAdd, back.ChannelInfos[65].ScanAdd, back.ChannelInfos[98].ScanAdd, back.ChannelInfos[70].ScramSw });
        }
    }
}
