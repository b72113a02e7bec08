// Stand-in for the PC/SC wrapper library (pcsc-sharp): contexts and readers answered from a reader description file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PCSC.Exceptions;

namespace PCSC
{
    /// <summary>
    /// The readers a context sees come from the file named by the environment variable
    /// PCSC_READERS (none when unset). One section per reader, named by its PC/SC name:
    ///   [Reader Name 1]
    ///   atr=3B8F...                 (hex; empty or absent: no card)
    ///   attr.VendorName=text        (an SCardAttribute name; "hex:..." for bytes)
    ///   control.3235276=text        (answer to a control code, decimal; "hex:..." for bytes)
    /// </summary>
    public class ReaderDescription
    {
        public const string ENV_FILE = "PCSC_READERS";

        public string Name;
        public byte[] Atr = new byte[0];
        public Dictionary<string, byte[]> Attributes = new Dictionary<string, byte[]>();
        public Dictionary<uint, byte[]> Controls = new Dictionary<uint, byte[]>();

        public static List<ReaderDescription> Load()
        {
            var readers = new List<ReaderDescription>();
            string path = Environment.GetEnvironmentVariable(ENV_FILE);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return readers;

            ReaderDescription current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    current = new ReaderDescription { Name = line.Substring(1, line.Length - 2) };
                    readers.Add(current);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (current == null || eq < 0)
                    continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (key == "atr")
                    current.Atr = FromHex(value);
                else if (key.StartsWith("attr."))
                    current.Attributes[key.Substring(5)] = ToBytes(value);
                else if (key.StartsWith("control."))
                    current.Controls[uint.Parse(key.Substring(8))] = ToBytes(value);
            }
            return readers;
        }

        static byte[] ToBytes(string value)
        {
            return value.StartsWith("hex:") ? FromHex(value.Substring(4)) : Encoding.UTF8.GetBytes(value);
        }

        static byte[] FromHex(string hex)
        {
            hex = hex.Replace(" ", "");
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return data;
        }
    }

    public class SCardReaderState
    {
        public byte[] Atr { get; internal set; }
    }

    public interface ISCardContext : IDisposable
    {
        string[] GetReaders();
        SCardReaderState GetReaderStatus(string readerName);
        ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
        void Release();
    }

    public interface ICardReader
    {
        byte[] GetAttrib(SCardAttribute attributeId);
        int Control(IntPtr controlCode, byte[] sendBuffer, byte[] receiveBuffer);
        void Disconnect(SCardReaderDisposition disposition);
    }

    public class ContextFactory
    {
        public static ContextFactory Instance { get; } = new ContextFactory();

        public ISCardContext Establish(SCardScope scope)
        {
            return new SCardContext(ReaderDescription.Load());
        }
    }

    class SCardContext : ISCardContext
    {
        List<ReaderDescription> _readers;

        public SCardContext(List<ReaderDescription> readers)
        {
            _readers = readers;
        }

        ReaderDescription Find(string readerName)
        {
            if (_readers == null)
                throw new PCSCException(SCardError.InvalidHandle);
            ReaderDescription reader = _readers.Find(r => r.Name == readerName);
            if (reader == null)
                throw new PCSCException(SCardError.UnknownReader);
            return reader;
        }

        public string[] GetReaders()
        {
            if (_readers == null)
                throw new PCSCException(SCardError.InvalidHandle);
            return _readers.ConvertAll(r => r.Name).ToArray();
        }

        public SCardReaderState GetReaderStatus(string readerName)
        {
            return new SCardReaderState { Atr = Find(readerName).Atr };
        }

        public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            ReaderDescription reader = Find(readerName);
            // Without a card only a direct connection reaches the reader.
            if (mode != SCardShareMode.Direct && reader.Atr.Length == 0)
                throw new PCSCException(SCardError.RemovedCard);
            return new CardReader(reader);
        }

        public void Release()
        {
            _readers = null;
        }

        public void Dispose()
        {
            Release();
        }
    }

    class CardReader : ICardReader
    {
        ReaderDescription _reader;

        public CardReader(ReaderDescription reader)
        {
            _reader = reader;
        }

        public byte[] GetAttrib(SCardAttribute attributeId)
        {
            if (_reader == null)
                throw new PCSCException(SCardError.InvalidHandle);
            byte[] value;
            if (!_reader.Attributes.TryGetValue(attributeId.ToString(), out value))
                throw new PCSCException(SCardError.NotSupported);
            return value;
        }

        public int Control(IntPtr controlCode, byte[] sendBuffer, byte[] receiveBuffer)
        {
            if (_reader == null)
                throw new PCSCException(SCardError.InvalidHandle);
            byte[] answer;
            if (!_reader.Controls.TryGetValue((uint)controlCode.ToInt64(), out answer))
                throw new PCSCException(SCardError.NotSupported);
            Array.Copy(answer, receiveBuffer, Math.Min(answer.Length, receiveBuffer.Length));
            return Math.Min(answer.Length, receiveBuffer.Length);
        }

        public void Disconnect(SCardReaderDisposition disposition)
        {
            _reader = null;
        }
    }
}
