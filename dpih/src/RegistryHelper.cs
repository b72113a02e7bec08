/*
 * Lists and sets the access rights of the smart card readers key under HKEY_LOCAL_MACHINE. All
 * output goes through LogLineDelegate, so a caller that wants the listing or error details must
 * assign it first. The listing opens the key in the 64-bit view and logs its values, subkey names
 * and access rules. The setter writes a security object granting the built-in Users group read
 * access. Both methods log exceptions instead of rethrowing; only the setter's result tells
 * whether it worked.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Permissions;


namespace BRABENIA
{

    public class RegistryHelper
    {
        /// <summary>
        /// Receives each formatted line; the lines carry their own leading spaces for indentation.
        /// </summary>
        public delegate void OnLogLineDelegate(string logLine);
        public OnLogLineDelegate LogLineDelegate
        {
            get;
            set;
        }

        private readonly string CalaisReadersRegistryPath = @"SOFTWARE\Microsoft\Cryptography\Calais\Readers";

        private void log(string line)
        {
            // With no delegate assigned, lines are dropped silently.
            LogLineDelegate?.Invoke(line);
        }

        public bool LogCalaisReadersRegHiveAccessRights()
        {
            log("listing reg rights:");
            try
            {
                // OpenSubKey returns null for a missing key; then only the header line is logged
                // and the method still returns true.
                using (RegistryKey readersRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(CalaisReadersRegistryPath))
                {
                    if (readersRegistryKey != null)
                    {
                        log(" values:");
                        foreach (var valueName in readersRegistryKey.GetValueNames())
                        {
                            var value = readersRegistryKey.GetValue(valueName);
                            log(string.Format("  - {0} = {1}", valueName, value));
                        }
                        log(" sub_keys:");
                        foreach (var subKeyName in readersRegistryKey.GetSubKeyNames())
                        {
                            log("  - " + subKeyName);
                        }
                        log(" acl:");
                        // Both explicit and inherited rules are included, with identities
                        // translated to account names; a SID that cannot be translated throws,
                        // which the general catch logs.
                        AuthorizationRuleCollection accessRuleCollection = readersRegistryKey.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount));
                        foreach (RegistryAccessRule rar in accessRuleCollection)
                        {
                            log("  # " + rar.IdentityReference.ToString());
                            log("  - access_control_type = " + rar.AccessControlType.ToString());
                            log("  - registry_right =      " + rar.RegistryRights.ToString());
                            log("  - inheritance_flag =    " + rar.InheritanceFlags.ToString());
                            log("  - propagation_flags =   " + rar.PropagationFlags.ToString());
                            log("  - is_inherited =        " + rar.IsInherited.ToString());
                        }
                    }
                }
            }
            catch (Win32Exception exp)
            {
                // ErrorCode holds the HRESULT form, NativeErrorCode the Win32 error number.
                log("Win32Exception: " + exp.Message);
                log("errorCode: " + exp.ErrorCode.ToString());
                log("native errorCode: " + exp.NativeErrorCode.ToString());
                log("source: " + exp.Source);
                Exception baseException = exp.GetBaseException();
                log("baseException: " + baseException.Message);
            }
            catch (Exception exp)
            {
                log(" exception: " + exp.Message);
            }

            // The result does not reflect failures; the log is the only record of them.
            return true;
        }

        public bool SetCalaisReadersRegHiveAccessRights()
        {
            bool retVal = false;
            try
            {
                log("Setting registry rights for smart card reader - start");

                // #### access for HKEY_LOCAL_MACHINE
                var sec = new RegistrySecurity();

                // Define the access rule  (read access to this reg branch / the users)
                SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                // ContainerInherit with ObjectInherit and PropagationFlags.None makes the read
                // right flow to all subkeys and values below the key.
                var registryKeyAccessRule = new RegistryAccessRule(
                    users,
                    RegistryRights.ReadKey,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow);

                // The security object starts empty, so the rules it holds are this one rule, not
                // the key's current explicit rules.
                sec.AddAccessRule(registryKeyAccessRule);

                // Not protected, so rules inherited from the parent key keep applying alongside
                // the new rule; the second argument only matters when protection is on.
                sec.SetAccessRuleProtection(false, true);

                // Set the new settings
                using (RegistryKey readersRegistryKey = Registry.LocalMachine.OpenSubKey(CalaisReadersRegistryPath, true))
                {
                    // If the key does not exist, readersRegistryKey is null, the call throws, the
                    // general catch logs it and false is returned. The key is opened through the
                    // process's default view, whereas the listing uses the 64-bit view.
                    readersRegistryKey.SetAccessControl(sec);
                }
                // Only reached when SetAccessControl returned without throwing.
                retVal = true;

            }
            catch (Win32Exception exp)
            {
                log("Win32Exception: " + exp.Message);
                log("errorCode: " + exp.ErrorCode.ToString());
                log("native errorCode: " + exp.NativeErrorCode.ToString());
                log("source: " + exp.Source);
                Exception baseException = exp.GetBaseException();
                log("baseException: " + baseException.Message);
            }
            catch (Exception exp)
            {
                log(" exception: " + exp.Message);
            }
            log(string.Format(" success: {0}", retVal));
            log("Setting registry rights for smart card reader - stop");

            return retVal;
        }

    };

}
