/*
 * Holds a resizable byte buffer and converts it to and from hex text of the form "0A FF 10 ". Each
 * instance owns one array, m_aData. The resize, pad, add and remove methods replace that array
 * with a longer or shorter one, while Mid and the byte-array constructors copy data into a fresh
 * array. Text comes in through ToByteField, which ignores spaces and letter case, and goes out
 * through ToHexString. Equality compares contents byte by byte and hashes the hex text, so blocks
 * with the same bytes are equal and hash alike.
 */
using System;
using System.IO;

namespace BRABENIA
{
    public class MemBlock
    {
        /// <summary>
        /// Backing array, public and also handed out by Data without copying, so outside code can
        /// read, edit or swap it directly.
        /// </summary>
        public byte[] m_aData;

        public int Length
        {
            get { return m_aData.Length; }
            // Array.Resize keeps the existing bytes; growing appends zero bytes and shrinking
            // drops bytes from the end.
            set
            {
                Array.Resize(ref m_aData, value);
            }
        }

        public byte[] Data
        {
            get { return  m_aData; }
            set
            {
                m_aData = value;
            }
        }

        /// <summary>
        /// Copies the input so later changes to the caller's array do not reach this block; null
        /// gives an empty block.
        /// </summary>
        public MemBlock(byte[] p_aData)
        {
            if (p_aData == null)
            {
                p_aData = new byte[0];
            }
            m_aData = new byte[p_aData.Length];
            Array.Copy(p_aData, m_aData, p_aData.Length);
        }

        public MemBlock()
        {
            m_aData = new byte[0];
        }

        public MemBlock(int p_nLen)
        {
            m_aData = new byte[p_nLen];
        }

        /// <summary>
        /// Copies p_nLen bytes starting at p_nStart; Array.Copy throws if that range runs past the
        /// end of the source.
        /// </summary>
        public MemBlock(byte[] p_aData, int p_nStart, int p_nLen)
        {
            m_aData = new byte[p_nLen];
            Array.Copy(p_aData, p_nStart, m_aData, 0, p_nLen);
        }

        /// <summary>
        /// Parses hex text; an odd digit count after removing spaces makes ToByteField return null,
        /// which leaves the block empty.
        /// </summary>
        public MemBlock(string p_sHexString)
        {
            if ( p_sHexString == null )
            {
                p_sHexString = "";
            }
            m_aData = ToByteField(p_sHexString) ?? new byte[0];
        }

        /// <summary>
        /// Replaces the whole content and returns the new length, which is 0 for odd-length text
        /// because the data then becomes an empty array.
        /// </summary>
        public int Set(string p_sHexString)
        {
            m_aData = ToByteField(p_sHexString) ?? new byte[0];
            if ( m_aData == null )
            {
                return 0;
            }
            return m_aData.Length;
        }

        /// <summary>
        /// Grows the block to p_nNewLen, fills the new bytes with p_nByteToPad and returns how many
        /// were added. A smaller target returns 0 and changes nothing; an equal one also returns 0.
        /// Example: 3 bytes padded to 5 with 0xFF appends two 0xFF bytes and returns 2.
        /// </summary>
        public int PadToLen(int p_nNewLen, byte p_nByteToPad)
        {
             if ( p_nNewLen < m_aData.Length )
             {
                 return 0;
             }

             int nLen = m_aData.Length;
             Array.Resize(ref m_aData, p_nNewLen);
             for ( int i = nLen; i < p_nNewLen; i++ )
             {
                 m_aData[i] = p_nByteToPad;
             }
             return p_nNewLen - nLen;
        }

        /// <summary>
        /// Works like the other PadToLen overload, but the added tail comes from GetRandom instead
        /// of a fixed byte.
        /// </summary>
        public int PadToLen(int p_nNewLen)
        {
            if ( p_nNewLen < m_aData.Length )
            {
                return 0;
            }

            int nLen = m_aData.Length;
            int nLenDelta = p_nNewLen - nLen;
            Array.Resize(ref m_aData, p_nNewLen);
            Array.Copy(GetRandom((uint)nLenDelta), 0, m_aData, nLen, nLenDelta);
            return nLenDelta;
        }

        /// <summary>
        /// Returns a new block holding a copy, so changes to the result do not affect this block.
        /// </summary>
        public MemBlock Mid(int p_nStart, int p_nLen)
        {
            MemBlock oNewBlock = new MemBlock(p_nLen);
            Array.Copy(m_aData, p_nStart, oNewBlock.m_aData, 0, p_nLen);
            return oNewBlock;
        }

        /// <summary>
        /// Takes everything from p_nStart to the end; p_nStart equal to Length yields an empty
        /// block.
        /// </summary>
        public MemBlock Mid(int p_nStart)
        {
            return Mid(p_nStart, Length - p_nStart);
        }

        /// <summary>
        /// The Add overloads append at the end and return the internal array itself, not a copy.
        /// </summary>
        public byte[] Add(byte p_nByteToAdd)
        {
            int nLen = m_aData.Length + 1;
            Array.Resize(ref m_aData, nLen);
            m_aData[m_aData.Length - 1] = p_nByteToAdd;
            return m_aData;
            
        }

        public byte[] Add(byte[] p_aBytesToAdd)
        {
            int nLen = m_aData.Length + p_aBytesToAdd.Length;
            Array.Resize(ref m_aData, nLen);
            // The destination offset, new length minus appended length, is the old end of the
            // data.
            Array.Copy(p_aBytesToAdd, 0, m_aData, m_aData.Length - p_aBytesToAdd.Length, p_aBytesToAdd.Length);

            return m_aData;
        }

        public byte[] Add(MemBlock p_cMemBlockToAdd)
        {
            int nLen = m_aData.Length + p_cMemBlockToAdd.m_aData.Length;
            Array.Resize(ref m_aData, nLen);
            Array.Copy(p_cMemBlockToAdd.m_aData, 0, m_aData, m_aData.Length - p_cMemBlockToAdd.m_aData.Length, p_cMemBlockToAdd.m_aData.Length);

            return m_aData;
        }

        /// <summary>
        /// The text is parsed as hex first, so odd-length text appends nothing.
        /// </summary>
        public byte[] Add(string p_aDataToAdd)
        {
            MemBlock aNewBlock = new MemBlock(p_aDataToAdd);
            return Add(aNewBlock);
        }


        public string String
        {
            get { return GetAsString(); }
            set { Set(value); }
        }

        /// <summary>
        /// Example: bytes 0x0A and 0xFF give "0A FF ", with a space after every byte, including the
        /// last.
        /// </summary>
        public string GetAsString()
        {
            if ( m_aData == null)
            {
                return "";
            }
            return ToHexString(m_aData);
        }

        /// <summary>
        /// Drops p_nCount bytes from the end, not the front, and returns the remaining length.
        /// Asking for more than Length returns 0 and changes nothing, which is also the return when
        /// exactly all bytes are removed.
        /// </summary>
        public int RemoveBytes(int p_nCount)
        {
            if (m_aData == null)
            {
                return 0;
            }

            if (m_aData.Length < p_nCount)
            {
                return 0;
            }

            byte[] aBlock = new byte[m_aData.Length - p_nCount];
            Array.Copy(m_aData, aBlock, m_aData.Length - p_nCount);
            m_aData = aBlock;

            return m_aData.Length;
        }

        /// <summary>
        /// Bit index 0 is the most significant bit of byte 0. Shifting left by nBitNo moves the
        /// wanted bit to 0x80. Example: index 10 reads byte 1, bit number 2; 0x20 &lt;&lt; 2 is
        /// 0x80, so the result is 1.
        /// </summary>
        public byte GetBit(int p_nBitIdx)
        {
            int nIdx = p_nBitIdx / 8;
            int nBitNo = p_nBitIdx % 8;

            byte nCurByte = (byte)(m_aData[nIdx] << nBitNo);
            byte nBit = 0;
            if ( (nCurByte & 0x80) > 0 )
            {
                nBit = 1;
            }
            else
            {
                nBit = 0;
            }

            return nBit;
        }

        public void SetBit(int p_nBitIdx, bool value)
        {
            int nIdx = p_nBitIdx / 8;
            int nBitNo = p_nBitIdx % 8;

            if ( value )
            {
                // Example: bit number 2 gives the mask 0x80 >> 2 = 0x20.
                byte nMask = (byte)(0x80 >> nBitNo);
                m_aData[nIdx] = (byte)(m_aData[nIdx] | nMask);
            }
            else
            {
                // XOR with 0xFF inverts the mask so only the target bit is cleared; bit number 2
                // gives 0xDF.
                byte nMask = (byte)(0xFF ^ (byte)(0x80 >> nBitNo));
                m_aData[nIdx] = (byte)(m_aData[nIdx] & nMask);
            }
        }

        public static bool operator !=(MemBlock obj1, MemBlock obj2)
        {
            return !(obj1 == obj2);
        }

        /// <summary>
        /// The casts to object compare references without calling this operator again. The same
        /// reference, or two nulls, count as equal; a single null does not. Otherwise the lengths
        /// must match and then every byte.
        /// </summary>
        public static bool operator ==(MemBlock obj1, MemBlock obj2)
        {
            if ( (object)obj1 == (object)obj2 )
            {
                return true;
            }

            if ( (object)obj1 == null || (object)obj2 == null )
            {
                return false;
            }

            if ( obj1.Length != obj2.Length )
            {
                return false;
            }

            for ( int i = 0; i < obj1.Length; i++ )
            {
                if ( obj1.Data[i] != obj2.Data[i] )
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is MemBlock))
            {
                return false;
            }
            return this == (MemBlock)obj;
        }

        public bool Equals(MemBlock obj)
        {
            return this == obj;
        }

        /// <summary>
        /// Hashing the hex text keeps hashes consistent with ==, since equal contents produce equal
        /// text.
        /// </summary>
        public override int GetHashCode()
        {
            return GetAsString().GetHashCode();
        }

        /// <summary>
        /// Only '0' to '9' and upper-case 'A' to 'F' are matched and any other character yields 0,
        /// which is why ToByteField upper-cases its input first.
        /// </summary>
        public static byte HexDigitToValue(char p_cHexDigit)
        {
            byte val = 0;
            switch (p_cHexDigit)
            {
                case '0' : val = 0; break;
                case '1' : val = 1; break;
                case '2' : val = 2; break;
                case '3' : val = 3; break;
                case '4' : val = 4; break;
                case '5' : val = 5; break;
                case '6' : val = 6; break;
                case '7' : val = 7; break;
                case '8' : val = 8; break;
                case '9' : val = 9; break;
                case 'A' : val = 10; break;
                case 'B' : val = 11; break;
                case 'C' : val = 12; break;
                case 'D' : val = 13; break;
                case 'E' : val = 14; break;
                case 'F' : val = 15; break;
            }
            return val;
        }

        /// <summary>
        /// Example: "0a ff" becomes "0AFF", and each pair becomes one byte (high digit shifted left
        /// by 4, plus the low digit), giving 0x0A and 0xFF. An odd digit count returns null; null
        /// input is not checked.
        /// </summary>
        public static byte[] ToByteField(string p_sHexString)
        {
            p_sHexString = p_sHexString.Replace(" ", "");
            p_sHexString = p_sHexString.ToUpper();

            if (p_sHexString.Length % 2 > 0)
            {
                return null;
            }

            byte[] aFrame = new byte[p_sHexString.Length / 2];
            for (int i = 0; i < p_sHexString.Length; i = i + 2)
            {
                // Read the hex-digit
                byte nH = HexDigitToValue(p_sHexString[i]);
                byte nL = HexDigitToValue(p_sHexString[i+1]);
                aFrame[i / 2] = (byte)((nH << 4) + nL);
            }

            return aFrame;
        }

        public static string ToHexString(byte[] p_aBinField)
        {
            string sHexString = "";

            if (p_aBinField != null)
            {
                for (int i = 0; i < p_aBinField.Length; i++)
                {
                    // The "x" format gives one digit for values below 16, so a leading zero is
                    // added to keep two digits per byte.
                    string sByte = p_aBinField[i].ToString("x");
                    if (sByte.Length == 1)
                    {
                        sByte = "0" + sByte;
                    }
                    sHexString = sHexString + sByte + " ";
                }
                sHexString = sHexString.ToUpper();
            }
            return sHexString;
        }

        /// <summary>
        /// Returns a formated string (e.g. D0 0F) of the given value by taking the MSB and the LSB
        /// </summary>
        /// <param name="p_nValue"></param>
        /// <returns></returns>
        public static string ShortToHex(ushort p_nValue)
        {
            // Example: 0xD00F splits into the high byte 0xD0 and the low byte 0x0F, giving "D0 0F
            // ".
            return ToHexString(new byte[] { (byte)((p_nValue & 0xFF00) >> 8), (byte)(p_nValue & 0x00FF) });

        }

        /// <summary>
        /// Each byte comes from Rnd.Next(0, 255), whose upper bound is exclusive, so values run
        /// from 0 to 254.
        /// </summary>
        public static byte[] GetRandom(uint p_nLen)
        {
            byte[] aRandom = new byte[p_nLen];
            Random Rnd = new Random();
            for (long i = 0; i < p_nLen; i++)
            {
                aRandom[i] = (byte)(Rnd.Next(0, 255));
            }
            return aRandom;
        }

        public int RemoveLeadingZeroBytes()
        {
            return RemoveLeadingBytes(0);
        }

        /// <summary>
        /// Strips a leading run of p_nVal and returns the new length; example: 00 00 12 34 becomes
        /// 12 34 and the return is 2. When every byte matches, the data is kept unchanged and 0 is
        /// returned.
        /// </summary>
        public int RemoveLeadingBytes(byte p_nVal)
        {
            int i = 0;
            for (i = 0; i < Length; i++)
            {
                if (m_aData[i] != p_nVal)
                {
                    break;
                }
            }

            if (i < Length && i != 0)
            {
                int nNewLen = Length - i;
                byte[] aNew = m_aData;
                m_aData = new byte[nNewLen];
                Array.Copy(aNew, i, m_aData, 0, nNewLen);
            }
            return Length - i;
        }

        public static MemBlock CreateFromFile(string fileName)
        {
            // FileMode.Open makes a missing file throw here; the content is then read by name
            // through File.ReadAllBytes while this read-shared stream stays open, and it is
            // disposed on return.
            using (FileStream SourceStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return new MemBlock(File.ReadAllBytes(fileName));
            }

        }
    } // class MemBlock
} // namespace BRABENIA
