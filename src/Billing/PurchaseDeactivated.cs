/*
 * Empty message type broadcast after the stored purchase is cleared and the app drops back to the
 * limited version.
 */
namespace Paprika.Billing
{
    public class PurchaseDeactivated
    {
        public PurchaseDeactivated()
        {

        }
    }
}
