/*
 * Holds card data as resizable byte arrays and converts it between spaced hex text and bytes, with
 * padding, slicing, appending, trimming and bit access. APDU reads the last two bytes of a card
 * response as its status word. TlvObj builds and searches records made of a one-byte tag, a short
 * or 0x82-style long length, and a value. The Scard interface, enums and structs describe reader
 * connections, share modes, protocols and reader states for an ICard implementation.
 * AssemblyLoader, once attached, answers assembly resolve requests by reusing a loaded assembly or
 * by inflating a bundled library from resources, and it remembers names it failed to find.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using APDUCommand = BRABENIA.APDU;
using APDUResponse = BRABENIA.APDU;

namespace BRABENIA
{
    /// <summary>
    /// Most methods replace m_aData with a new array instead of editing it in place, so an array
    /// taken earlier from Data or from Add can go stale after a later resize.
    /// </summary>
    public class MemBlock
    {
        /// <summary>
        /// Public backing array that subclasses write directly; it is null after a hex string with
        /// an odd number of digits is parsed.
        /// </summary>
        public byte[] m_aData;
        public int Length
        {
            get
            {
                return m_aData.Length;
            }
            // Truncates from the end or extends with zero bytes; Array.Resize allocates a new
            // array.
            set
            {
                Array.Resize(ref m_aData, value);
            }
        }
        public byte[] Data
        {
            get
            {
                return m_aData;
            }
            set
            {
                m_aData = value;
            }
        }
        /// <summary>
        /// Copies the input so later changes to the caller's array do not reach this block.
        /// </summary>
        public MemBlock(byte[] p_aData)
        {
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
        /// Copies p_nLen bytes from p_nStart; Array.Copy throws if the range runs past the source.
        /// </summary>
        public MemBlock(byte[] p_aData, int p_nStart, int p_nLen)
        {
            m_aData = new byte[p_nLen];
            Array.Copy(p_aData, p_nStart, m_aData, 0, p_nLen);
        }
        public MemBlock(string p_sHexString)
        {
            m_aData = ToByteField(p_sHexString);
        }
        /// <summary>
        /// Returns the parsed byte count, or 0 when the text had an odd number of hex digits after
        /// spaces were removed and the data is now null.
        /// </summary>
        public int Set(string p_sHexString)
        {
            m_aData = ToByteField(p_sHexString);
            if (m_aData == null)
            {
                return 0;
            }
            return m_aData.Length;
        }
        /// <summary>
        /// Grows the block to p_nNewLen, fills the new bytes with p_nByteToPad and returns how many
        /// were added. Example: 3 bytes padded to 8 adds 5 bytes and returns 5. A target shorter
        /// than Length returns 0 and changes nothing.
        /// </summary>
        public int PadToLen(int p_nNewLen, byte p_nByteToPad)
        {
            if (p_nNewLen < m_aData.Length)
            {
                return 0;
            }
            int oldLen = m_aData.Length;
            Array.Resize(ref m_aData, p_nNewLen);
            for (int i = oldLen; i < p_nNewLen; i++)
            {
                m_aData[i] = p_nByteToPad;
            }
            return p_nNewLen - oldLen;
        }
        /// <summary>
        /// Same growth rule, but the new tail comes from GetRandom, so two calls on equal data give
        /// different bytes; p_nNewLen equal to Length copies nothing and returns 0.
        /// </summary>
        public int PadToLen(int p_nNewLen)
        {
            if (p_nNewLen < m_aData.Length)
            {
                return 0;
            }
            int oldLen = m_aData.Length;
            int padLen = p_nNewLen - oldLen;
            Array.Resize(ref m_aData, p_nNewLen);
            Array.Copy(GetRandom((uint)padLen), 0, m_aData, oldLen, padLen);
            return padLen;
        }
        /// <summary>
        /// Returns a new block and leaves the source unchanged; a start plus length beyond Length
        /// throws from Array.Copy.
        /// </summary>
        public MemBlock Mid(int p_nStart, int p_nLen)
        {
            MemBlock memBlock = new MemBlock(p_nLen);
            Array.Copy(m_aData, p_nStart, memBlock.m_aData, 0, p_nLen);
            return memBlock;
        }
        /// <summary>
        /// Takes everything from p_nStart to the end; p_nStart equal to Length gives an empty
        /// block.
        /// </summary>
        public MemBlock Mid(int p_nStart)
        {
            return Mid(p_nStart, Length - p_nStart);
        }
        /// <summary>
        /// Each Add overload resizes to a new array and returns that array, which is also the new
        /// m_aData.
        /// </summary>
        public byte[] Add(byte p_nByteToAdd)
        {
            int newLen = m_aData.Length + 1;
            Array.Resize(ref m_aData, newLen);
            m_aData[m_aData.Length - 1] = p_nByteToAdd;
            return m_aData;
        }
        public byte[] Add(byte[] p_aBytesToAdd)
        {
            int newLen = m_aData.Length + p_aBytesToAdd.Length;
            Array.Resize(ref m_aData, newLen);
            // The destination offset equals the old length, so the new bytes land right after the
            // existing ones.
            Array.Copy(p_aBytesToAdd, 0, m_aData, m_aData.Length - p_aBytesToAdd.Length, p_aBytesToAdd.Length);
            return m_aData;
        }
        public byte[] Add(MemBlock p_cMemBlockToAdd)
        {
            int newLen = m_aData.Length + p_cMemBlockToAdd.m_aData.Length;
            Array.Resize(ref m_aData, newLen);
            Array.Copy(p_cMemBlockToAdd.m_aData, 0, m_aData, m_aData.Length - p_cMemBlockToAdd.m_aData.Length, p_cMemBlockToAdd.m_aData.Length);
            return m_aData;
        }
        /// <summary>
        /// Parses the text as hex first; an odd digit count leaves the temporary block's data null,
        /// and reading its length then throws.
        /// </summary>
        public byte[] Add(string p_aDataToAdd)
        {
            return Add(new MemBlock(p_aDataToAdd));
        }
        public string String
        {
            get
            {
                return GetAsString();
            }
            set
            {
                Set(value);
            }
        }
        /// <summary>
        /// Gives the hex digits with no spaces, e.g. "9000" for bytes 90 00; the setter accepts
        /// either form because parsing strips spaces.
        /// </summary>
        public string StringNoSeperators
        {
            get
            {
                return GetAsString().Replace(" ", "");
            }
            set
            {
                Set(value);
            }
        }
        /// <summary>
        /// Returns "" for null data instead of throwing.
        /// </summary>
        public string GetAsString()
        {
            if (m_aData == null)
            {
                return "";
            }
            return ToHexString(m_aData);
        }
        /// <summary>
        /// Removes p_nCount bytes from the end, not the start, and returns the remaining length.
        /// Asking for more than exist returns 0 and changes nothing, the same result as removing
        /// every byte.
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
            byte[] remaining = new byte[m_aData.Length - p_nCount];
            Array.Copy(m_aData, remaining, m_aData.Length - p_nCount);
            m_aData = remaining;
            return m_aData.Length;
        }
        /// <summary>
        /// Bit 0 is the most significant bit of byte 0. Example: index 10 reads byte 1 and shifts
        /// it left by 2, so for 0x20 the bit lands on 0x80 and the result is 1.
        /// </summary>
        public byte GetBit(int p_nBitIdx)
        {
            int byteIdx = p_nBitIdx / 8;
            int bitIdx = p_nBitIdx % 8;
            // The cast to byte drops bits shifted past the top, so only the chosen bit can reach
            // 0x80.
            byte shifted = (byte)(m_aData[byteIdx] << bitIdx);
            if ((shifted & 0x80) > 0)
            {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// The byte index is p_nBitIdx / 8 and the mask is 0x80 shifted right by p_nBitIdx % 8, so
        /// bit 0 is the most significant bit of byte 0, as GetBit reads it; an index past the end
        /// throws.
        /// </summary>
        public void SetBit(int p_nBitIdx, bool value)
        {
            int byteIdx = p_nBitIdx / 8;
            int bitIdx = p_nBitIdx % 8;
            if (value)
            {
                byte mask = (byte)(0x80 >> bitIdx);
                m_aData[byteIdx] |= mask;
            }
            else
            {
                // XOR with 255 inverts the one-bit mask, so the AND clears only that bit.
                byte mask = (byte)(255 ^ (0x80 >> bitIdx));
                m_aData[byteIdx] &= mask;
            }
        }
        public static bool operator !=(MemBlock obj1, MemBlock obj2)
        {
            return !(obj1 == obj2);
        }
        /// <summary>
        /// After the same-reference and null cases, contents decide through Compare, so two
        /// distinct blocks with equal bytes are ==.
        /// </summary>
        public static bool operator ==(MemBlock obj1, MemBlock obj2)
        {
            if ((object)obj1 == (object)obj2)
            {
                return true;
            }
            if ((object)obj1 == null || (object)obj2 == null)
            {
                return false;
            }
            return obj1.Compare(obj2);
        }
        /// <summary>
        /// A non-MemBlock argument returns false; otherwise object identity from the base class
        /// decides.
        /// </summary>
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
        /// <summary>
        /// Maps one uppercase hex digit to its value; lowercase letters and any other character
        /// give 0, which is why ToByteField uppercases first.
        /// </summary>
        public static byte HexDigitToValue(char p_cHexDigit)
        {
            byte result = 0;
            switch (p_cHexDigit)
            {
                case '0':
                    result = 0;
                    break;
                case '1':
                    result = 1;
                    break;
                case '2':
                    result = 2;
                    break;
                case '3':
                    result = 3;
                    break;
                case '4':
                    result = 4;
                    break;
                case '5':
                    result = 5;
                    break;
                case '6':
                    result = 6;
                    break;
                case '7':
                    result = 7;
                    break;
                case '8':
                    result = 8;
                    break;
                case '9':
                    result = 9;
                    break;
                case 'A':
                    result = 10;
                    break;
                case 'B':
                    result = 11;
                    break;
                case 'C':
                    result = 12;
                    break;
                case 'D':
                    result = 13;
                    break;
                case 'E':
                    result = 14;
                    break;
                case 'F':
                    result = 15;
                    break;
            }
            return result;
        }
        /// <summary>
        /// Strips spaces and uppercases, then reads two digits per byte. Example: "9f 0a" becomes
        /// "9F0A" and gives 0x9F, 0x0A. An odd digit count returns null.
        /// </summary>
        public static byte[] ToByteField(string p_sHexString)
        {
            p_sHexString = p_sHexString.Replace(" ", "");
            p_sHexString = p_sHexString.ToUpper();
            if (p_sHexString.Length % 2 > 0)
            {
                return null;
            }
            byte[] bytes = new byte[p_sHexString.Length / 2];
            for (int i = 0; i < p_sHexString.Length; i += 2)
            {
                byte high = HexDigitToValue(p_sHexString[i]);
                byte low = HexDigitToValue(p_sHexString[i + 1]);
                // Shifting the first digit left by 4 makes it the high nibble: 9 << 4 is 0x90, and
                // adding 0xF gives 0x9F.
                bytes[i / 2] = (byte)((high << 4) + low);
            }
            return bytes;
        }
        /// <summary>
        /// Each byte becomes two uppercase digits plus a space, so the result ends with a space: {
        /// 0x0A, 0xFF } gives "0A FF ". Null input gives "".
        /// </summary>
        public static string ToHexString(byte[] p_aBinField)
        {
            string hex = "";
            if (p_aBinField != null)
            {
                for (int i = 0; i < p_aBinField.Length; i++)
                {
                    // Format "x" gives a single digit below 16, hence the zero prefix.
                    string digits = p_aBinField[i].ToString("x");
                    if (digits.Length == 1)
                    {
                        digits = "0" + digits;
                    }
                    hex = hex + digits + " ";
                }
                hex = hex.ToUpper();
            }
            return hex;
        }
        /// <summary>
        /// Splits the value big-endian, high byte first: 0x6A82 becomes "6A 82 ".
        /// </summary>
        public static string ShortToHex(ushort p_nValue)
        {
            return ToHexString(new byte[2]
            {
                (byte)((p_nValue & 0xFF00) >> 8),
                (byte)(p_nValue & 0xFFu)
            });
        }
        /// <summary>
        /// Fills the buffer from the platform cryptographic generator and disposes it after one
        /// use; a length of zero gives an empty array.
        /// </summary>
        public static byte[] GetRandom(uint p_nLen)
        {
            byte[] bytes = new byte[p_nLen];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return bytes;
        }
        public int RemoveLeadingZeroBytes()
        {
            return RemoveLeadingBytes(0);
        }
        /// <summary>
        /// Counts matching bytes from the front, drops them and returns the new length. Example: 00
        /// 00 12 34 with value 0 keeps 12 34 and returns 2. If every byte matches, the data stays
        /// as it is and 0 is returned; if the first byte differs, the full length is returned.
        /// </summary>
        public int RemoveLeadingBytes(byte p_nVal)
        {
            int i = 0;
            for (; i < Length; i++)
            {
                if (m_aData[i] != p_nVal)
                {
                    break;
                }
            }
            if (i < Length && i != 0)
            {
                int newLen = Length - i;
                byte[] oldData = m_aData;
                m_aData = new byte[newLen];
                Array.Copy(oldData, i, m_aData, 0, newLen);
            }
            return Length - i;
        }
        /// <summary>
        /// Checks lengths first, then compares byte by byte; a null argument throws.
        /// </summary>
        public bool Compare(MemBlock objToCompare)
        {
            if (Length != objToCompare.Length)
            {
                return false;
            }
            for (int i = 0; i < m_aData.Length; i++)
            {
                if (m_aData[i] != objToCompare.Data[i])
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Decodes the bytes as ASCII; with the default fallback, bytes above 0x7F become '?'.
        /// </summary>
        public string GetValueAsString()
        {
            return new ASCIIEncoding().GetString(Data);
        }
    }
    /// <summary>
    /// Card command or response; the status accessors read the trailing two bytes.
    /// </summary>
    public class APDU : MemBlock
    {
        public APDU(string p_sHexString)
            : base(p_sHexString)
        {
        }
        public APDU(byte[] p_aData)
            : base(p_aData)
        {
        }
        /// <summary>
        /// Second-to-last byte, or 255 when fewer than two bytes exist.
        /// </summary>
        public byte SW1
        {
            get
            {
                if (m_aData == null || m_aData.Length < 2)
                {
                    return 255;
                }
                return m_aData[m_aData.Length - 2];
            }
        }
        public byte SW2
        {
            get
            {
                if (m_aData == null || m_aData.Length < 2)
                {
                    return 255;
                }
                return m_aData[m_aData.Length - 1];
            }
        }
        public ushort SW1SW2
        {
            get
            {
                return Sw1Sw2();
            }
        }
        /// <summary>
        /// Joins the last two bytes big-endian: a response ending 90 00 gives 0x9000, and 61 10
        /// gives 0x6110. Fewer than two bytes gives 0xFFFF.
        /// </summary>
        public ushort Sw1Sw2()
        {
            if (m_aData == null || m_aData.Length < 2)
            {
                return ushort.MaxValue;
            }
            return (ushort)((m_aData[m_aData.Length - 2] << 8) | m_aData[m_aData.Length - 1]);
        }
        public string Sw1Sw2Hex()
        {
            return ShortToHex(Sw1Sw2());
        }
        /// <summary>
        /// Cuts the status word off the end and returns the remaining length, or 0 when fewer than
        /// two bytes exist.
        /// </summary>
        public int RemoveSw1Sw2()
        {
            return RemoveBytes(2);
        }
    }
    /// <summary>
    /// The value bytes live in m_aData, and the tag is the single byte m_nTagId, which stays 255
    /// until set.
    /// </summary>
    class TlvObj : MemBlock
    {
        public byte m_nTagId = byte.MaxValue;
        public TlvObj()
        {
        }
        public TlvObj(byte p_nTagId, byte[] p_aTlvData)
        {
            m_nTagId = p_nTagId;
            m_aData = new byte[p_aTlvData.Length];
            Array.Copy(p_aTlvData, 0, m_aData, 0, p_aTlvData.Length);
        }
        public TlvObj(byte p_nTagId)
        {
            m_nTagId = p_nTagId;
            m_aData = new byte[0];
        }
        public TlvObj(byte p_nTagId, MemBlock p_cTlvData)
        {
            m_nTagId = p_nTagId;
            m_aData = new byte[p_cTlvData.Length];
            Array.Copy(p_cTlvData.Data, 0, m_aData, 0, p_cTlvData.Length);
        }
        /// <summary>
        /// Nests a whole encoded record as the value of a new outer tag.
        /// </summary>
        public TlvObj(byte p_nTagId, TlvObj p_cTlvData)
            : this(p_nTagId, p_cTlvData.GetTlvData())
        {
        }
        /// <summary>
        /// Loads the p_nIdxObj-th record (counting from 0) with tag p_nTagId from an encoded list;
        /// the tag must occur, because a null result makes the field reads throw.
        /// </summary>
        public TlvObj(byte[] p_aTlvList, byte p_nTagId, int p_nIdxObj)
        {
            TlvObj tlvObj = GetTlvObj(p_aTlvList, p_nTagId, p_nIdxObj);
            m_aData = tlvObj.m_aData;
            m_nTagId = tlvObj.m_nTagId;
        }
        /// <summary>
        /// GetTagId is virtual, so a subclass override picks the tag searched for; it runs before
        /// any subclass constructor body, so it cannot rely on fields set there. The base class
        /// returns 0.
        /// </summary>
        public TlvObj(byte[] p_aTlvList, int p_nIdxObj)
        {
            TlvObj tlvObj = GetTlvObj(p_aTlvList, GetTagId(), p_nIdxObj);
            m_aData = tlvObj.m_aData;
            m_nTagId = tlvObj.m_nTagId;
        }
        public TlvObj(byte[] p_aTlvList)
        {
            TlvObj tlvObj = GetTlvObj(p_aTlvList, GetTagId(), 0);
            m_aData = tlvObj.m_aData;
            m_nTagId = tlvObj.m_nTagId;
        }
        /// <summary>
        /// Encodes tag, length and value. Values up to 127 bytes get one length byte; longer ones
        /// get 0x82 and two big-endian bytes. Example: 300 bytes give the tag, 82 01 2C, then the
        /// data, 304 bytes in all.
        /// </summary>
        public MemBlock GetTlvData()
        {
            int lenFieldLen = ((m_aData.Length <= 127) ? 1 : 3);
            MemBlock memBlock = new MemBlock(lenFieldLen + 1 + m_aData.Length);
            memBlock.Data[0] = m_nTagId;
            if (lenFieldLen == 1)
            {
                memBlock.Data[1] = (byte)m_aData.Length;
            }
            else
            {
                // 130 is 0x82: the high bit marks the long form and the low nibble 2 counts the
                // length bytes, as GetLenFieldLen reads them.
                memBlock.Data[1] = 130;
                memBlock.Data[2] = (byte)((m_aData.Length & 0xFF00) >> 8);
                memBlock.Data[3] = (byte)(m_aData.Length & 0xFF);
            }
            Array.Copy(m_aData, 0, memBlock.Data, lenFieldLen + 1, m_aData.Length);
            return memBlock;
        }
        public TlvObj GetTlvObj(byte p_nTagId, int p_nIdxObj)
        {
            return GetTlvObj(Data, p_nTagId, p_nIdxObj);
        }
        /// <summary>
        /// Walks the records in order, jumping 1 + length-field size + value length each time;
        /// p_nIdxObj counts matches to skip, and null means the list ended first. Example: 5A 02 11
        /// 22 5A 01 33 with tag 0x5A and index 1 skips the record at 0, moves to offset 4 and
        /// returns value 33.
        /// </summary>
        public static TlvObj GetTlvObj(byte[] p_aTlvList, byte p_nTagId, int p_nIdxObj)
        {
            bool flag = false;
            int i = 0;
            while (i < p_aTlvList.Length && !flag)
            {
                byte tagId = p_aTlvList[i];
                int tagLen = GetTagLen(p_aTlvList, i + 1);
                int lenFieldLen = GetLenFieldLen(p_aTlvList, i + 1);
                if (tagId == p_nTagId)
                {
                    if (p_nIdxObj == 0)
                    {
                        TlvObj tlvObj = new TlvObj();
                        tlvObj.m_nTagId = tagId;
                        tlvObj.m_aData = new byte[tagLen];
                        // The value begins after the tag byte and the whole length field.
                        Array.Copy(p_aTlvList, i + 1 + GetLenFieldLen(p_aTlvList, i + 1), tlvObj.m_aData, 0, tagLen);
                        return tlvObj;
                    }
                    p_nIdxObj--;
                }
                i += 1 + lenFieldLen + tagLen;
            }
            return null;
        }
        /// <summary>
        /// The short form is one byte with the high bit clear; otherwise the low nibble counts the
        /// length bytes that follow, so 0x81 gives 2 and 0x82 gives 3, the first byte included.
        /// </summary>
        public static int GetLenFieldLen(byte[] p_aTlvList, int p_nLenFieldIdx)
        {
            if ((p_aTlvList[p_nLenFieldIdx] & 0x80) == 0)
            {
                return 1;
            }
            return (p_aTlvList[p_nLenFieldIdx] & 0xF) + 1;
        }
        /// <summary>
        /// The short form returns the byte itself; the long form reads the following bytes
        /// big-endian, so 82 01 2C gives (0x01 &lt;&lt; 8) + 0x2C = 300.
        /// </summary>
        public static int GetTagLen(byte[] p_aTlvList, int p_nLenFieldIdx)
        {
            int lenFieldLen = GetLenFieldLen(p_aTlvList, p_nLenFieldIdx);
            var tagLen = 0;
            if (lenFieldLen == 1)
            {
                return p_aTlvList[p_nLenFieldIdx];
            }
            for (int i = 1; i < lenFieldLen; i++)
            {
                tagLen = (tagLen << 8) + p_aTlvList[p_nLenFieldIdx + i];
            }
            return tagLen;
        }
        /// <summary>
        /// Appends tag, length and value to the given block, changes it, and returns that same
        /// block. Values over 127 bytes use 0x82 and two length bytes, as GetTlvData does; others
        /// use one byte.
        /// </summary>
        public MemBlock AddTo(MemBlock p_cMemBlockToAdd)
        {
            p_cMemBlockToAdd.Add(m_nTagId);
            if (m_aData.Length > 127)
            {
                p_cMemBlockToAdd.Add((byte)130);
                p_cMemBlockToAdd.Add((byte)((Length & 0xFF00) >> 8));
                p_cMemBlockToAdd.Add((byte)(Length & 0xFF));
            }
            else
            {
                p_cMemBlockToAdd.Add((byte)Length);
            }
            p_cMemBlockToAdd.Add(m_aData);
            return p_cMemBlockToAdd;
        }
        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        public bool CheckLen(short p_nMinLen, short p_nMaxLen)
        {
            return m_aData.Length >= p_nMinLen && m_aData.Length <= p_nMaxLen;
        }
        /// <summary>
        /// Default hooks for subclasses: Check accepts anything, GetValue gives "" and GetTagId
        /// gives 0.
        /// </summary>
        public virtual bool Check()
        {
            return true;
        }
        public virtual string GetValue()
        {
            return "";
        }
        public virtual byte GetTagId()
        {
            return 0;
        }
    }
}
namespace Scard
{
    /// <summary>
    /// Reader operations: list readers, connect with a share mode and preferred protocols, exchange
    /// commands, group exchanges in a transaction, end or disconnect with a disposition, and read
    /// attributes by id.
    /// </summary>
    public interface ICard
    {
        string[] ListReaders();

        void Connect(string Reader, SHARE ShareMode, PROTOCOL PreferredProtocols);

        void Disconnect(DISCONNECT Disposition);

        APDUResponse Transmit(APDUCommand ApduCmd);

        void BeginTransaction();

        void EndTransaction(DISCONNECT Disposition);

        byte[] GetAttribute(uint AttribId);
    }

    /// <summary>
    /// What is done to the card when disconnecting or ending a transaction.
    /// </summary>
    public enum DISCONNECT
    {
        Leave = 0,
        Reset = 1,
        Unpower = 2,
        Eject = 3
    }

    public enum SHARE
    {
        Exclusive = 0x1,
        Shared = 0x2,
        Direct = 3
    }

    public enum SCOPE
    {
        User,
        Terminal,
        System
    }

    /// <summary>
    /// These values are bit flags: T0orT1 is T0 | T1 = 3, and Default is 0x80000000, written as
    /// int.MinValue because the enum is int.
    /// </summary>
    public enum PROTOCOL
    {
        Undefined = 0x0000,
        T0 = 0x0001,
        T1 = 0x0002,
        Raw = 0x00010000,
        Default = -2147483648,
        T0orT1 = 0x000000003
    }

    /// <summary>
    /// m_rgbAtr is marshalled inline as exactly 32 bytes, so the array must hold 32 bytes when the
    /// struct is marshalled.
    /// </summary>
    public struct SCard_ReaderState
    {
        public string m_szReader;
        public IntPtr m_pvUserData;
        public uint m_dwCurrentState;
        public uint m_dwEventState;
        public uint m_cbAtr;
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] m_rgbAtr;
    }

    /// <summary>
    /// Receives the reader name and the card's ATR bytes.
    /// </summary>
    public delegate void CardInsertedEventHandler(string readerName, byte[] atr);
    public delegate void CardRemovedEventHandler(string readerName);

    public struct SCard_IO_Request
    {
        public uint m_dwProtocol;
        public uint m_cbPciLength;
    }

    /// <summary>
    /// Each state is a distinct power of two, so one value can hold several at once, e.g. PRESENT |
    /// INUSE = 288.
    /// </summary>
    internal enum CARD_STATE
    {
        UNAWARE = 0,
        IGNORE = 1,
        CHANGED = 2,
        UNKNOWN = 4,
        UNAVAILABLE = 8,
        EMPTY = 16,
        PRESENT = 32,
        ATRMATCH = 64,
        EXCLUSIVE = 128,
        INUSE = 256,
        MUTE = 512,
        UNPOWERED = 1024
    }
}
namespace Costura
{
    /// <summary>
    /// Supplies bundled libraries from this assembly's resources when the runtime cannot find them.
    /// </summary>
    static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because resolve requests can arrive on several threads.
        /// </summary>
        static object nullCacheLock;
        /// <summary>
        /// Names that failed to resolve, so a repeat request returns null at once.
        /// </summary>
        static Dictionary<string, bool> nullCache;

        /// <summary>
        /// Maps lower-case assembly names, prefixed with the culture for satellites, to resource
        /// names.
        /// </summary>
        static Dictionary<string, string> assemblyNames;
        /// <summary>
        /// Nothing is added here, so symbol lookups find no entry and assemblies load without
        /// symbols.
        /// </summary>
        static Dictionary<string, string> symbolNames;

        /// <summary>
        /// 0 until Attach first runs, then 1.
        /// </summary>
        static int isAttached;

        static string CultureToString(System.Globalization.CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        /// <summary>
        /// Matches by simple name and culture, ignoring case and version, so a request for another
        /// version gets the assembly already loaded.
        /// </summary>
        static System.Reflection.Assembly ReadExistingAssembly(System.Reflection.AssemblyName name)
        {
            var currentAssemblies = AppDomain.CurrentDomain.GetAssemblies();

            foreach (var asm in currentAssemblies)
            {
                var asmName = asm.GetName();

                if (string.Equals(asmName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(CultureToString(asmName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return asm;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0.
        /// </summary>
        static void CopyTo(System.IO.Stream source, System.IO.Stream destination)
        {
            var buffer = new byte[81920];
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Resources ending in ".compressed" are fully inflated into memory and rewound so reading
        /// starts at byte 0; other names give the raw resource stream, or null if absent.
        /// </summary>
        static System.IO.Stream LoadStream(string fullName)
        {
            var thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (var compressedStream = thisAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new System.IO.Compression.DeflateStream(compressedStream, System.IO.Compression.CompressionMode.Decompress))
                {
                    var memoryStream = new System.IO.MemoryStream();
                    CopyTo(deflateStream, memoryStream);
                    memoryStream.Position = 0;

                    return memoryStream;
                }
            }

            return thisAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null when the name has no mapping.
        /// </summary>
        static System.IO.Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;

            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Uses one Read sized by Length, so the stream must return all its bytes in a single call,
        /// as a MemoryStream does.
        /// </summary>
        static byte[] ReadStream(System.IO.Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);

            return buffer;
        }

        /// <summary>
        /// Builds the lookup key as the lower-case name, prefixed with the culture for satellites,
        /// e.g. "de.newtonsoft.json"; symbols are loaded with the assembly when found.
        /// </summary>
        static System.Reflection.Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, System.Reflection.AssemblyName requestedAssemblyName)
        {
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
            }

            byte[] assemblyData;

            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream is null)
                {
                    return null;
                }

                assemblyData = ReadStream(stream);
            }

            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return System.Reflection.Assembly.Load(assemblyData, symbolData);
                }
            }

            return System.Reflection.Assembly.Load(assemblyData);
        }

        /// <summary>
        /// Checks in order: the failure cache, assemblies already loaded, then embedded resources;
        /// only a failed resource lookup is cached.
        /// </summary>
        public static System.Reflection.Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var name = new System.Reflection.AssemblyName(e.Name);
            var existingAssembly = ReadExistingAssembly(name);

            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);

            if (assembly is null)
            {
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }

                // The name is cached as failed first, so a later request for it returns null at
                // once.
                if (name.Flags.HasFlag(System.Reflection.AssemblyNameFlags.Retargetable))
                {
                    // This is needed to load retargetable assemblies
                    assembly = System.Reflection.Assembly.Load(name);
                }
            }

            return assembly;
        }

        /// <summary>
        /// Runs before the first use of the class, so the maps exist before any resolve request
        /// reaches the handler.
        /// </summary>
        static AssemblyLoader()
        {
            nullCacheLock = new object();
            nullCache = new Dictionary<string, bool>();

            assemblyNames = new Dictionary<string, string>();
            symbolNames = new Dictionary<string, string>();

            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("inifileparser", "costura.inifileparser.dll.compressed");
            assemblyNames.Add("nativeusblib", "costura.nativeusblib.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
        }

        /// <summary>
        /// Interlocked.Exchange returns the old value, so only the first caller on any thread
        /// subscribes; later calls return at once.
        /// </summary>
        public static void Attach()
        {
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}

/// <summary>
/// Holds two constants that nothing here reads.
/// </summary>
internal class ProcessedByFody
{
    internal const string FodyVersion = "6.0.0.0";

    internal const string Costura = "4.1.0.0";
}
