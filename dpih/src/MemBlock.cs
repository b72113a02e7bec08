// unmanaged memory block
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BRABENIA
{
    public class MemBlock
    {
        public byte[] m_aData;

        // properties
        public int Length
        {
            get { return m_aData.Length; }
            set { Array.Resize(ref m_aData, value); }
        }
        public byte[] Data
        {
            get { return m_aData; }
            set { m_aData = value; }
        }

        //#########################
        // Constructor
        //#########################

        // with data copy to block
        public MemBlock(byte[] p_aData)
        {
            if (p_aData == null) p_aData = new byte[0];
            m_aData = new byte[p_aData.Length];
            Array.Copy(p_aData, m_aData, p_aData.Length);
        }

        // creates empty block
        public MemBlock()
        {
            m_aData = new byte[0];
        }

        // creates empty block of length
        public MemBlock(int p_nLen)
        {
            m_aData = new byte[p_nLen];
        }

        // copy subset of data from array to new block
        public MemBlock(byte[] p_aData, int p_nStart, int p_nLen)
        {
            m_aData = new byte[p_nLen];
            Array.Copy(p_aData, p_nStart, m_aData, 0, p_nLen);
        }

        // block from hex-ascii string
        public MemBlock(string p_sHexString)
        {
            if (p_sHexString == null) p_sHexString = "";
            m_aData = MemBlock.ToByteField(p_sHexString);
        }

        //##########################
        // non static methods
        //!! "manipulating the object you are in"
        //##########################
        public int Set(String p_sHexString)
        {
            m_aData = ToByteField(p_sHexString);
            if (m_aData == null) return 0;
            else return m_aData.Length;
        }

        // padding the end of the field
        // returns the number of padded bytes, 0 if nothing got padded
        public int PadToLen(int p_nNewLen, byte p_nByteToPad)
        {
            if (p_nNewLen < m_aData.Length) return 0;   // can not pad if it is already longer than new len
            int nOriglen = m_aData.Length;
            Array.Resize(ref m_aData, p_nNewLen);
            for (int i = nOriglen; i < p_nNewLen; i++)
                m_aData[i] = p_nByteToPad;
            return p_nNewLen - nOriglen;
        }

        // pad with random bytes to new length
        public int PadToLen(int p_nNewLen)
        {
            if (p_nNewLen < m_aData.Length) return 0; // can not pad if it is already longer than new length
            int i_Origlen = m_aData.Length;
            int i_len_delta = p_nNewLen - i_Origlen;
            Array.Resize(ref m_aData, p_nNewLen);
            Array.Copy(GetRandom((uint)i_len_delta), 0, m_aData, i_Origlen, i_len_delta);
            return i_len_delta;
        }

        // returns a subset of this blob as a new blob
        // starts at this charachter of original blob, inclusive
        public MemBlock Mid(int p_nStart, int p_nLen)
        {
            MemBlock retBlob = new MemBlock(p_nLen);
            Array.Copy(m_aData, p_nStart, retBlob.m_aData, 0, p_nLen);
            return retBlob;
        }

        public MemBlock Mid(int p_nStart)
        {
            return this.Mid(p_nStart, Length - p_nStart);
        }

        // adding to this blob ...
        public byte[] Add(byte p_nByteToAdd)
        {
            int i_OrgLen = m_aData.Length;
            Array.Resize(ref m_aData, i_OrgLen + 1);
            // copy byte  to new Array( last element )
            m_aData[m_aData.Length - 1] = p_nByteToAdd;
            return m_aData;
        }

        public byte[] Add(byte[] p_aBytesToAdd)
        {
            int i_OrgLen = m_aData.Length;
            Array.Resize(ref m_aData, i_OrgLen + p_aBytesToAdd.Length);
            Array.Copy(p_aBytesToAdd, 0, m_aData, m_aData.Length - p_aBytesToAdd.Length, p_aBytesToAdd.Length);
            return m_aData;
        }

        public byte[] Add(MemBlock p_cMemBlockToAdd)
        {
            int i_OrgLen = m_aData.Length;
            Array.Resize(ref m_aData, i_OrgLen + p_cMemBlockToAdd.m_aData.Length);
            Array.Copy(p_cMemBlockToAdd.m_aData, 0, m_aData, m_aData.Length - p_cMemBlockToAdd.m_aData.Length, p_cMemBlockToAdd.m_aData.Length);
            return m_aData;
        }

        public byte[] Add(string p_aDataToAdd)
        {
            return this.Add(new MemBlock(p_aDataToAdd));
        }

        public string String
        {
            get { return GetAsString(); }
            set { Set(value); }
        }

        // returns blob formatted as (spaced) ascii hex: like "ab cd ef 01" (upper case)
        public string GetAsString()
        {
            if (m_aData == null) return "";
            return ToHexString(m_aData);
        }

        // removes last n bytes from blob
        public int RemoveBytes(int p_nCount)
        {
            if (m_aData == null) return 0;
            if (m_aData.Length < p_nCount) return 0;
            byte[] tmp = new byte[m_aData.Length - p_nCount];
            Array.Copy(m_aData, tmp, m_aData.Length - p_nCount);
            m_aData = tmp; tmp = null;
            return m_aData.Length;
        }

        // returns the bit at position bitindex
        public byte GetBit(int p_nBitIdx)
        {
            int nByteIdx = p_nBitIdx / 8; // return zero based byte
            int nBitPosInByte = p_nBitIdx % 8; // return zero based bit
            byte nValue = (byte)(m_aData[nByteIdx] << nBitPosInByte);
            byte nBit = 0;
            if ((nValue & 0x80) > 0) nBit = 1;
            else nBit = 0;
            return nBit;
        }

        // sets the bit at position bitindex
        public void SetBit(int p_nBitIdx, bool value)
        {
            int nByteIdx = p_nBitIdx / 8; // return zero based byte
            int bitPosInByte = p_nBitIdx % 8; // return zero based bit
            byte bBitpattern;
            if (value)
            {
                bBitpattern = (byte)(0x80 >> bitPosInByte); // set bit                                                      
                m_aData[nByteIdx] |= bBitpattern;
            }
            else
            {
                bBitpattern = (byte)(0xFF ^ (0x80 >> bitPosInByte)); // unset bit                                                      
                m_aData[nByteIdx] &= bBitpattern;
            }
        }

        //##########################
        // static methods, to be used as functions without creating a class instance
        //!! "completely independet of your object"
        //##########################
        public static bool operator !=(MemBlock obj1, MemBlock obj2)
        {
            return !(obj1 == obj2);
        }

        public static bool operator ==(MemBlock obj1, MemBlock obj2)
        {
            // same reference (or both null)
            if (Object.ReferenceEquals(obj1, obj2)) return true;
            // only one side null
            if (Object.ReferenceEquals(obj1, null) || Object.ReferenceEquals(obj2, null)) return false;

            // length
            if (obj1.Length != obj2.Length)
                return false;
            // values
            for (int i = 0; i < obj1.Length; i++)
            {
                if (obj1.Data[i] != obj2.Data[i])
                    return false;
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is MemBlock))
            {
                return false;
            }
            return base.Equals(obj);
        }

        public bool Equals(MemBlock obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        // returns a hex value corresponding to the hex digit 
        // p_cHexDigit: eg "C"
        public static byte HexDigitToValue(char p_cHexDigit)
        {
            byte ret = 0;
            switch (p_cHexDigit)
            {
                case '0': ret = 0x00; break; case '1': ret = 0x01; break; case '2': ret = 0x02; break; case '3': ret = 0x03; break;
                case '4': ret = 0x04; break; case '5': ret = 0x05; break; case '6': ret = 0x06; break; case '7': ret = 0x07; break;
                case '8': ret = 0x08; break; case '9': ret = 0x09; break; case 'A': ret = 0x0A; break; case 'B': ret = 0x0B; break;
                case 'C': ret = 0x0C; break; case 'D': ret = 0x0D; break; case 'E': ret = 0x0E; break; case 'F': ret = 0x0F; break;

            }
            return ret;
        }

        // converts ascii-hex-string to byte array
        // example: "ab cd ef 01"
        public static byte[] ToByteField(string p_sHexString)
        {
            byte[] ret = null;
            // converts this string into binary byte array

            //1. remove blanks
            p_sHexString = p_sHexString.Replace(" ", "");
            //3. only upper case
            p_sHexString = p_sHexString.ToUpper();
            //4. even number of hex digits
            if (p_sHexString.Length % 2 > 0)
            {
                System.Diagnostics.Debug.Write("Not an even number of hex digits!");
                return null;
            }
            ret = new byte[p_sHexString.Length / 2];
            // now convert
            for (int n = 0; n < p_sHexString.Length; n = n + 2)
            {
                // convert pair of hex digits into one byte 
                byte nPart1 = HexDigitToValue(p_sHexString[n]);
                byte nPart2 = HexDigitToValue(p_sHexString[n + 1]);
                ret[n / 2] = (byte)(nPart1 << 4);
                ret[n / 2] += nPart2;
            }
            return ret;
        }

        // converts BinField to hex-ascii-string
        // example: "ab cd ef 01"
        public static string ToHexString(byte[] p_aBinField)
        {
            string sRet = "";
            if (p_aBinField != null)
            {
                for (int i = 0; i < p_aBinField.Length; i++)
                {
                    string h = p_aBinField[i].ToString("x");
                    if (h.Length == 1) h = "0" + h;
                    sRet += h + " ";
                }
                sRet = sRet.ToUpper();
            }
            return sRet;
        }

        // converts a short-int ushort 0x1000 into a typical 2-byte-hex-ascii-string: eg: 0A F1
        public static string ShortToHex(ushort p_nValue)
        {
            byte[] valueBytes = new byte[] {(byte)((p_nValue & 0xFF00) >> 8), (byte)(p_nValue & 0xFF) };
            return (MemBlock.ToHexString(valueBytes));
        }

        // random value generator
        public static byte[] GetRandom(UInt32 p_nLen)
        {
            byte[] aRND = new byte[(int)p_nLen];
            using (RandomNumberGenerator numgen = RandomNumberGenerator.Create())
            {
                numgen.GetBytes(aRND);
            }
            return aRND;
        }

        // zero stripping from left side
        public int RemoveLeadingZeroBytes()
        {
            return RemoveLeadingBytes(0);
        }

        // byte value stripping from left side
        public int RemoveLeadingBytes(byte p_nVal)
        {
            int n = 0;
            for (n = 0; n < Length; n++) { if (m_aData[n] != p_nVal) break; }
            int len = Length - n;
            if (n < Length && n != 0)
            { // cut it
                byte[] tmp = m_aData;
                m_aData = new byte[len];
                Array.Copy(tmp, n, m_aData, 0, len);

            }
            return len;
        }

        // creates memblock from file
        public static MemBlock CreateFromFile(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return new MemBlock(File.ReadAllBytes(fileName));
            }
        }
    }
}
