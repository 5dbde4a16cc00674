/*
 * Print outcomes for PrintResponse; member order fixes their numeric values.
 */
namespace FennoNo.SmartJobManager.Windows.External
{
	public enum PrintResult
	{
		Printed,
		Color,
		Simplex,
		Quota,
		Credit,
		CreditAndQuota,
		OfflinePrinting,
		Deleted,
		NoInformation
	}

	public enum AccountingMode
	{
		Always,
		Restricted,
		OnlyOnline
	}
}
