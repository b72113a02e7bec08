using System;

namespace BRABENIA {
    public class Version {
        private bool _isSet = false;
        public bool IsSet {  get { return _isSet; } }

        public int[] _version = new int[4];

        public Version(string versionStr) {
            if ((versionStr == "") || (versionStr == null)) {
                return;
            }
            char[] separators = { '.' };
            string[] parts = versionStr.Split(separators);
            for (int i = 0; i < Math.Min(parts.Length, _version.Length); i++) {
                // Convert.ToInt32 throws FormatException for a non-numeric part. Parts past the
                // fourth are ignored, so "1.2.3.4.5" keeps only 1, 2, 3 and 4.
                _version[i] = Convert.ToInt32(parts[i]);
            }
            _isSet = true;
        }

        public Version() {
            _isSet= false;
        }

        public static Version ObjFromString(string versionStr) {
            return new Version(versionStr);
        }

        public static bool operator >(Version a, Version b) {
            for (int i = 0; i < a._version.Length; i++) {
                if (a._version[i] > b._version[i]) {
                    return true;
                }
                else if (a._version[i] < b._version[i]) {
                    return false;
                }
            }
            // All four parts are equal at this point, which counts as not greater.
            return false;
        }

        public static bool operator <(Version a, Version b) {
            for (int i = 0; i < a._version.Length; i++) {
                if (a._version[i] < b._version[i]) {
                    return true;
                }
                else if (a._version[i] > b._version[i]) {
                    return false;
                }
            }
            return false;
        }

        public static bool operator ==(Version a, Version b) {
            // With a null side the result is true only when both are null, so == null and
            // != null test for a missing version.
            if ((Object)a == null || (Object)b == null) {
                return (Object)a == (Object)b;
            }
            for (int i = 0; i < a._version.Length; i++) {
                if (a._version[i] != b._version[i]) {
                    return false;
                }
            }
            return true;
        }

        public static bool operator !=(Version a, Version b) {
            return !(a == b);
        }

        public static bool operator <=(Version a, Version b) {
            return (a == b) || (a < b);
        }

        public static bool operator >=(Version a, Version b) {
            return (a == b) || (a > b);
        }

        public string GetAsString() {
            return GetAsString(_version.Length);
        }

        public string GetAsString(int digi) {
            string res = "";
            // For example, parts 5, 1, 2, 7 with digi 3 give "5.1.2". digi must be from 1 to 4.
            if ((digi < 1) || (digi > _version.Length)) {
                throw new ArgumentOutOfRangeException();
            }
            for (int i = 0; i < digi; i++) {
                if (res != "") {
                    res += ".";
                }
                res += _version[i].ToString();
            }
            return res;
        }
    }
}
