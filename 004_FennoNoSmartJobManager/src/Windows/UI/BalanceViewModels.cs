/*
 * View models for the balance list: the credit entry adds nothing to BalanceViewModel, and a quota
 * entry also holds the counter entries given at construction.
 */
using System.Collections.Generic;

namespace FennoNo.SmartJobManager.Windows.UI;

public class CreditBalanceViewModel : BalanceViewModel
{
    public CreditBalanceViewModel(string name, string balance, string tooltip, bool isBalancePositive) : base(name, balance, tooltip, isBalancePositive)
    {
    }
}

/// <summary>
/// A quota group; its counters hold the balances.
/// </summary>
public class QuotaBalanceViewModel : BalanceViewModel
{
    public QuotaBalanceViewModel(string name, string balance, string tooltip, bool isBalancePositive, List<BalanceViewModel> counters) : base(name, balance, tooltip, isBalancePositive)
    {
        Counters = counters;
    }

    /// <summary>
    /// Holds the list passed in, not a copy.
    /// </summary>
    public List<BalanceViewModel> Counters { get; }
}
