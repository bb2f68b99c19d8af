using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// What the fines system (InTouch) reads and sends: fines owing, fine types, locations, and
    /// payments of fines.
    /// </summary>
    public class InTouchRequestResponseEntities
    {
        public class FineResponse
        {
            public int id { get; set; }
            public string userName { get; set; }
            public string location { get; set; }
            public string chargeType { get; set; }
            public decimal amount { get; set; }
            public decimal balance { get; set; }
            public string description { get; set; }
            public DateTime date { get; set; }
        }

        public class FineTypeResponse
        {
            public int id { get; set; }
            public string name { get; set; }
        }

        public class LocationResponse
        {
            public int id { get; set; }
            public string name { get; set; }
        }

        /// <summary>
        /// A payment of a fine: the amount paid and the payment's reference.
        /// </summary>
        public class ChargeUpdateRequest
        {
            public int fineId { get; set; }
            public decimal amountPaid { get; set; }
            public string reference { get; set; }
        }

        public class ChargeUpdatesRequest
        {
            public List<ChargeUpdateRequest> chargeUpdates { get; set; }
        }
    }

    /// <summary>
    /// Copies objects into a list of another type, property by property of the same name (any
    /// case).
    /// </summary>
    internal static class ListMapper
    {
        public static T Map<T>(IEnumerable<object> items)
        {
            IList list = (IList)Activator.CreateInstance(typeof(T));
            Type itemType = typeof(T).GetGenericArguments()[0];
            foreach (object item in items)
            {
                object target = Activator.CreateInstance(itemType);
                foreach (PropertyInfo property in itemType.GetProperties())
                {
                    PropertyInfo source = item.GetType().GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (source != null)
                        property.SetValue(target, source.GetValue(item));
                }
                list.Add(target);
            }
            return (T)list;
        }
    }

    /// <summary>
    /// Turns a choice list into a list of objects with the choices' ID and Name.
    /// </summary>
    public class ChoiceListConverter
    {
        /// <summary>
        /// T is a List of a class with id and name properties.
        /// </summary>
        public T Convert<T>(List<ChoiceValue> choices)
        {
            return ListMapper.Map<T>(choices);
        }
    }

    /// <summary>
    /// A record of the Accounts project: a charge (a fine) a user owes, with what is left to pay
    /// (Balance), or a payment of a charge (Related_Transaction).
    /// </summary>
    public class MoneyTransaction
    {
        public enum TransactionType
        {
            Charge = 1,
            Payment = 2
        }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(30001, "nID");
            public static readonly DeclaredDtsField Transaction_Type = new DeclaredDtsField(30002, "Transaction_Type");
            public static readonly DeclaredDtsField Charge_Type = new DeclaredDtsField(30003, "Charge_Type");
            public static readonly DeclaredDtsField User_ID = new DeclaredDtsField(30004, "User_ID");
            public static readonly DeclaredDtsField Amount = new DeclaredDtsField(30005, "Amount");
            public static readonly DeclaredDtsField Balance = new DeclaredDtsField(30006, "Balance");
            public static readonly DeclaredDtsField Description = new DeclaredDtsField(30007, "Description");
            public static readonly DeclaredDtsField Transaction_Date = new DeclaredDtsField(30008, "Transaction_Date");
            public static readonly DeclaredDtsField Related_Transaction = new DeclaredDtsField(30009, "Related_Transaction");
        }

        internal MoneyTransaction(DataRow row, VNProject accounts, VNProject users)
        {
            ID = VNDataRow.GetL(row, DtsFields.ID.Name);
            UserID = VNDataRow.GetL(row, DtsFields.User_ID.Name);
            ChargeType = accounts.Fields.GetField(DtsFields.Charge_Type).ChoiceValues.GetName(VNDataRow.GetL(row, DtsFields.Charge_Type.Name));
            Amount = MqCenUtils.IfNullCurrency(row[DtsFields.Amount.Name]);
            Balance = MqCenUtils.IfNullCurrency(row[DtsFields.Balance.Name]);
            Description = VNDataRow.Get(row, DtsFields.Description.Name);
            Date = MqCenUtils.IfNullDate(row[DtsFields.Transaction_Date.Name]);
            DtsRecord user = users.Records.GetRecord(UserID);
            if (user != null)
            {
                UserName = user.GetFieldValueS(UserAccount.DtsFields.UserName);
                Location = users.Fields.GetField(UserAccount.DtsFields.Location).ChoiceValues.GetName(user.GetFieldValueL(UserAccount.DtsFields.Location));
            }
        }

        public int ID { get; }
        public int UserID { get; }
        public string UserName { get; } = "";
        public string Location { get; } = "";
        public string ChargeType { get; }
        public decimal Amount { get; }
        public decimal Balance { get; private set; }
        public string Description { get; }
        public DateTime Date { get; }

        /// <summary>
        /// Records the payment of this charge in the Accounts project and takes it off the
        /// balance; false when either could not be written.
        /// </summary>
        public bool ApplyPayment(VNProject accounts, MoneyTransactionPayment payment)
        {
            FieldValueCollection values = new FieldValueCollection(accounts);
            values.Add(DtsFields.Transaction_Type, (int)TransactionType.Payment);
            values.Add(DtsFields.User_ID, UserID);
            values.Add(DtsFields.Amount, payment.Amount);
            values.Add(DtsFields.Description, payment.Reference);
            values.Add(DtsFields.Transaction_Date, payment.Date);
            values.Add(DtsFields.Related_Transaction, ID);
            if (accounts.Records.Create(values) <= 0)
                return false;
            MqEventLog.LogInformation("Payment of " + payment.Amount + " applied to charge " + ID + " (" + payment.Reference + ")");
            Balance -= payment.Amount;
            return accounts.Records.GetRecord(ID, true).UpdateField(DtsFields.Balance, Balance);
        }
    }

    /// <summary>
    /// A payment to apply to a charge.
    /// </summary>
    public class MoneyTransactionPayment
    {
        public decimal Amount { get; set; }
        public string Reference { get; set; } = "";
        public DateTime Date { get; set; }

        /// <summary>
        /// Takes the payment from the fines system's update, dated now; false when it pays
        /// nothing.
        /// </summary>
        public bool Convert(InTouchRequestResponseEntities.ChargeUpdateRequest update)
        {
            Amount = update.amountPaid;
            Reference = update.reference ?? "";
            Date = DateTime.Now;
            return Amount > 0;
        }
    }

    /// <summary>
    /// The charges of the Accounts project.
    /// </summary>
    public class MoneyTransactionCollection
    {
        private readonly MqCensusSessionCore _session;
        private List<MoneyTransaction> _items = new List<MoneyTransaction>();

        public MoneyTransactionCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Reads every charge.
        /// </summary>
        public void Load()
        {
            Load(false);
        }

        /// <summary>
        /// Reads the charges not fully paid.
        /// </summary>
        public void Load_BalanceOwing()
        {
            Load(true);
        }

        private void Load(bool owingOnly)
        {
            VNProject accounts = _session.Projects.Get(VNProject.ProjTemplate.Accounts);
            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll(accounts.MainTable);
            st.AddEqualCondition(MoneyTransaction.DtsFields.Transaction_Type.Name, (int)MoneyTransaction.TransactionType.Charge);
            if (owingOnly)
                st.AddGTCondition(MoneyTransaction.DtsFields.Balance.Name, 0);
            st.Sort("nID");
            VNProject users = _session.Projects.GetUsersProject();
            _items = accounts.DataStore().ExecuteQuery(st).Tables[0].Rows.Cast<DataRow>().Select(r => new MoneyTransaction(r, accounts, users)).ToList();
        }

        /// <summary>
        /// The charges as a List of the type T names, copied property by property (any case).
        /// </summary>
        public T Convert<T>()
        {
            return ListMapper.Map<T>(_items);
        }

        public bool Exists(int id)
        {
            return Get(id) != null;
        }

        public MoneyTransaction Get(int id)
        {
            return _items.Find(t => t.ID == id);
        }
    }
}
