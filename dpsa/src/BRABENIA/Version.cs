using System;
using System.Linq;

namespace BRABENIA
{
    public class Version
    {
        private bool _isSet;
        public bool IsSet { get { return _isSet; } }
        public int[] _version = new int[4];
        public Version() { _isSet = false; }
        public Version(string versionStr) {
            if (versionStr == "" || versionStr == null)
            {
                return;
            }
            char[] delimiterChars = { '.' };
            string[] vs = versionStr.Split(delimiterChars);
            for (int i = 0; i < Math.Min(vs.Length, _version.Length); i++)
            {
                // Convert.ToInt32 throws FormatException on a part that isn't a number, such as
                // "2a" in "1.2a", so construction fails instead of producing a partly set version.
                _version[i] = Convert.ToInt32(vs[i]);
            }
            _isSet = true;
        }

        public static Version ObjFromString(string versionStr) {
            return new Version(versionStr);
        }

        /// <summary>
        /// Compares numerically rather than as text: 1.10 against 1.9 stops at the second part,
        /// where 10 &gt; 9, so the result is true. Fully equal versions give false.
        /// </summary>
        public static bool operator >(Version a, Version b)
        {
            for (int i = 0; i < a._version.Length; i++)
            {
                if (a._version[i] > b._version[i])
                {
                    return true;
                }
                if (a._version[i] < b._version[i])
                {
                    return false;
                }
            }
            return false;
        }

        public static bool operator <(Version a, Version b)
        {
            for (int i = 0; i < a._version.Length; i++)
            {
                if (a._version[i] < b._version[i])
                {
                    return true;
                }
                if (a._version[i] > b._version[i])
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Two nulls are equal and one null is unequal to any version; otherwise all four parts
        /// must match.
        /// </summary>
        public static bool operator ==(Version a, Version b)
        {
            if (a is null || b is null)
            {
                return a is null && b is null;
            }

            for (int i = 0; i < a._version.Length; i++)
            {
                if (a._version[i] != b._version[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static bool operator !=(Version a, Version b)
        {
            return !(a == b);
        }

        public static bool operator <=(Version a, Version b)
        {
            return a == b || a < b;
        }

        public static bool operator >=(Version a, Version b)
        {
            return a == b || a > b;
        }

        public string GetAsString(int digi)
        {
            string ret = "";
            if (digi < 1 || digi > _version.Length)
            {
                throw new ArgumentOutOfRangeException();
            }
            for (int i = 0; i < digi; i++)
            {
                if (ret != "")
                {
                    ret += ".";
                }
                ret += _version[i].ToString();
            }
            return ret;
        }
    }
}
