/*
 * Empty message type broadcast after a verified purchase has been saved and the full version
 * enabled.
 */
namespace Paprika.Billing
{
    public class PurchaseCompleted
    {
        public PurchaseCompleted()
        {

        }
    }
}
