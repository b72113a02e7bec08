// Stand-in for the PC/SC wrapper library (pcsc-sharp): contexts and readers over the system's PC/SC
// library, winscard.dll (under Mono PCSC.dll.config maps it to pcsc-lite). A failing call throws
// PCSCException with its status. DWORD values are passed pointer-sized, so the same declarations
// fit winscard.dll and pcsc-lite, whose DWORD is an unsigned long.
using System;
using System.Runtime.InteropServices;
using System.Text;
using PCSC.Exceptions;

namespace PCSC
{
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
            IntPtr context;
            WinSCard.Check(WinSCard.SCardEstablishContext((IntPtr)(int)scope, IntPtr.Zero, IntPtr.Zero, out context));
            return new SCardContext(context);
        }
    }

    static class WinSCard
    {
        [DllImport("winscard.dll")]
        public static extern int SCardEstablishContext(IntPtr dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll")]
        public static extern int SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        public static extern int SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref IntPtr pcchReaders);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        public static extern int SCardGetStatusChange(IntPtr hContext, IntPtr dwTimeout, byte[] rgReaderStates, IntPtr cReaders);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        public static extern int SCardConnect(IntPtr hContext, string szReader, IntPtr dwShareMode, IntPtr dwPreferredProtocols, out IntPtr phCard, out IntPtr pdwActiveProtocol);

        [DllImport("winscard.dll")]
        public static extern int SCardDisconnect(IntPtr hCard, IntPtr dwDisposition);

        [DllImport("winscard.dll")]
        public static extern int SCardGetAttrib(IntPtr hCard, IntPtr dwAttrId, byte[] pbAttr, ref IntPtr pcbAttrLen);

        [DllImport("winscard.dll")]
        public static extern int SCardControl(IntPtr hCard, IntPtr dwControlCode, byte[] pbSendBuffer, IntPtr cbSendLength, byte[] pbRecvBuffer, IntPtr cbRecvLength, out IntPtr lpBytesReturned);

        public static void Check(int status)
        {
            if (status != 0)
                throw new PCSCException((SCardError)status);
        }

        public delegate int Fill(byte[] buffer, ref IntPtr length);

        /// <summary>
        /// Asks for the length first, then for the data.
        /// </summary>
        public static byte[] Read(Fill fill)
        {
            IntPtr length = IntPtr.Zero;
            Check(fill(null, ref length));
            byte[] data = new byte[(int)length];
            Check(fill(data, ref length));
            Array.Resize(ref data, (int)length);
            return data;
        }
    }

    class SCardContext : ISCardContext
    {
        IntPtr _context;

        public SCardContext(IntPtr context)
        {
            _context = context;
        }

        public string[] GetReaders()
        {
            byte[] names = WinSCard.Read((byte[] buffer, ref IntPtr length) => WinSCard.SCardListReaders(_context, null, buffer, ref length));
            // A multi-string: names end with a zero byte, the list with a second one.
            return Encoding.ASCII.GetString(names).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Reads the reader's state without waiting or connecting. SCARD_READERSTATE holds two
        /// pointers, then dwCurrentState, dwEventState, cbAtr and rgbAtr; its DWORDs are 32-bit on
        /// Windows and pointer-sized in pcsc-lite, and rgbAtr holds 36 bytes on Windows, 33 in
        /// pcsc-lite.
        /// </summary>
        public SCardReaderState GetReaderStatus(string readerName)
        {
            int dword = Environment.OSVersion.Platform == PlatformID.Win32NT ? 4 : IntPtr.Size;
            int cbAtr = 2 * IntPtr.Size + 2 * dword;
            byte[] state = new byte[cbAtr + dword + 36 + IntPtr.Size];
            IntPtr name = Marshal.StringToHGlobalAnsi(readerName);
            try
            {
                Array.Copy(BitConverter.GetBytes(name.ToInt64()), state, IntPtr.Size);
                WinSCard.Check(WinSCard.SCardGetStatusChange(_context, IntPtr.Zero, state, (IntPtr)1));
            }
            finally
            {
                Marshal.FreeHGlobal(name);
            }
            byte[] atr = new byte[BitConverter.ToInt32(state, cbAtr)];
            Array.Copy(state, cbAtr + dword, atr, 0, atr.Length);
            return new SCardReaderState { Atr = atr };
        }

        public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            IntPtr card, protocol;
            WinSCard.Check(WinSCard.SCardConnect(_context, readerName, (IntPtr)(int)mode, (IntPtr)(int)preferredProtocol, out card, out protocol));
            return new CardReader(card);
        }

        public void Release()
        {
            IntPtr context = _context;
            _context = IntPtr.Zero;
            WinSCard.Check(WinSCard.SCardReleaseContext(context));
        }

        public void Dispose()
        {
            if (_context != IntPtr.Zero)
                Release();
        }
    }

    class CardReader : ICardReader
    {
        IntPtr _card;

        public CardReader(IntPtr card)
        {
            _card = card;
        }

        public byte[] GetAttrib(SCardAttribute attributeId)
        {
            return WinSCard.Read((byte[] buffer, ref IntPtr length) => WinSCard.SCardGetAttrib(_card, (IntPtr)(int)attributeId, buffer, ref length));
        }

        /// <summary>
        /// The control code goes to the reader as given; returns the count of bytes received.
        /// </summary>
        public int Control(IntPtr controlCode, byte[] sendBuffer, byte[] receiveBuffer)
        {
            IntPtr received;
            WinSCard.Check(WinSCard.SCardControl(_card, controlCode, sendBuffer, (IntPtr)sendBuffer.Length, receiveBuffer, (IntPtr)receiveBuffer.Length, out received));
            return (int)received;
        }

        public void Disconnect(SCardReaderDisposition disposition)
        {
            WinSCard.Check(WinSCard.SCardDisconnect(_card, (IntPtr)(int)disposition));
        }
    }
}
