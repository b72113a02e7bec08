using System;

namespace BRABENIA
{
    // decodes classical version number string like "2.1.5.0" in store and
    // provides methods to compare version numbers to each other
    public class Version
    {
        private bool _isSet;
        public bool IsSet
        {
            get { return _isSet; }
        }

        // max. 4 numbers are used
        // initialised with 0
        // decode string always with 4 numbers, if fewer only the defined numbers are stored and tested
        public int[] _version = new int[4];

        public Version(string versionStr)
        {
            if (versionStr == "" || versionStr == null)
                return;
            char[] delimiters = new char[] { '.' };
            string[] splitted = versionStr.Split(delimiters);
            for (int i = 0; i < Math.Min(splitted.Length, _version.Length); i++)
            {
                _version[i] = System.Convert.ToInt32(splitted[i]);
            }
            _isSet = true;
        }

        public Version()
        {
            _isSet = false;
        }

        public static Version ObjFromString(string versionStr)
        {
            return new Version(versionStr);
        }

        public static bool operator >(Version a, Version b)
        {
            for (int i = 0; i < a._version.Length; i++)
            {
                if (a._version[i] > b._version[i])
                {
                    return true;
                }
                else if (a._version[i] < b._version[i])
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
                else if (a._version[i] > b._version[i])
                {
                    return false;
                }
            }
            return false;
        }

        // operator overloads must be symmetric: a == b; b == a):
        //  implementation requires start conditions
        //  equal and not null => false!
        public static bool operator ==(Version a, Version b)
        {
            // check for null on either side.
            if (Object.ReferenceEquals(a, null) || Object.ReferenceEquals(b, null)) return false;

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
            return (a == b || a < b);
        }
        public static bool operator >=(Version a, Version b)
        {
            return (a == b || a > b);
        }

        // convert stored version into a string representation digits: n/a (0), 1, 2, 3, 4
        public string GetAsString(int digi)
        {
            string retStr = "";
            if (digi < 1 || digi > _version.Length)
            {
                throw new ArgumentOutOfRangeException();
            }
            for (int i = 0; i < digi; i++)
            {
                if (retStr != "")
                {
                    retStr = retStr + ".";
                }
                retStr = retStr + _version[i].ToString();
            }
            return retStr;
        }
    }
}
