/*
 * Message carrying one import status, set at construction and changeable afterwards.
 */
namespace Paprika.Misc
{
    public class ImportMessage
    {
        public ImportStatus Status
        {
            get;
            set;
        }

        public ImportMessage(ImportStatus status)
        {
            Status = status;
        }
    }
}
