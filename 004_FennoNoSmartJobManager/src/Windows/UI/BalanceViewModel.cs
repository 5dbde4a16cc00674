/*
 * Immutable display row for a balance counter. AccountConvertor yields these, setting
 * IsBalancePositive from the remaining amount or the quota headroom.
 */
namespace FennoNo.SmartJobManager.Windows.UI;

public class BalanceViewModel
{
    public BalanceViewModel(string name, string balance, string tooltip, bool isBalancePositive)
    {
        Name = name;
        Balance = balance;
        Tooltip = tooltip;
        IsBalancePositive = isBalancePositive;
    }

    public string Name { get; }
    public string Balance { get; }
    public string Tooltip { get; }

    public bool IsBalancePositive { get; }
}
