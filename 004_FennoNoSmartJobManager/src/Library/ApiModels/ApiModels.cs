/*
 * Models the JSON that the client exchanges with the print server, read and written through
 * Newtonsoft.Json. A Job carries its price range, its owner and two events, and the handlers of
 * its completion event can be taken off one instance and put back on another. Price remembers the
 * session user it was created under, so CheckActuality can mark it stale once another user is
 * signed in. Questions gather the fields of print scripts into Answers, and FieldConverter chooses
 * each field's subclass from its "type" value. ServerInfoModel keeps one process-wide copy of the
 * server configuration, fetched synchronously and then announced through SessionManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.Session;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public class Job
    {
        public int Id { get; set; }
        public string Etag { get; set; }
        public string Name { get; set; }
        public string QueueName { get; set; }
        public int QueueId { get; set; }
        public int PageCount { get; set; }
        public int ColorCount { get; set; }
        public int Copies { get; set; }
        /// <summary>
        /// -1 when jobs with different papers are shown together.
        /// </summary>
        public int Paper { get; set; }
        public bool? Duplex { get; set; }
        /// <summary>
        /// The attribute makes Json.NET fill this private field; the public PaperFormat wrapper is
        /// ignored by the serializer, so the raw value is what gets read and written.
        /// </summary>
        [JsonProperty("paperFormat")]
        private string _paperFormat;
        [JsonIgnore]
        public string PaperFormat => _paperFormat ?? SessionManager.LanguageController.GetTranslation("UnknownPaperTypeText");
        public Price PriceRange { get; set; }
        public bool ShowPrice => PriceRange != null && PriceRange.IsActual;
        /// <summary>
        /// For example, Min 1.5 and Max 2.25 give "1.50 - 2.25", while Min and Max both 1.5 give
        /// "1.50". A missing range gives an empty string, and the number format follows the current
        /// culture.
        /// </summary>
        public string Price => PriceRange == null ? string.Empty : PriceRange.Max > PriceRange.Min ? $"{PriceRange.Min:0.00} - {PriceRange.Max:0.00}" : $"{PriceRange.Min:0.00}";
        public UserBasicInfo Owner { get; set; }
        public object PaymentAccount { get; set; }
        [JsonIgnore]
        public List<RequiredAction> RequiredActions { get; } = new List<RequiredAction>();
        [JsonIgnore]
        public bool IsFinished { get; private set; }

        public event EventHandler JobCompleted;
        public event EventHandler JobReseted;

        /// <summary>
        /// Reset only raises the event; IsFinished and every other property stay as they were.
        /// </summary>
        public void Reset() => JobReseted?.Invoke(this, EventArgs.Empty);

        public void JobFinish()
        {
            // The flag is set before the handlers run, so they already see the job as finished.
            IsFinished = true;
            JobCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns an empty array rather than null when nobody is subscribed, so the result can
        /// always be passed to SetJobCompletedInvocationList. Until that happens, JobFinish raises
        /// the event to no one.
        /// </summary>
        public Delegate[] GetAndClearJobCompletedInvocationList()
        {
            var handlers = JobCompleted?.GetInvocationList() ?? new Delegate[0];
            JobCompleted = null;
            return handlers;
        }

        public void SetJobCompletedInvocationList(Delegate[] handlers)
        {
            // Handlers are added, never replaced, so applying the same list twice makes each
            // handler run twice. A delegate that is not an EventHandler fails the cast with
            // InvalidCastException.
            foreach (var handler in handlers)
            {
                JobCompleted += (EventHandler)handler;
            }
        }

        public enum RequiredAction
        {
            Project
        }
    }

    /// <summary>
    /// A job's price for the user it was asked for; it stops being actual once another user's
    /// session is current.
    /// </summary>
    public class Price
    {
        /// <summary>
        /// Captured when the price object is built, usually during deserialization; it is null when
        /// no session exists then.
        /// </summary>
        private readonly int? _userId = SessionManager.CurrentSession?.UserId;

        public bool IsActual { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }

        public void CheckActuality()
        {
            // The &= means a price that goes stale never becomes actual again. For example, a
            // price created for user 5 becomes false once user 7 is current, and stays false even
            // if user 5 returns. Both user ids being null still counts as a match.
            IsActual &= SessionManager.CurrentSession?.UserId == _userId;
        }
    }

    public class UserBasicInfo
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string Fullname { get; set; }
    }

    public class User : UserBasicInfo
    {
        public string Lang { get; set; }
        public List<Account> Accounts { get; set; }
        public List<AccountBalanceInfo> Balances { get; set; }
        public bool HasQuotaEnabled { get; set; }
        public bool HasCreditEnabled { get; set; }
        public UserPolicies Policies { get; set; }
    }

    public class UserPolicies
    {
        public bool ForceBW { get; set; }
        public bool ForceDuplex { get; set; }
    }

    public class UserCollection
    {
        public User[] Users { get; set; }
    }

    public class Queue
    {
        public int Id { get; set; }
        public QueueClient Client { get; set; }
    }

    public class QueueClient
    {
        public QueueInteraction Interaction { get; set; }
    }

    public class QueueInteraction
    {
        public bool Project { get; set; }
        public bool PaymentAccount { get; set; }
    }

    public class QueueResponse
    {
        public List<Queue> Queues { get; set; }
    }

    public class Project
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class ProjectsResponse
    {
        public List<Project> Projects { get; set; }
    }

    public class ProjectFavorite
    {
        public bool Favorite { get; set; }
    }

    public class Question
    {
        public object Id { get; set; }
        public QuestionType Type { get; set; }
        public List<Field> Fields { get; set; } = new List<Field>();

        public enum QuestionType
        {
            Dialog,
            CheckBox
        }
    }

    public class Questions : List<Question>
    {
        /// <summary>
        /// The value of every field that has one, by field name.
        /// </summary>
        public Answers Answers
        {
            get
            {
                // A new dictionary is built on every read, so it reflects the current field values
                // rather than a snapshot.
                var answers = new Answers();
                // Fields whose Value is null are left out, so an unanswered field has no key at
                // all.
                foreach (var answered in this.SelectMany(question => question.Fields).Where(answered => answered.Value != null))
                {
                    // Assigning through the indexer lets a later field with the same name
                    // overwrite an earlier one instead of throwing. A null Name makes Dictionary
                    // throw ArgumentNullException.
                    answers[answered.Name] = answered.Value;
                }
                return answers;
            }
        }
    }

    public class Answers : Dictionary<string, object>
    {
    }

    public class Field
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public FieldTypes Type { get; set; }
    }

    public class ListField : Field
    {
        /// <summary>
        /// The default means an item list left out of the JSON reads as empty rather than null.
        /// </summary>
        public IList<ListItem> Items { get; set; } = new List<ListItem>();
    }

    public class MultiSelectField : Field
    {
        public IEnumerable<ListItem> Items { get; set; } = new List<ListItem>();
    }

    public class ListItem
    {
        public bool Selected { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// Reads a field as the class its type needs: lists and multi-selects carry items.
    /// </summary>
    public class FieldConverter : JsonConverter
    {
        /// <summary>
        /// With CanWrite false, Json.NET never calls WriteJson and writes fields with its default
        /// logic.
        /// </summary>
        public override bool CanWrite => false;

        /// <summary>
        /// Only properties declared exactly as Field go through this converter; properties declared
        /// as a subclass are read normally.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(Field);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The whole object is loaded first so that its type can be inspected before an
            // instance is chosen.
            var json = JObject.Load(reader);
            Field field;
            // The "type" key is matched case-insensitively. A missing or null type falls through
            // to a plain Field.
            switch (json.GetValue("type", StringComparison.OrdinalIgnoreCase)?.ToObject<FieldTypes>())
            {
                case FieldTypes.List:
                // Dataset fields carry items like lists, so they are read into a ListField as
                // well.
                case FieldTypes.Dataset:
                    field = new ListField();
                    break;
                case FieldTypes.MultiSelect:
                    field = new MultiSelectField();
                    break;
                default:
                    field = new Field();
                    break;
            }
            // Populate fills the instance already chosen, so the converter is not entered again
            // for this object and the subclass's Items get filled.
            serializer.Populate(json.CreateReader(), field);
            return field;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
    }

    public class PrintMultipleJobsRequest
    {
        public List<int> JobsIds { get; set; }
        public string Owner { get; set; }
        public int? ProjectId { get; set; }
        public string Account { get; set; }
    }

    public class PrintMultipleJobsResponse
    {
        /// <summary>
        /// Starts empty, so an answer without scripts can be enumerated without a null check.
        /// </summary>
        public IEnumerable<JobScript> Scripts { get; set; } = new List<JobScript>();
        public int Count { get; set; }
    }

    public class JobScript
    {
        public int JobId { get; set; }
        public Questions FieldSets { get; set; }
    }

    public class ServerInfoModel
    {
        /// <summary>
        /// Shared by the whole process and null until the first successful call to
        /// CallUpdateServerInfo.
        /// </summary>
        public static ServerInfoModel CurrentServerInfo { get; private set; }

        public string Version { get; set; }
        public string Link { get; set; }
        public Feature Quota { get; set; }
        public Feature Credit { get; set; }
        public Feature Projects { get; set; }
        public LpmFeature Lpm { get; set; }

        /// <summary>
        /// Reads the server's configuration; throws when the server does not answer.
        /// </summary>
        public static void CallUpdateServerInfo()
        {
            // Task.Run moves the call to the thread pool before .Result blocks, which keeps a
            // caller's synchronization context out of the wait. Failures surface as
            // AggregateException. On a null reply the throw happens before the assignment, so the
            // previous configuration stays in place.
            CurrentServerInfo = Task.Run(() => ApiCallerAccessor.Caller.GetServerInfo()).Result
                ?? throw new SmartJobManagerException("The server did not send its configuration.");
        }

        public static void UpdatedCurrentServerInfo()
        {
            // The change event is raised only after a successful update; if the fetch throws,
            // listeners are not notified.
            CallUpdateServerInfo();
            SessionManager.FireServerInfoChanged();
        }
    }

    public class Feature
    {
        public bool Enabled { get; set; }
    }

    public class LpmFeature
    {
        public bool UserCreationAllowed { get; set; }
    }

    public class AccountsModel
    {
        public List<Account> Accounts { get; set; }
        public Feature Quota { get; set; }
        public Feature Credit { get; set; }
    }

    public class Account
    {
        /// <summary>
        /// "credit", "quota" or "costCenter".
        /// </summary>
        public string Type { get; set; }
        public string Reference { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Set for accounts that stop printing at their limit.
        /// </summary>
        public AccountLimits Limits { get; set; }
    }

    public class AccountLimits
    {
        public double? Price { get; set; }
        public int? Total { get; set; }
        public int? Color { get; set; }
        public int? Mono { get; set; }
        public int? Scan { get; set; }
    }

    public class AccountBalanceInfo
    {
        /// <summary>
        /// The balance is kept as an untyped object, so readers must cast it according to
        /// AccountType.
        /// </summary>
        public AccountBalanceInfo(string accountType, List<Account> accounts, object balanceInfo)
        {
            AccountType = accountType;
            Accounts = accounts;
            BalanceInfo = balanceInfo;
        }

        public string AccountType { get; }
        public List<Account> Accounts { get; }
        public object BalanceInfo { get; }
    }

    public class QuotaInfo
    {
        public IEnumerable<Quota> Quotas { get; set; }
    }

    public class Quota
    {
        public int QuotaGroupId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// "total", "mono", "color", "scan" or "cost".
        /// </summary>
        public string Counter { get; set; }
        public double CounterLimit { get; set; }
        public double TotalBoost { get; set; }
        public double CounterValue { get; set; }
        /// <summary>
        /// The period the counter covers: PeriodLength of "second", "minute", "hour", "day" or
        /// "month"; a sliding period covers the last PeriodLength days.
        /// </summary>
        public string PeriodUnit { get; set; }
        public int PeriodLength { get; set; }
        public bool Sliding { get; set; }
    }

    public class CreditInfo
    {
        public CreditBalance Balance { get; set; }
    }

    public class CreditBalance
    {
        public double Amount { get; set; }
    }

    public class CreditPaymentSession : CreditInfo
    {
    }

    public class CreatePaymentSessionRequest
    {
        public string ClientId { get; set; }
        public string Username { get; set; }
    }

    public class AuthInfo
    {
        public LoginInfoType Type { get; set; }
        public string User { get; set; }
        public string Pwd { get; set; }
        public string Pin { get; set; }
        public string Card { get; set; }
    }

    public class ErrorResponse
    {
        public string Message { get; set; }
    }

    public class JobResponse
    {
        public List<Job> Jobs { get; set; }
    }

    public class UserPriceList
    {
        /// <summary>
        /// Json.NET matches these lower-case names against the JSON keys case-insensitively, so
        /// they bind without attributes.
        /// </summary>
        public List<double> counterPrice { get; set; }
        public int version { get; set; }
    }
}
