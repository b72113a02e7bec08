/*
 * Reader access over the WinSCard API: opens a context, lists readers, connects with a share mode
 * and protocols, reads a card's ATR and disconnects. A failing call stores its status in
 * m_nLastError and throws. DWORD values are passed pointer-sized, so the same declarations fit
 * winscard.dll and pcsc-lite, whose DWORD is an unsigned long.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Scard
{
    public class CardNative
    {
        private const int SCARD_S_SUCCESS = 0;
        private const int SCARD_E_INSUFFICIENT_BUFFER = unchecked((int)0x80100008);

        public int m_nLastError = SCARD_S_SUCCESS;
        private IntPtr m_hContext = IntPtr.Zero;
        private IntPtr m_hCard = IntPtr.Zero;

        [DllImport("winscard.dll")]
        private static extern int SCardEstablishContext(IntPtr dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref IntPtr pcchReaders);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardConnect(IntPtr hContext, string szReader, IntPtr dwShareMode, IntPtr dwPreferredProtocols, out IntPtr phCard, out IntPtr pdwActiveProtocol);

        [DllImport("winscard.dll")]
        private static extern int SCardDisconnect(IntPtr hCard, IntPtr dwDisposition);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardStatus(IntPtr hCard, byte[] szReaderName, ref IntPtr pcchReaderLen, out IntPtr pdwState, out IntPtr pdwProtocol, byte[] pbAtr, ref IntPtr pcbAtrLen);

        private void Check(int status, string function)
        {
            m_nLastError = status;
            if (status != SCARD_S_SUCCESS)
                throw new Exception(string.Format("{0} error: 0x{1:X8}", function, status));
        }

        public void EstablishContext(SCOPE Scope)
        {
            Check(SCardEstablishContext((IntPtr)(int)Scope, IntPtr.Zero, IntPtr.Zero, out m_hContext), "SCardEstablishContext");
        }

        public void ReleaseContext()
        {
            if (m_hContext == IntPtr.Zero)
                return;
            Check(SCardReleaseContext(m_hContext), "SCardReleaseContext");
            m_hContext = IntPtr.Zero;
        }

        /// <summary>
        /// Returns null when no reader is found or the list can't be read.
        /// </summary>
        public string[] ListReaders()
        {
            IntPtr size = IntPtr.Zero;
            m_nLastError = SCardListReaders(m_hContext, null, null, ref size);
            if (m_nLastError != SCARD_S_SUCCESS && m_nLastError != SCARD_E_INSUFFICIENT_BUFFER)
                return null;
            byte[] buffer = new byte[(int)size];
            m_nLastError = SCardListReaders(m_hContext, null, buffer, ref size);
            if (m_nLastError != SCARD_S_SUCCESS)
                return null;
            // A multi-string: names end with a zero byte, the list with a second one.
            List<string> readers = new List<string>();
            foreach (string name in Encoding.ASCII.GetString(buffer, 0, (int)size).Split('\0'))
                if (name != "")
                    readers.Add(name);
            return readers.Count > 0 ? readers.ToArray() : null;
        }

        public void Connect(string Reader, SHARE ShareMode, PROTOCOL PreferredProtocols)
        {
            IntPtr activeProtocol;
            Check(SCardConnect(m_hContext, Reader, (IntPtr)(int)ShareMode, (IntPtr)(uint)PreferredProtocols, out m_hCard, out activeProtocol), "SCardConnect");
        }

        public void Disconnect(DISCONNECT Disposition)
        {
            if (m_hCard == IntPtr.Zero)
                return;
            int status = SCardDisconnect(m_hCard, (IntPtr)(int)Disposition);
            m_hCard = IntPtr.Zero;
            Check(status, "SCardDisconnect");
        }

        /// <summary>
        /// Connects shared to the card in the reader for its ATR; null when no card answers.
        /// </summary>
        public byte[] GetATR(string Reader)
        {
            byte[] atr = null;
            try
            {
                Connect(Reader, SHARE.Shared, PROTOCOL.T0orT1);
                IntPtr readerLen = IntPtr.Zero, state, protocol, atrLen = (IntPtr)36;
                byte[] buffer = new byte[36];
                Check(SCardStatus(m_hCard, null, ref readerLen, out state, out protocol, buffer, ref atrLen), "SCardStatus");
                atr = new byte[(int)atrLen];
                Array.Copy(buffer, atr, atr.Length);
                Disconnect(DISCONNECT.Leave);
            }
            catch (Exception)
            {
                atr = null;
            }
            return atr;
        }
    }
}
