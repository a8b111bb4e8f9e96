/*
 * Runs one serial session with a device: a handshake with a password, then a walk over 8-byte
 * blocks at rising addresses that either reads them into an AppData or writes them from one. DoIt
 * runs HandShake and then ReadCHData or WriteCHData, and closes the port on every return. Each of
 * these busy-polls the port, and the shared state field holds its place between passes. A
 * System.Timers.Timer runs on its own thread and counts timeForRetry down every 100 ms. At zero it
 * sets flagRetry and counts one retry, and the fifth counted retry ends the loop as a failure.
 * Helper methods convert between block bytes and channel strings, using BCD for frequencies and
 * packed codes for subaudio tones.
 */
namespace SYNOVEX
{
    using System;
    using System.IO.Ports;
    using System.Text;
    using System.Timers;

    /// <summary>
    /// One instance covers one session: DoIt resets state but not eepAddr or numOfChannel, and it
    /// closes the port before it returns.
    /// </summary>
    internal class WriFreq
    {
        /// <summary>
        /// Set only by the constructors, so a session is either all reads or all writes.
        /// </summary>
        private OPERATION_TYPE op;
        /// <summary>
        /// Every read and write of the session goes through this port; DoIt closes it on every
        /// return path.
        /// </summary>
        private SerialPort sP;
        /// <summary>
        /// Its ticks drive the timeouts; see Timer_Elapsed.
        /// </summary>
        private Timer timer;

        /// <summary>
        /// Sent to open the handshake, and sent again on each timeout in HandShakeStep2.
        /// </summary>
        private byte[] hSTable1 = new byte[] { 
            0x2e, 0x50, 0x72, 0x6f, 0x67, 0x72, 0x61, 0x6d
         };

        /// <summary>
        /// The reply is compared only on its length (8) and on bytes 0 and 2.
        /// </summary>
        private byte[] hSTable2 = new byte[] { 0x53, 0x48, 0x58, 0x2d, 0x33, 0x35, 0x31, 0x30 };
        /// <summary>
        /// All three loops run while this is true; it is cleared on success, failure or password
        /// rejection.
        /// </summary>
        public bool flagTransmitting = false;
        /// <summary>
        /// Set on the timer thread; each loop pass checks it before doing normal work.
        /// </summary>
        private bool flagRetry = false;
        /// <summary>
        /// Count of timeouts in the current step; each acknowledged step sets it back to 0, and 5
        /// ends the loop.
        /// </summary>
        private byte timesOfRetry = 0;
        /// <summary>
        /// Ticks left before a timeout: 5 ticks (about 500 ms) in the handshake and reads, 20 ticks
        /// (about 2 s) in writes.
        /// </summary>
        private byte timeForRetry = 5;
        /// <summary>
        /// Scratch space for replies and for single bytes sent back; replies are decoded straight
        /// from it.
        /// </summary>
        private byte[] bufForData = new byte[0x80];
        /// <summary>
        /// Sent during the handshake as 6 bytes, with 0xFF filling any unused tail.
        /// </summary>
        private string oldPwd = "";
        /// <summary>
        /// Written to block 0x320, and only when modifyPwd is true.
        /// </summary>
        private string newPwd = "";
        /// <summary>
        /// When false, the write walk goes straight from 0x318 to 0x330 and skips the password
        /// blocks.
        /// </summary>
        private bool modifyPwd = false;
        /// <summary>
        /// Index into ChannelInfos; it moves forward once per channel-options block, in both reads
        /// and writes.
        /// </summary>
        private int numOfChannel = 0;
        /// <summary>
        /// Current step; HandShake moves it to ReadStep1 or WriteStep1 before returning SUCCESS.
        /// </summary>
        public STATE state = STATE.HandShakeStep1;
        /// <summary>
        /// Address of the current block; it starts at 0 and moves forward 8 at a time, with one
        /// jump at 0x318.
        /// </summary>
        public ushort eepAddr = 0;

        /// <summary>
        /// Holds decoded fields after a read, or the source of a write; the write constructor
        /// replaces it with the caller's object.
        /// </summary>
        public AppData BufForAppData = new AppData();

        /// <summary>
        /// Read session: data is decoded into a fresh AppData.
        /// </summary>
        public WriFreq(SerialPort sP, string oldPassword)
        {
            this.op = OPERATION_TYPE.READ;
            this.sP = sP;
            this.BufForAppData = new AppData();
            this.oldPwd = oldPassword;
            this.TimerInit();
        }

        /// <summary>
        /// Write session: fields come from data, and newPassword is used only if modifyPassword is
        /// true.
        /// </summary>
        public WriFreq(SerialPort sP, AppData data, string oldPassword, string newPassword, bool modifyPassword)
        {
            this.op = OPERATION_TYPE.WRITE;
            this.sP = sP;
            this.BufForAppData = data;
            this.oldPwd = oldPassword;
            this.newPwd = newPassword;
            this.modifyPwd = modifyPassword;
            this.TimerInit();
        }

        /// <summary>
        /// The timer runs from construction onward, so ticks may run down timeForRetry before DoIt;
        /// HandShakeStep1 sets it back to 5.
        /// </summary>
        private void TimerInit()
        {
            this.timer = new Timer();
            this.timer.Interval = 100.0;
            this.timer.Elapsed += new ElapsedEventHandler(this.Timer_Elapsed);
            this.timer.AutoReset = true;
            this.timer.Enabled = true;
        }

        /// <summary>
        /// Blocks until the session ends, then closes the port and returns the handshake's failure,
        /// or SUCCESS/FAILURE from the transfer.
        /// </summary>
        public WRIFREQ_RESULT DoIt()
        {
            this.flagTransmitting = true;
            // The handshake always starts from its first step, but eepAddr keeps its value.
            this.state = STATE.HandShakeStep1;
            WRIFREQ_RESULT result = this.HandShake();
            if (result == WRIFREQ_RESULT.SUCCESS)
            {
                if (this.op == OPERATION_TYPE.READ)
                {
                    if (this.ReadCHData())
                    {
                        this.sP.Close();
                        return WRIFREQ_RESULT.SUCCESS;
                    }
                    this.sP.Close();
                    return WRIFREQ_RESULT.FAILURE;
                }
                if (this.WriteCHData())
                {
                    this.sP.Close();
                    return WRIFREQ_RESULT.SUCCESS;
                }
                this.sP.Close();
                return WRIFREQ_RESULT.FAILURE;
            }
            this.sP.Close();
            return result;
        }

        /// <summary>
        /// Steps: Step1 sends hSTable1. Step2 waits for the byte 6 and answers with 2. Step3 waits
        /// for at least 8 bytes, checks them and answers with 6. Step6 waits for 6 and sends the
        /// password. Step7 reads one reply byte, where 0x53 passes and any other byte ends with
        /// PASSWORD_ERROR. Steps 4 and 5 are never entered.
        /// </summary>
        private WRIFREQ_RESULT HandShake()
        {
            while (this.flagTransmitting)
            {
                // Normal work; a pending timeout is handled in the branches below.
                if (!this.flagRetry)
                {
                    switch (this.state)
                    {
                        case STATE.HandShakeStep1:
                            this.timeForRetry = 5;
                            this.timesOfRetry = 0;
                            this.state = STATE.HandShakeStep2;
                            // The state moves before the write, so the next pass is already
                            // waiting for the reply.
                            this.sP.Write(this.hSTable1, 0, this.hSTable1.Length);
                            this.timer.Start();
                            break;

                        case STATE.HandShakeStep2:
                            if (this.sP.BytesToRead >= 1)
                            {
                                // A byte other than 6 is dropped, and the next byte is read on a
                                // later pass.
                                this.sP.Read(this.bufForData, 0, 1);
                                if (this.bufForData[0] == 6)
                                {
                                    this.timeForRetry = 5;
                                    this.timesOfRetry = 0;
                                    this.flagRetry = false;
                                    this.bufForData[0] = 2;
                                    this.sP.Write(this.bufForData, 0, 1);
                                    this.state = STATE.HandShakeStep3;
                                }
                            }
                            break;

                        case STATE.HandShakeStep3:
                            if (this.sP.BytesToRead >= this.hSTable2.Length)
                            {
                                // Takes all waiting bytes, so anything that came after the 8
                                // checked bytes is dropped.
                                this.sP.Read(this.bufForData, 0, this.sP.BytesToRead);
                                if ((this.bufForData[0] == this.hSTable2[0]) && (this.bufForData[2] == this.hSTable2[2]))
                                {
                                    this.timeForRetry = 5;
                                    this.timesOfRetry = 0;
                                    this.flagRetry = false;
                                    this.bufForData[0] = 6;
                                    this.sP.Write(this.bufForData, 0, 1);
                                    this.state = STATE.HandShakeStep6;
                                }
                            }
                            break;

                        case STATE.HandShakeStep6:
                            if (this.sP.BytesToRead >= 1)
                            {
                                this.sP.Read(this.bufForData, 0, 1);
                                if (this.bufForData[0] == 6)
                                {
                                    this.timeForRetry = 5;
                                    this.timesOfRetry = 0;
                                    this.flagRetry = false;
                                    // Bytes 0-5 are filled with 0xFF and the password is copied
                                    // over them; for example "1234" is sent as 31 32 33 34 FF FF.
                                    for (int i = 0; i < 6; i++)
                                    {
                                        this.bufForData[i] = 0xff;
                                    }
                                    byte[] bytes = Encoding.ASCII.GetBytes(this.oldPwd);
                                    for (int i = 0; i < bytes.Length; i++)
                                    {
                                        this.bufForData[i] = bytes[i];
                                    }
                                    this.sP.Write(this.bufForData, 0, 6);
                                    this.state = STATE.HandShakeStep7;
                                }
                            }
                            break;

                        case STATE.HandShakeStep7:
                            if (this.sP.BytesToRead >= 1)
                            {
                                this.sP.Read(this.bufForData, 0, 1);
                                // Any byte but 0x53 fails at once without retries, so a wrong
                                // password is told apart from a timeout.
                                if (this.bufForData[0] != 0x53)
                                {
                                    this.timer.Stop();
                                    this.flagTransmitting = false;
                                    return WRIFREQ_RESULT.PASSWORD_ERROR;
                                }
                                this.flagRetry = false;
                                this.timeForRetry = 5;
                                this.timesOfRetry = 0;
                                this.timer.Stop();
                                // Sets the first step of the transfer loop that DoIt calls next.
                                if (this.op == OPERATION_TYPE.READ)
                                {
                                    this.state = STATE.ReadStep1;
                                }
                                else
                                {
                                    this.state = STATE.WriteStep1;
                                }
                                return WRIFREQ_RESULT.SUCCESS;
                            }
                            break;
                    }
                }
                else if (this.timesOfRetry >= 5)
                {
                    this.timer.Stop();
                    this.flagTransmitting = false;
                    return WRIFREQ_RESULT.FAILURE;
                }
                else
                {
                    // Restart the countdown. Only HandShakeStep2 sends again; every other step
                    // just waits once more.
                    this.timeForRetry = 5;
                    this.flagRetry = false;
                    switch (this.state)
                    {
                        case STATE.HandShakeStep2:
                            this.sP.Write(this.hSTable1, 0, this.hSTable1.Length);
                            break;
                    }
                }
            }
            // Reached only if flagTransmitting is cleared outside this loop.
            return WRIFREQ_RESULT.FAILURE;
        }

        /// <summary>
        /// Step1 sends a 4-byte request for the block at eepAddr. Step2 waits for a reply of at
        /// least 12 bytes that echoes the address, decodes bytes 4-11 by address and answers with
        /// 6. Step3 waits for 6 and moves to the next address. After block 0x348 it sends 0x45 and
        /// returns true. A timeout does not send the request again.
        /// </summary>
        private bool ReadCHData()
        {
            // Layout: command 0x52, address high byte, address low byte, length 8; bytes 1-2 are
            // rewritten on each move to the next address.
            byte[] request = new byte[] { 0x52, 0, 0, 8 };

            while (this.flagTransmitting)
            {
                if (!this.flagRetry)
                {
                    switch (this.state)
                    {
                        case STATE.ReadStep1:
                            this.sP.Write(request, 0, 4);
                            this.state = STATE.ReadStep2;
                            this.timer.Start();
                            break;

                        case STATE.ReadStep2:
                            if (this.sP.BytesToRead >= 12)
                            {
                                this.sP.Read(this.bufForData, 0, this.sP.BytesToRead);
                                // A reply is accepted only if it echoes the requested address
                                // bytes; otherwise the step keeps waiting.
                                if (this.bufForData[1] == request[1] && this.bufForData[2] == request[2])
                                {
                                    this.timer.Stop();
                                    this.timesOfRetry = 0;
                                    this.timeForRetry = 5;
                                    // In this range, an address with bit 3 set holds tones and
                                    // options for channel numOfChannel, and an address with bit 3
                                    // clear holds its frequencies. For example, 0x10 is channel 0
                                    // frequencies, 0x18 is channel 0 options, and 0x20 is channel
                                    // 1 frequencies. Block 0 and the blocks at 0x298-0x300, 0x318
                                    // and 0x328 only get acknowledged.
                                    if ((this.eepAddr >= 0x10) && (this.eepAddr <= 0x290))
                                    {
                                        if ((this.bufForData[2] & 8) == 8)
                                        {
                                            // Each tone is two bytes, low byte first: the decoder
                                            // in bytes 4-5, the encoder in bytes 6-7. The high
                                            // byte decides the tone type.
                                            byte[] decoderTone = new byte[]
                                            {
                                                this.bufForData[4],
                                                this.bufForData[5]
                                            };
                                            byte[] encoderTone = new byte[] { this.bufForData[6], this.bufForData[7] };
                                            if (this.GetTypeOfSubaudio_HexToStr(decoderTone[1]) == SUBAUDIO_TYPE.CTCSS)
                                            {
                                                this.BufForAppData.ChannelInfos[this.numOfChannel].Cts_dcs_decoder = this.CaculateCTCSS_HexToStr(decoderTone);
                                            }
                                            else
                                            {
                                                this.BufForAppData.ChannelInfos[this.numOfChannel].Cts_dcs_decoder = this.CaculateCDCSS_HexToStr(decoderTone);
                                            }
                                            if (this.GetTypeOfSubaudio_HexToStr(encoderTone[1]) == SUBAUDIO_TYPE.CTCSS)
                                            {
                                                this.BufForAppData.ChannelInfos[this.numOfChannel].Cts_dcs_encoder = this.CaculateCTCSS_HexToStr(encoderTone);
                                            }
                                            else
                                            {
                                                this.BufForAppData.ChannelInfos[this.numOfChannel].Cts_dcs_encoder = this.CaculateCDCSS_HexToStr(encoderTone);
                                            }
                                            // Byte 8 packs compander in bit 6, busy lock in bits
                                            // 4-5 and scrambler in bits 0-2. For example, 0x53
                                            // gives Compand 1, BusyLock 1, Scram 3.
                                            if ((this.bufForData[8] & 0x40) == 0x40)
                                            {
                                                this.BufForAppData.ChannelInfos[this.numOfChannel].Compand = 1;
                                            }
                                            else
                                            {
                                                this.BufForAppData.ChannelInfos[this.numOfChannel].Compand = 0;
                                            }
                                            this.BufForAppData.ChannelInfos[this.numOfChannel].BusyLock = (this.bufForData[8] & 0x30) >> 4;
                                            this.BufForAppData.ChannelInfos[this.numOfChannel].Scram = this.bufForData[8] & 7;
                                            // Byte 9: bit 0 power, bit 2 bandwidth, bit 3 FHSS.
                                            this.BufForAppData.ChannelInfos[this.numOfChannel].TxPower = this.bufForData[9] & 1;
                                            this.BufForAppData.ChannelInfos[this.numOfChannel].BandWide = (this.bufForData[9] & 4) >> 2;
                                            this.BufForAppData.ChannelInfos[this.numOfChannel].Fhss = (this.bufForData[9] & 8) >> 3;
                                            // Channel numbers shown are 1-based, and the index
                                            // moves forward only here, after the options block.
                                            this.BufForAppData.ChannelInfos[this.numOfChannel].No = (this.numOfChannel + 1).ToString();
                                            this.numOfChannel++;
                                        }
                                        else
                                        {
                                            // Fills the current channel's frequencies without
                                            // moving to the next channel; its options block comes
                                            // next.
                                            this.GetFreqImf_HexToStr(this.bufForData);
                                        }
                                    }
                                    else if (this.eepAddr == 0x308)
                                    {
                                        // Block 0x308 keeps its flags in byte 11: bits 6-7 save
                                        // mode, bit 5 scrambler, bit 4 VOX, bit 2 voice, bit 1
                                        // beep.
                                        this.BufForAppData.SaveMode = (this.bufForData[11] & 0xc0) >> 6;
                                        this.BufForAppData.ScramActivated = (this.bufForData[11] & 0x20) >> 5;
                                        this.BufForAppData.VoxSwitch = (this.bufForData[11] & 0x10) >> 4;
                                        this.BufForAppData.Beep = (this.bufForData[11] & 2) >> 1;
                                        this.BufForAppData.VoiceSwitch = (this.bufForData[11] & 4) >> 2;
                                    }
                                    else if (this.eepAddr == 0x310)
                                    {
                                        // Each value is capped at its maximum (40, 4, 9, 5, 8), so
                                        // an out-of-range byte still loads.
                                        this.BufForAppData.Tot = this.bufForData[4];
                                        if (this.BufForAppData.Tot > 40)
                                        {
                                            this.BufForAppData.Tot = 40;
                                        }
                                        this.BufForAppData.KeySide1S = this.bufForData[6];
                                        if (this.BufForAppData.KeySide1S > 4)
                                        {
                                            this.BufForAppData.KeySide1S = 4;
                                        }
                                        this.BufForAppData.Sql = this.bufForData[8];
                                        if (this.BufForAppData.Sql > 9)
                                        {
                                            this.BufForAppData.Sql = 9;
                                        }
                                        this.BufForAppData.VoxDelayTime = (this.bufForData[9] & 0xf0) >> 4;
                                        if (this.BufForAppData.VoxDelayTime > 5)
                                        {
                                            this.BufForAppData.VoxDelayTime = 5;
                                        }
                                        this.BufForAppData.VoxLv = this.bufForData[9] & 15;
                                        if (this.BufForAppData.VoxLv > 8)
                                        {
                                            this.BufForAppData.VoxLv = 8;
                                        }
                                        this.BufForAppData.Roger = (this.bufForData[10] & 0x20) >> 5;
                                    }
                                    else if (this.eepAddr == 0x330)
                                    {
                                        // Bitmap: channel i is bit i%8 of byte 4+i/8; for example,
                                        // channel 10 is byte 5, bit 2. This block covers channels
                                        // 0-63, and 0x338 covers channels 64-98.
                                        for (int i = 0; i < 0x40; i++)
                                        {
                                            if ((this.bufForData[(i / 8) + 4] & (1 << (i % 8))) == (1 << (i % 8)))
                                            {
                                                this.BufForAppData.ChannelInfos[i].ScanAdd = 1;
                                            }
                                            else
                                            {
                                                this.BufForAppData.ChannelInfos[i].ScanAdd = 0;
                                            }
                                        }
                                    }
                                    else if (this.eepAddr == 0x338)
                                    {
                                        for (int i = 0; i < 0x23; i++)
                                        {
                                            if ((this.bufForData[(i / 8) + 4] & (1 << (i % 8))) == (1 << (i % 8)))
                                            {
                                                this.BufForAppData.ChannelInfos[i + 0x40].ScanAdd = 1;
                                            }
                                            else
                                            {
                                                this.BufForAppData.ChannelInfos[i + 0x40].ScanAdd = 0;
                                            }
                                        }
                                    }
                                    else if (this.eepAddr == 0x340)
                                    {
                                        for (int i = 0; i < 0x40; i++)
                                        {
                                            if ((this.bufForData[(i / 8) + 4] & (1 << (i % 8))) == (1 << (i % 8)))
                                            {
                                                this.BufForAppData.ChannelInfos[i].ScramSw = 1;
                                            }
                                            else
                                            {
                                                this.BufForAppData.ChannelInfos[i].ScramSw = 0;
                                            }
                                        }
                                    }
                                    else if (this.eepAddr == 0x348)
                                    {
                                        for (int i = 0; i < 0x23; i++)
                                        {
                                            if ((this.bufForData[(i / 8) + 4] & (1 << (i % 8))) == (1 << (i % 8)))
                                            {
                                                this.BufForAppData.ChannelInfos[i + 0x40].ScramSw = 1;
                                            }
                                            else
                                            {
                                                this.BufForAppData.ChannelInfos[i + 0x40].ScramSw = 0;
                                            }
                                        }
                                    }
                                    // Every accepted block is answered with 6, whatever its
                                    // address, and the timer then runs again while waiting for the
                                    // device's 6.
                                    this.timer.Start();
                                    this.bufForData[0] = 6;
                                    this.sP.Write(this.bufForData, 0, 1);
                                    this.state = STATE.ReadStep3;
                                }
                            }
                            break;

                        case STATE.ReadStep3:
                            if (this.sP.BytesToRead >= 1)
                            {
                                this.sP.Read(this.bufForData, 0, this.sP.BytesToRead);
                                if (this.bufForData[0] == 6)
                                {
                                    this.timer.Stop();
                                    this.timesOfRetry = 0;
                                    this.timeForRetry = 5;
                                    // Moves 8 ahead. From 0x318 it jumps to 0x328 and then adds 8,
                                    // reaching 0x330. After 0x348 nothing is left.
                                    if (this.eepAddr < 0x348)
                                    {
                                        if (this.eepAddr == 0x318)
                                        {
                                            this.eepAddr = 0x328;
                                        }
                                        this.eepAddr += 8;
                                        // Big-endian address; for example, 0x308 is sent as 0x03,
                                        // 0x08.
                                        request[1] = (byte)(this.eepAddr >> 8);
                                        request[2] = (byte)this.eepAddr;
                                        this.state = STATE.ReadStep1;
                                    }
                                    else
                                    {
                                        // Closing byte sent to the device before the loop returns
                                        // success.
                                        this.bufForData[0] = 0x45;
                                        this.sP.Write(this.bufForData, 0, 1);
                                        this.flagTransmitting = false;
                                        return true;
                                    }
                                }
                            }
                            break;
                    }
                }
                else if (this.timesOfRetry >= 5)
                {
                    this.timer.Stop();
                    this.flagTransmitting = false;
                    return false;
                }
                else
                {
                    // Only the countdown restarts; the current step keeps waiting, and a fifth
                    // timeout ends the read.
                    this.timeForRetry = 5;
                    this.flagRetry = false;
                }
            }
            return false;
        }

        /// <summary>
        /// Bytes 4-7 hold the receive frequency and bytes 8-11 the transmit frequency, for the
        /// current channel.
        /// </summary>
        private void GetFreqImf_HexToStr(byte[] dat)
        {
            byte[] rxFreq = new byte[] { dat[4], dat[5], dat[6], dat[7] };
            byte[] txFreq = new byte[] { dat[8], dat[9], dat[10], dat[11] };
            this.BufForAppData.ChannelInfos[this.numOfChannel].RxFreq = this.CaculateFreq_HexToStr(rxFreq);
            this.BufForAppData.ChannelInfos[this.numOfChannel].TxFreq = this.CaculateFreq_HexToStr(txFreq);
        }

        /// <summary>
        /// Four BCD bytes, least significant pair first. Each byte becomes 0-99, and the pairs are
        /// joined from byte 3 down. For example, 00 25 46 44 becomes 44462500, shown as
        /// "444.62500". A first byte of 0xFF means no frequency and gives null. The conversion
        /// changes dat in place.
        /// </summary>
        private string CaculateFreq_HexToStr(byte[] dat)
        {
            int value = 0;
            if (dat[0] != 0xff)
            {
                for (int i = 0; i < 4; i++)
                {
                    dat[i] = (byte)(((((dat[i] >> 4) & 15) * 10) + (dat[i] & 15)));
                }
                for (int i = 3; i >= 0; i--)
                {
                    value = (value * 100) + dat[i];
                }
                return value.ToString().Insert(3, ".");
            }
            return null;
        }

        /// <summary>
        /// The tone is a 16-bit little-endian value in tenths of a hertz. For example, 77 03 is 887
        /// and gives "88.7", and D2 04 is 1234 and gives "123.4". If either byte is 0xFF, the
        /// result is "OFF".
        /// </summary>
        private string CaculateCTCSS_HexToStr(byte[] dat)
        {
            ushort tenths = 0;
            if ((dat[1] != 0xff) && (dat[0] != 0xff))
            {
                tenths = dat[1];
                tenths = (ushort)((tenths << 8) + dat[0]);
                if (tenths >= 1000)
                {
                    return tenths.ToString().Insert(3, ".");
                }
                return tenths.ToString().Insert(2, ".");
            }
            return "OFF";
        }

        /// <summary>
        /// Bit 7 of the high byte marks inversion. Bits 0-8 of the code give three octal digits.
        /// For example, 13 20 gives code 19, which is octal 23, so the text is "D023N".
        /// </summary>
        private string CaculateCDCSS_HexToStr(byte[] dat)
        {
            int code = 0;
            string str = "";
            bool inverted = false;
            int octalDigits = 0;
            if ((dat[1] != 0xff) && (dat[0] != 0xff))
            {
                if ((dat[1] & 0x80) == 0x80)
                {
                    inverted = true;
                }
                code = dat[1] & 0x1f;
                code = code << 8;
                code += dat[0];
                octalDigits = (((((code & 0x1c0) >> 6) * 100) + (((code & 0x38) >> 3) * 10)) + (code & 7));
                str = octalDigits.ToString();
                if (str.Length == 2)
                {
                    str = "D0" + str;
                }
                else
                {
                    str = "D" + str;
                }
                if (inverted)
                {
                    return (str + "I");
                }
                return (str + "N");
            }
            return "OFF";
        }

        /// <summary>
        /// Bit 5 of a tone's high byte marks a digital code; CaculateSubaudio_StrToHex sets this
        /// bit when encoding.
        /// </summary>
        private SUBAUDIO_TYPE GetTypeOfSubaudio_HexToStr(byte dat)
        {
            if ((dat & 0x20) == 0x20)
            {
                return SUBAUDIO_TYPE.CDCSS;
            }
            return SUBAUDIO_TYPE.CTCSS;
        }

        /// <summary>
        /// Walks the same addresses as ReadCHData, starting at eepAddr. Each block goes out as a
        /// 12-byte frame: 0x57, the address high and low bytes, 8, then 8 data bytes. The loop
        /// waits for the byte 6 before it moves on. Block 0x320 is included only when modifyPwd is
        /// true. After 0x348 it sends 0x45 and returns true. Timeouts are 20 ticks long, and a
        /// frame is not sent again.
        /// </summary>
        private bool WriteCHData()
        {
            // Template frame whose data bytes default to 0xFF. The frame is refilled from it after
            // each acknowledged block.
            byte[] template = new byte[] { 
                0x57, 0, 0, 8, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff
             };
            byte[] frame = new byte[] { 
                0x57, 0, 0, 8, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff
             };
            this.SetFunData_StrToHex(this.BufForAppData);
            while (this.flagTransmitting)
            {
                if (!this.flagRetry)
                {
                    switch (this.state)
                    {
                        case STATE.WriteStep1:
                            // The countdown is reset for the new block; the timer starts again
                            // after the frame is sent.
                            this.timer.Stop();
                            this.timesOfRetry = 0;
                            this.timeForRetry = 20;
                            // Same split as the read. A bit-3 address carries channel options and
                            // moves numOfChannel ahead even when the channel has no receive
                            // frequency; in that case the data stays all 0xFF.
                            if ((this.eepAddr >= 0x10) && (this.eepAddr <= 0x290))
                            {
                                if ((this.eepAddr & 8) == 8)
                                {
                                    byte[] data = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
                                    if ((this.BufForAppData.ChannelInfos[this.numOfChannel].RxFreq != null) && (this.BufForAppData.ChannelInfos[this.numOfChannel].RxFreq != ""))
                                    {
                                        this.SetChannelCFG_StrToHex(this.BufForAppData.ChannelInfos[this.numOfChannel], data);
                                        for (int i = 0; i < 8; i++)
                                        {
                                            frame[i + 4] = data[i];
                                        }
                                    }
                                    this.numOfChannel++;
                                }
                                else
                                {
                                    // Frequency block for the current channel; the index moves
                                    // ahead only on the options block that follows.
                                    byte[] freqData = new byte[8];
                                    string rxFreq = this.BufForAppData.ChannelInfos[this.numOfChannel].RxFreq;
                                    string txFreq = this.BufForAppData.ChannelInfos[this.numOfChannel].TxFreq;
                                    this.SetFreqImf_StrToHex(rxFreq, txFreq, freqData);
                                    for (int i = 0; i < 8; i++)
                                    {
                                        frame[i + 4] = freqData[i];
                                    }
                                }
                            }
                            else if (this.eepAddr == 0x308)
                            {
                                // Only byte 11 is set; bytes 4-10 keep the 0xFF they got from the
                                // template.
                                frame[11] = 0;
                                frame[11] = (byte)(frame[11] | (this.BufForAppData.SaveMode << 6));
                                frame[11] = (byte)(frame[11] | (this.BufForAppData.ScramActivated << 5));
                                frame[11] = (byte)(frame[11] | (this.BufForAppData.VoxSwitch << 4));
                                frame[11] = (byte)(frame[11] | (this.BufForAppData.Beep << 1));
                                frame[11] = (byte)(frame[11] | (this.BufForAppData.VoiceSwitch << 2));
                            }
                            else if (this.eepAddr == 0x310)
                            {
                                // Bytes 5, 7 and 11 keep 0xFF; VoxLv is masked to 4 bits so it
                                // cannot spill into the delay bits.
                                frame[4] = (byte)this.BufForAppData.Tot;
                                frame[6] = (byte)this.BufForAppData.KeySide1S;
                                frame[8] = (byte)this.BufForAppData.Sql;
                                frame[9] = (byte)((this.BufForAppData.VoxDelayTime << 4) | (this.BufForAppData.VoxLv & 15));
                                frame[10] = (byte)(this.BufForAppData.Roger << 5);
                            }
                            else if (this.eepAddr == 0x320)
                            {
                                // ASCII password from byte 4 onward, with 0x59 in byte 10; unused
                                // bytes keep 0xFF. The next block, 0x328, is sent as all 0xFF.
                                byte[] bytes = Encoding.ASCII.GetBytes(this.newPwd);
                                for (int i = 0; i < bytes.Length; i++)
                                {
                                    frame[4 + i] = bytes[i];
                                }
                                frame[10] = 0x59;
                            }
                            else if (this.eepAddr == 0x330)
                            {
                                // The bitmap is cleared first so that unset channels send 0 rather
                                // than 0xFF. The mapping matches the read: channel i is bit i%8 of
                                // byte 4+i/8.
                                Array.Clear(frame, 4, 8);
                                for (int i = 0; i < 0x40; i++)
                                {
                                    if (this.BufForAppData.ChannelInfos[i].ScanAdd == 1)
                                    {
                                        frame[4 + (i / 8)] = (byte)(frame[4 + (i / 8)] | (1 << (i % 8)));
                                    }
                                }
                            }
                            else if (this.eepAddr == 0x338)
                            {
                                Array.Clear(frame, 4, 8);
                                for (int i = 0; i < 0x23; i++)
                                {
                                    if (this.BufForAppData.ChannelInfos[i + 0x40].ScanAdd == 1)
                                    {
                                        frame[4 + (i / 8)] = (byte)(frame[4 + (i / 8)] | (1 << (i % 8)));
                                    }
                                }
                            }
                            else if (this.eepAddr == 0x340)
                            {
                                Array.Clear(frame, 4, 8);
                                for (int i = 0; i < 0x40; i++)
                                {
                                    if (this.BufForAppData.ChannelInfos[i].ScramSw == 1)
                                    {
                                        frame[4 + (i / 8)] = (byte)(frame[4 + (i / 8)] | (1 << (i % 8)));
                                    }
                                }
                            }
                            else if (this.eepAddr == 0x348)
                            {
                                Array.Clear(frame, 4, 8);
                                for (int i = 0; i < 0x23; i++)
                                {
                                    if (this.BufForAppData.ChannelInfos[i + 0x40].ScramSw == 1)
                                    {
                                        frame[4 + (i / 8)] = (byte)(frame[4 + (i / 8)] | (1 << (i % 8)));
                                    }
                                }
                            }
                            // The address is written last, big-endian, after the data bytes have
                            // been filled.
                            frame[1] = (byte)(this.eepAddr >> 8);
                            frame[2] = (byte)this.eepAddr;
                            this.sP.Write(frame, 0, frame.Length);
                            this.state = STATE.WriteStep2;
                            this.timer.Start();
                            break;

                        case STATE.WriteStep2:
                            if (this.sP.BytesToRead >= 1)
                            {
                                this.sP.Read(this.bufForData, 0, this.sP.BytesToRead);
                                if (this.bufForData[0] == 6)
                                {
                                    this.timer.Stop();
                                    this.timesOfRetry = 0;
                                    this.timeForRetry = 20;
                                    // Skips from 0x318 to 0x330 unless the password is being
                                    // changed; in that case it goes on to 0x320 and 0x328.
                                    if (this.eepAddr < 0x348)
                                    {
                                        if ((this.eepAddr == 0x318) && (!this.modifyPwd))
                                        {
                                            this.eepAddr = 0x328;
                                        }
                                        this.eepAddr += 8;
                                        this.state = STATE.WriteStep1;
                                        // Refills the frame from the template so that fields from
                                        // the previous block do not carry into the next one.
                                        for (int i = 0; i < 12; i++)
                                        {
                                            frame[i] = template[i];
                                        }
                                        this.timer.Start();
                                    }
                                    else
                                    {
                                        this.bufForData[0] = 0x45;
                                        this.sP.Write(this.bufForData, 0, 1);
                                        this.flagTransmitting = false;
                                        return true;
                                    }
                                }
                            }
                            break;
                    }
                }
                else if (this.timesOfRetry >= 5)
                {
                    this.timer.Stop();
                    this.flagTransmitting = false;
                    return false;
                }
                else
                {
                    // Only the countdown restarts; WriteStep2 keeps waiting for the 6 without
                    // sending the frame again.
                    this.timeForRetry = 20;
                    this.flagRetry = false;
                }
            }
            return false;
        }

        /// <summary>
        /// An empty receive frequency makes all 8 bytes 0xFF. Otherwise bytes 0-3 are receive BCD
        /// and 4-7 are transmit BCD, so TxFreq must then hold a frequency string as well.
        /// </summary>
        private void SetFreqImf_StrToHex(string strRxFreqDat, string strTxFreqDat, byte[] data)
        {
            if ((strRxFreqDat != null) && (strRxFreqDat != ""))
            {
                byte[] rxBcd = this.CaculateFreq_StrToHex(strRxFreqDat);
                byte[] txBcd = this.CaculateFreq_StrToHex(strTxFreqDat);
                for (int i = 0; i < 4; i++)
                {
                    data[i] = rxBcd[i];
                    data[i + 4] = txBcd[i];
                }
            }
            else
            {
                for (int i = 0; i < 8; i++)
                {
                    data[i] = 0xff;
                }
            }
        }

        /// <summary>
        /// Removes the character at index 3 (the decimal point) and writes the digits as BCD pairs,
        /// least significant first. For example, "444.62500" becomes 44462500 and then 00 25 46 44,
        /// which is the reverse of CaculateFreq_HexToStr.
        /// </summary>
        private byte[] CaculateFreq_StrToHex(string strDat)
        {
            byte[] buffer = new byte[4];
            int value = int.Parse(strDat.Remove(3, 1));
            for (int i = 0; i < 4; i++)
            {
                int pair = value % 100;
                value /= 100;
                buffer[i] = (byte)((((pair / 10) & 15) << 4) | (pair % 10));
            }
            return buffer;
        }

        /// <summary>
        /// Fills data[0-1] with the decoder, [2-3] with the encoder and [4-5] with the options;
        /// [6-7] keep what the caller put there (0xFF).
        /// </summary>
        private void SetChannelCFG_StrToHex(CHInfoData chData, byte[] data)
        {
            byte[] decoder = this.CaculateSubaudio_StrToHex(chData.Cts_dcs_decoder);
            byte[] encoder = this.CaculateSubaudio_StrToHex(chData.Cts_dcs_encoder);
            byte[] options = this.CaculateChannelCFG_StrToHex(chData);
            data[0] = decoder[0];
            data[1] = decoder[1];
            data[2] = encoder[0];
            data[3] = encoder[1];
            data[4] = options[0];
            data[5] = options[1];
        }

        private byte[] CaculateSubaudio_StrToHex(string strDat)
        {
            byte[] buffer = new byte[2];
            if ('D' == strDat[0])
            {
                ushort code = (ushort)((((int.Parse(strDat[1] + "") * 8) + int.Parse(strDat[2] + "")) * 8) + int.Parse(strDat[3] + ""));
                buffer[1] = (byte)((code & 0xff00) >> 8);
                buffer[0] = (byte)(code & 0xff);
                if ('N' == strDat[4])
                {
                    buffer[1] = (byte)(buffer[1] | 0x20);
                    return buffer;
                }
                buffer[1] = (byte)(buffer[1] | 0xa0);
                return buffer;
            }
            if (strDat != "OFF")
            {
                int startIndex = strDat.Length - 2;
                strDat = strDat.Remove(startIndex, 1);
                ushort tenths = ushort.Parse(strDat);
                buffer[0] = (byte)(tenths & 0xff);
                buffer[1] = (byte)((tenths & 0xff00) >> 8);
                return buffer;
            }
            buffer[0] = 0xff;
            buffer[1] = 0xff;
            return buffer;
        }

        /// <summary>
        /// The reverse of the read-side unpacking. Each field is masked to its bits, so a value
        /// that is too large is cut short; for example, Scram 9 is stored as 1.
        /// </summary>
        private byte[] CaculateChannelCFG_StrToHex(CHInfoData chData)
        {
            byte[] buffer = new byte[2];
            buffer[0] = 0;
            buffer[0] = (byte)(buffer[0] | ((chData.Compand << 6) & 0x40));
            buffer[0] = (byte)(buffer[0] | ((chData.BusyLock << 4) & 0x30));
            buffer[0] = (byte)(buffer[0] | (chData.Scram & 7));
            buffer[1] = 0;
            buffer[1] = (byte)(buffer[1] | ((chData.BandWide << 2) & 4));
            buffer[1] = (byte)(buffer[1] | ((chData.Fhss << 3) & 8));
            buffer[1] = (byte)(buffer[1] | (chData.TxPower & 1));
            return buffer;
        }

        /// <summary>
        /// Runs on a thread-pool thread every 100 ms. Each tick counts down, and reaching zero
        /// raises the retry flag once; the polling loop then resets the countdown.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.timeForRetry--;
            if (this.timeForRetry == 0)
            {
                this.flagRetry = true;
                this.timesOfRetry++;
            }
        }

        /// <summary>
        /// Makes two 16-byte arrays and replaces the first with the result of
        /// CaculateFunDat_StrToHex.
        /// </summary>
        private byte[][] SetFunData_StrToHex(AppData dat)
        {
            byte[][] buffer = new byte[2][];
            for (int i = 0; i < 2; i++)
            {
                buffer[i] = new byte[0x10];
            }
            buffer[0] = this.CaculateFunDat_StrToHex(dat);
            return buffer;
        }

        /// <summary>
        /// Returns 16 bytes of 0xFF; dat is not read.
        /// </summary>
        private byte[] CaculateFunDat_StrToHex(AppData dat)
        {
            return new byte[] { 
                0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff
             };
        }
    }
}
