// Stand-in for the radio (see README): no radio is attached to these machines. It serves the
// radio's side of the protocol that WriFreq speaks, on a serial port, with the radio's memory held
// in an image file. Arguments: the port, and the image (0x350 bytes; all 0xFF until it exists).
namespace Radio
{
    using System;
    using System.IO;
    using System.Linq;

    internal static class Program
    {
        private const int MemorySize = 0x350;
        private const int PasswordAddress = 0x320;
        private const byte Ack = 0x06;
        private static readonly byte[] Greeting = { 0x2e, 0x50, 0x72, 0x6f, 0x67, 0x72, 0x61, 0x6d };
        private static readonly byte[] Identity = { 0x53, 0x48, 0x58, 0x2d, 0x33, 0x35, 0x31, 0x30 };

        private static void Main(string[] args)
        {
            // One stream each way: Mono's FileStream mixes its read buffer into what it writes.
            using (FileStream input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                while (true)
                {
                    Serve(input, output, args[1]);
                }
            }
        }

        /// <summary>
        /// One session: the greeting, the identity, the password, then read and write requests
        /// until 0x45. A byte out of place ends it, and the next greeting starts another.
        /// </summary>
        private static void Serve(Stream input, Stream output, string imagePath)
        {
            byte[] last = new byte[Greeting.Length];
            while (!last.SequenceEqual(Greeting))
            {
                Array.Copy(last, 1, last, 0, last.Length - 1);
                last[last.Length - 1] = Read(input, 1)[0];
            }
            byte[] memory = File.Exists(imagePath) ? File.ReadAllBytes(imagePath) : Enumerable.Repeat((byte)0xff, MemorySize).ToArray();
            Send(output, Ack);
            if (Read(input, 1)[0] != 0x02)
            {
                return;
            }
            Send(output, Identity);
            if (Read(input, 1)[0] != Ack)
            {
                return;
            }
            Send(output, Ack);
            if (!Read(input, 6).SequenceEqual(memory.Skip(PasswordAddress).Take(6)))
            {
                // Any byte but 0x53 refuses the password.
                Send(output, 0x4e);
                return;
            }
            Send(output, 0x53);
            while (true)
            {
                byte command = Read(input, 1)[0];
                if (command == Ack)
                {
                    Send(output, Ack);
                }
                else if (command == 0x52 || command == 0x57)
                {
                    byte[] header = Read(input, 3);
                    int address = (header[0] << 8) | header[1];
                    if (command == 0x52)
                    {
                        Send(output, command, header[0], header[1], header[2]);
                        Send(output, memory.Skip(address).Take(header[2]).ToArray());
                    }
                    else
                    {
                        Read(input, header[2]).CopyTo(memory, address);
                        File.WriteAllBytes(imagePath, memory);
                        Send(output, Ack);
                    }
                }
                else
                {
                    // 0x45, or a byte out of place.
                    return;
                }
            }
        }

        private static byte[] Read(Stream port, int count)
        {
            byte[] data = new byte[count];
            for (int done = 0; done < count;)
            {
                int got = port.Read(data, done, count - done);
                if (got <= 0)
                {
                    throw new EndOfStreamException("the port was closed");
                }
                done += got;
            }
            return data;
        }

        private static void Send(Stream port, params byte[] data)
        {
            port.Write(data, 0, data.Length);
            port.Flush();
        }
    }
}
