/*
 * Turns account and balance data into display view models with localized text. The constructor
 * reads every needed resource string once and hands them to one AccountFormatter. The texts
 * therefore come from the culture current at construction, so an instance built before a culture
 * change keeps the old language. The account and balance conversions choose their formatting by
 * the account type string and throw ArgumentException for types they do not know.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Windows.Properties;

namespace FennoNo.SmartJobManager.Windows.UI;

/// <summary>
/// Returns localized information about account balance formatted to string.
/// </summary>
public class AccountConvertor
{
    private readonly AccountFormatter _accountFormatter;

    public AccountConvertor()
    {
             _accountFormatter =  new AccountFormatter(
                totalLimit: Resources.TotalLimit,
                monoLimit: Resources.MonoLimit,
                colorLimit: Resources.ColorLimit,
                scanLimit: Resources.ScanLimit,
                creditSpentFormat: Resources.CreditSpent,
                quotaSpentFormat: Resources.QuotaSpent,
                totalPageName: Resources.TotalPagesName,
                monoPageName: Resources.MonoPagesName,
                colorPageName: Resources.ColorPagesName,
                quotaCostBalance: Resources.QuotaCostBalance,
                scanPageName: Resources.ScanPagesName,
                accountBalance: Resources.CreditBalance,
                accountBalanceExternal: Resources.CreditBalanceExternal,
                second: Resources.Second,
                seconds: Resources.Seconds,
                minute: Resources.Minute,
                minutes: Resources.Minutes,
                hour: Resources.Hour,
                hours: Resources.Hours,
                day: Resources.Day,
                days: Resources.Days,
                month: Resources.Month,
                months: Resources.Months,
                costDescription: Resources.CostQuotaDescription,
                pagesDescription: Resources.PagesQuotaDescription,
                xDaysCostDescription: Resources.LastXDaysCostQuotaDescription,
                xDaysPagesDescription: Resources.LastXDaysPagesQuotaDescription
            );
    }

    /// <summary>
    /// Quota and costCenter accounts are handled identically. The job, when given, is passed on to
    /// the formatter's balance and limit checks.
    /// </summary>
    public AccountViewModel ConvertAccount(Account account, Job job = null)
    {
        switch (account.Type)
        {
                case "credit":
                    return new AccountViewModel(
                        reference: account.Reference,
                        name: account.Name,
                        balance: _accountFormatter.GetCredit(account, job),
                        type: account.Type,
                        isLimitReached: _accountFormatter.IsCreditLimitReached(account, job));

                case "quota":
                    return new AccountViewModel(
                        reference: account.Reference,
                        name: account.Name,
                        balance: _accountFormatter.GetQuota(account, job),
                        type: account.Type,
                        isLimitReached: _accountFormatter.IsQuotaLimitReached(account, job) && _accountFormatter.IsPrintDisabledWhenQuotaLimitReached(account));

                case "costCenter":
                    return new AccountViewModel(
                        reference: account.Reference,
                        name: account.Name,
                        balance: _accountFormatter.GetQuota(account, job),
                        type: account.Type,
                        isLimitReached: _accountFormatter.IsQuotaLimitReached(account, job) && _accountFormatter.IsPrintDisabledWhenQuotaLimitReached(account));

            default:
                throw new ArgumentException("Value " + account.Type + " is not supported.", nameof(account.Type));
        }
    }

    /// <summary>
    /// This is an iterator, so nothing runs, and none of the exceptions below are thrown, until the
    /// result is enumerated.
    /// </summary>
    public IEnumerable<BalanceViewModel> ConvertBalance(AccountBalanceInfo accountBalanceInfo)
    {
        switch (accountBalanceInfo.AccountType)
        {
                case "credit":
                    // A credit entry must carry CreditInfo and exactly one account, otherwise the
                    // cast or Single throws. A zero balance is not treated as positive.
                    CreditInfo creditInfo = (CreditInfo) accountBalanceInfo.BalanceInfo;
                    yield return new CreditBalanceViewModel(name: _accountFormatter.GetCreditName(accountBalanceInfo.Accounts.Single()),
                        balance: _accountFormatter.GetCreditBalance(creditInfo),
                        tooltip: null,
                        isBalancePositive: creditInfo.Balance.Amount > 0);
                    yield break;
                case "quota":
                    QuotaInfo quotaInfo = (QuotaInfo) accountBalanceInfo.BalanceInfo;
                    // GroupBy keeps groups in the order of each group's first quota. Each group
                    // becomes one entry named after its first quota, and each quota in it becomes
                    // a counter.
                    IEnumerable<IGrouping<int, Quota>> quotaGroups = quotaInfo.Quotas.GroupBy(quota => quota.QuotaGroupId);

                    foreach (IGrouping<int, Quota> quotaGroup in quotaGroups)
                    {
                        string name = quotaGroup.First().Name;
                        List<BalanceViewModel> quotas = quotaGroup.Select(ConvertQuota).ToList();
                        yield return new QuotaBalanceViewModel(name: name,
                            balance: null,
                            tooltip: null,
                            isBalancePositive: false,
                            counters: quotas);
                    }
                    yield break;
                default:
                    throw new ArgumentException("Value " + accountBalanceInfo.AccountType + " is not supported.", nameof(accountBalanceInfo.AccountType));
        }
    }

    /// <summary>
    /// A counter is positive while the limit plus boosts exceeds usage. With a limit of 100, a
    /// boost of 20 and 120 used, 100 + 20 - 120 = 0, so it is not positive.
    /// </summary>
    private BalanceViewModel ConvertQuota(Quota quota)
    {
        return new BalanceViewModel(name: _accountFormatter.GetQuotaCounterName(quota),
            balance: _accountFormatter.GetQuotaBalance(quota),
            tooltip: _accountFormatter.GetQuotaTooltip(quota),
            quota.CounterLimit + quota.TotalBoost - quota.CounterValue > 0);
    }
}
