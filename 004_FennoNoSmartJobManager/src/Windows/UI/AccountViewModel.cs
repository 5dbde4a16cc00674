/*
 * Immutable display data for one selectable account as produced by
 * AccountConvertor.ConvertAccount. IsLimitReached tells the UI whether the limit has been reached.
 */
namespace FennoNo.SmartJobManager.Windows.UI;

public class AccountViewModel
{
    public AccountViewModel(string reference, string name, string balance, string type, bool isLimitReached)
    {
        Reference = reference;
        Name = name;
        Balance = balance;
        Type = type;
        IsLimitReached = isLimitReached;
    }

    public string Reference { get; }
    public string Name { get; }
    public string Balance { get; }
    public string Type { get; }

    public bool IsLimitReached { get; }
}
