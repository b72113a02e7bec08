/*
 * Declares an empty internal class with only a parameterless constructor.
 */
namespace BRABENIA
{
    class ManagementObjectSearcher
    {
        public ManagementObjectSearcher()
        {
        }
    }
}
