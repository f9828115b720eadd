// The reset-for-sale request and check as ServiceInterface and the executors name them. Their
// members and the reset logic come with issue "Reset for sale".
namespace MelsaRa.SafeErase.Function.ResetForSale;

public class ResetForSaleRequest
{
}

public class ResetForSaleCheck
{
}
