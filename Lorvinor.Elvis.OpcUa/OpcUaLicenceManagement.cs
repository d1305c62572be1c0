using Lorvinor.Elvis.CustomBehaviour;

namespace Lorvinor.Elvis.OpcUa
{
    /// <summary>
    /// Controls the licencing for the Opc server driver.
    /// </summary>
    public static class OpcUaLicenceManagement
    {
        /// <summary>
        /// Intentionally empty; there is nothing to activate.
        /// </summary>
        public static void ActivateLicenceKey()
        {
        }
    }
}
