using System.Windows.Controls;

namespace driverPackageControlCenter.UserControlls
{
    /// <summary>
    /// Account list area of the authenticator reader page; the page places it and sets nothing on it.
    /// </summary>
    public class UserControlAuthenticatorAccountList : UserControl
    {
    }
}
