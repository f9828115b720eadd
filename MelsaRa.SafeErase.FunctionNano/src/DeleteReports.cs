/*
 * Deletes the given reports through the shared task; gives false when the task instance is null.
 */
namespace MelsaRa.SafeErase.FunctionNano
{
    public class DeleteReports : NavigationBase
    {
        public static bool DeleteReportsList(XmlReportLite toDelete)
        {
            return DeleteReportsTask.Instance?.DeleteReportList(toDelete) ?? false;
        }
    }
}
