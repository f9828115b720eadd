// The signing state of the erasure records as ServiceInterface and the executors name it. Its
// members and the signing logic come with issue "Erasure records".
namespace MelsaRa.SafeErase.Function.Reporting.Records.Signing;

public class RecordSigningStatus
{
}
