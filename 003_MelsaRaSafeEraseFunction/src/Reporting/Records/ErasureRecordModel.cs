// The erasure-record model as ServiceInterface and the executors name it. Only the types; their
// members, the record store and its logic come with issue "Erasure records".
namespace MelsaRa.SafeErase.Function.Reporting.Records;

public class ErasureRecordStart
{
}

public class ErasureRecordEnd
{
}

public class ErasureRecordResult
{
}

public class ErasureRecordChainReport
{
}
