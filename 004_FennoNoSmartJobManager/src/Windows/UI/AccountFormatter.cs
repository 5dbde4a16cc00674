/*
 * Turns account limits, a job's page counts and price range, and quota counters into display text,
 * using format strings and unit words passed in once at construction, and decides whether an
 * account or quota limit stops a job. Prices are written through FormatPrice and compared against
 * JobPrice, the larger end of the job's price range. Where there is no job, the checks assume the
 * smallest possible need: one page, or a price of 0.01. Every method reads only its arguments and
 * the fields, so one instance can serve any number of calls.
 */
using System.Collections.Generic;
using FennoNo.SmartJobManager.Library.ApiModels;

namespace FennoNo.SmartJobManager.Windows.UI;

/// <summary>
/// Writes account balances, limits and quota counters as text with the given formats, and tells
/// whether a job fits an account's limits.
/// </summary>
public class AccountFormatter
{
    /// <summary>
    /// Format strings passed to string.Format with the value as argument {0}.
    /// </summary>
    private readonly string _totalLimit, _monoLimit, _colorLimit, _scanLimit, _creditSpentFormat, _quotaSpentFormat;
    /// <summary>
    /// Counter names returned as they are; _quotaCostBalance is also written before the price in
    /// GetQuota.
    /// </summary>
    private readonly string _totalPageName, _monoPageName, _colorPageName, _quotaCostBalance, _scanPageName;
    /// <summary>
    /// _accountBalance takes the formatted price as {0}; _accountBalanceExternal is returned
    /// unformatted.
    /// </summary>
    private readonly string _accountBalance, _accountBalanceExternal;
    private readonly Dictionary<string, (string One, string Many)> _periodUnits;
    private readonly string _costDescription, _pagesDescription, _xDaysCostDescription, _xDaysPagesDescription;

    public AccountFormatter(string totalLimit, string monoLimit, string colorLimit, string scanLimit, string creditSpentFormat, string quotaSpentFormat,
        string totalPageName, string monoPageName, string colorPageName, string quotaCostBalance, string scanPageName, string accountBalance, string accountBalanceExternal,
        string second, string seconds, string minute, string minutes, string hour, string hours, string day, string days, string month, string months,
        string costDescription, string pagesDescription, string xDaysCostDescription, string xDaysPagesDescription)
    {
        (_totalLimit, _monoLimit, _colorLimit, _scanLimit, _creditSpentFormat, _quotaSpentFormat) = (totalLimit, monoLimit, colorLimit, scanLimit, creditSpentFormat, quotaSpentFormat);
        (_totalPageName, _monoPageName, _colorPageName, _quotaCostBalance, _scanPageName) = (totalPageName, monoPageName, colorPageName, quotaCostBalance, scanPageName);
        (_accountBalance, _accountBalanceExternal) = (accountBalance, accountBalanceExternal);
        // Keys must match Quota.PeriodUnit exactly, since the default comparer is case-sensitive;
        // each value holds the singular and plural word.
        _periodUnits = new Dictionary<string, (string, string)>
        {
            ["second"] = (second, seconds),
            ["minute"] = (minute, minutes),
            ["hour"] = (hour, hours),
            ["day"] = (day, days),
            ["month"] = (month, months)
        };
        (_costDescription, _pagesDescription, _xDaysCostDescription, _xDaysPagesDescription) = (costDescription, pagesDescription, xDaysCostDescription, xDaysPagesDescription);
    }

    /// <summary>
    /// An account without limits keeps its balance with the payment provider.
    /// </summary>
    public string GetCredit(Account account, Job job)
    {
        // Null limits and a null price are both treated as a balance kept outside this program.
        if (account.Limits?.Price == null)
        {
            return _accountBalanceExternal;
        }

        var balance = string.Format(_accountBalance, FormatPrice(account.Limits.Price.Value));
        // E.g. a balance of 12.5 and a job range of 1.2 to 3 give the balance text "12.50", then
        // ", ", then the spent text with "3.00".
        return job?.PriceRange == null ? balance : $"{balance}, {string.Format(_creditSpentFormat, FormatPrice(JobPrice(job)))}";
    }

    /// <summary>
    /// Without a job price the need is 0.01, so only a balance below one cent counts as reached;
    /// with a range of 3 to 6 and a balance of 5.00, 5 &lt; 6 gives true.
    /// </summary>
    public bool IsCreditLimitReached(Account account, Job job) =>
        account.Limits?.Price != null && account.Limits.Price.Value < (job?.PriceRange == null ? 0.01 : JobPrice(job));

    /// <summary>
    /// The limits the account has, in the order total, mono, colour, scan, cost.
    /// </summary>
    public string GetQuota(Account account, Job job)
    {
        var limits = account.Limits;
        if (limits == null)
        {
            return string.Empty;
        }

        var parts = new List<string>();
        // Each limit is added only when set, so missing ones leave no empty part in the joined
        // text.
        if (limits.Total != null) parts.Add(string.Format(_totalLimit, limits.Total));
        if (limits.Mono != null) parts.Add(string.Format(_monoLimit, limits.Mono));
        if (limits.Color != null) parts.Add(string.Format(_colorLimit, limits.Color));
        if (limits.Scan != null) parts.Add(string.Format(_scanLimit, limits.Scan));
        if (limits.Price != null) parts.Add($"{_quotaCostBalance} {FormatPrice(limits.Price.Value)}");
        // E.g. 10 pages and 2 copies give 20 in the spent text.
        if (job != null) parts.Add(string.Format(_quotaSpentFormat, job.PageCount * job.Copies));
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Without a job, a limit is reached once nothing is left of it.
    /// </summary>
    public bool IsQuotaLimitReached(Account account, Job job)
    {
        var limits = account.Limits;
        if (limits == null)
        {
            return false;
        }

        // E.g. 10 pages with 3 in colour and 2 copies need 20 pages, 6 colour and 14 mono.
        var pages = job == null ? 1 : job.PageCount * job.Copies;
        var colorPages = job == null ? 1 : job.ColorCount * job.Copies;
        // && binds tighter than ||, so each line is one test; a limit that is null never counts,
        // since a lifted comparison with null is false. With a colour limit of 5 and the job
        // above, 5 < 6 makes it reached.
        return limits.Total < pages
               || limits.Color < colorPages && colorPages > 0
               || limits.Mono < pages - colorPages && pages - colorPages > 0
               || limits.Price < (job?.PriceRange == null ? 0.01 : JobPrice(job));
    }

    /// <summary>
    /// Only accounts with limits stop printing at them.
    /// </summary>
    public bool IsPrintDisabledWhenQuotaLimitReached(Account account) => account.Limits != null;

    public string GetCreditName(Account account) => account.Name;

    public string GetCreditBalance(CreditInfo creditInfo) => string.Format(_accountBalance, FormatPrice(creditInfo.Balance.Amount));

    public string GetQuotaCounterName(Quota quota)
    {
        switch (quota.Counter)
        {
            case "mono": return _monoPageName;
            case "color": return _colorPageName;
            case "scan": return _scanPageName;
            case "cost": return _quotaCostBalance;
            default: return _totalPageName;
        }
    }

    /// <summary>
    /// What is left of the counter, of its limit with boosts, e.g. "40 / 100".
    /// </summary>
    public string GetQuotaBalance(Quota quota)
    {
        // Boosts raise the limit; e.g. a limit of 80, a boost of 20 and 60 used give 40 left of
        // 100.
        var limit = quota.CounterLimit + quota.TotalBoost;
        return quota.Counter == "cost"
            ? $"{FormatPrice(limit - quota.CounterValue)} / {FormatPrice(limit)}"
            : $"{limit - quota.CounterValue:0.##} / {limit:0.##}";
    }

    /// <summary>
    /// The period the counter covers, e.g. "Pages per 2 months" or "Cost in the last 30 days".
    /// </summary>
    public string GetQuotaTooltip(Quota quota)
    {
        var isCost = quota.Counter == "cost";
        if (quota.Sliding)
        {
            return string.Format(isCost ? _xDaysCostDescription : _xDaysPagesDescription, quota.PeriodLength);
        }

        // An unknown or missing unit gives no tooltip at all.
        if (quota.PeriodUnit == null || !_periodUnits.TryGetValue(quota.PeriodUnit, out var unit))
        {
            return null;
        }

        // A length of 1 uses the singular word alone; 2 gives "2" and the plural word.
        var period = quota.PeriodLength == 1 ? unit.One : $"{quota.PeriodLength} {unit.Many}";
        return string.Format(isCost ? _costDescription : _pagesDescription, period);
    }

    /// <summary>
    /// The upper end of the range, or Min when Max is not above it.
    /// </summary>
    private static double JobPrice(Job job) => job.PriceRange.Max > job.PriceRange.Min ? job.PriceRange.Max : job.PriceRange.Min;

    /// <summary>
    /// Two decimals with the current culture's separator, e.g. 3 becomes "3.00".
    /// </summary>
    private static string FormatPrice(double price) => price.ToString("0.00");
}
