/*
 * Holds serializable payment settings. PaymentConfiguration pairs a query, a gateway configuration
 * string and a link with MobileParameter values for the amount, currency, buyer details and tax
 * number. PaymentItemConfiguration describes one item, and both types can carry their own discount
 * or surcharge block. Their MobileParameter and nested properties call
 * LazyInitializer.EnsureInitialized without a factory, so the first read creates an instance with
 * the parameterless constructor and never yields null. PaymentNotificationConfiguration is a flat
 * record of strings and one flag.
 */
using System.Runtime.Serialization;
using System.Threading;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class PaymentConfiguration
    {
        [DataMember]
        public MobileQuery Query { get; set; }

        [DataMember]
        public string GatewayConfiguration { get; set; }

        [DataMember]
        public string Link { get; set; }

        /// <summary>
        /// Each backing field stays null until it is first read or set. A getter replaces null with
        /// a new default instance, so assigning null only resets the field until the next read.
        /// Values missing after deserialization therefore come back as empty parameters, not null.
        /// </summary>
        private MobileParameter _amount;
        private MobileParameter _currency;
        private MobileParameter _description;
        private MobileParameter _expirationDate;
        private MobileParameter _firstName;
        private MobileParameter _lastName;
        private MobileParameter _email;
        private MobileParameter _buyersTaxNumber;
        private MobileParameter _isBuyersTaxNumberHighlighted;
        private MobileParameter _buyersTaxNumberCaption;
        private PaymentDiscountSurchargeConfiguration _discountSurcharge;

        [DataMember]
        public MobileParameter Amount
        {
            get => LazyInitializer.EnsureInitialized(ref _amount);
            set => _amount = value;
        }

        [DataMember]
        public MobileParameter Currency
        {
            get => LazyInitializer.EnsureInitialized(ref _currency);
            set => _currency = value;
        }

        /// <summary>
        /// Unlike its neighbours, this is a plain string with no lazy default, so it can read as
        /// null.
        /// </summary>
        [DataMember]
        public string TotalAmountPaid { get; set; }

        [DataMember]
        public MobileParameter Description
        {
            get => LazyInitializer.EnsureInitialized(ref _description);
            set => _description = value;
        }

        [DataMember]
        public MobileParameter ExpirationDate
        {
            get => LazyInitializer.EnsureInitialized(ref _expirationDate);
            set => _expirationDate = value;
        }

        [DataMember]
        public MobileParameter FirstName
        {
            get => LazyInitializer.EnsureInitialized(ref _firstName);
            set => _firstName = value;
        }

        [DataMember]
        public MobileParameter LastName
        {
            get => LazyInitializer.EnsureInitialized(ref _lastName);
            set => _lastName = value;
        }

        [DataMember]
        public MobileParameter Email
        {
            get => LazyInitializer.EnsureInitialized(ref _email);
            set => _email = value;
        }

        [DataMember]
        public MobileParameter BuyersTaxNumber
        {
            get => LazyInitializer.EnsureInitialized(ref _buyersTaxNumber);
            set => _buyersTaxNumber = value;
        }

        [DataMember]
        public MobileParameter IsBuyersTaxNumberHighlighted
        {
            get => LazyInitializer.EnsureInitialized(ref _isBuyersTaxNumberHighlighted);
            set => _isBuyersTaxNumberHighlighted = value;
        }

        [DataMember]
        public MobileParameter BuyersTaxNumberCaption
        {
            get => LazyInitializer.EnsureInitialized(ref _buyersTaxNumberCaption);
            set => _buyersTaxNumberCaption = value;
        }

        [DataMember]
        public string NotificationRelation { get; set; }

        [DataMember]
        public string ItemsRelation { get; set; }

        [DataMember]
        public PaymentDiscountSurchargeConfiguration DiscountSurcharge
        {
            // The same lazy rule applies here, so a chain such as DiscountSurcharge.Amount creates
            // both objects on first read and never meets a null along the way.
            get => LazyInitializer.EnsureInitialized(ref _discountSurcharge);
            set => _discountSurcharge = value;
        }
    }

    /// <summary>
    /// This type is used by both PaymentConfiguration and PaymentItemConfiguration. Each owner
    /// creates its own instance lazily, so the two share one only if the same object is assigned to
    /// both.
    /// </summary>
    [DataContract]
    public class PaymentDiscountSurchargeConfiguration
    {
        private MobileParameter _isDiscount;
        private MobileParameter _name;
        private MobileParameter _percent;
        private MobileParameter _amount;

        [DataMember]
        public MobileParameter IsDiscount
        {
            get => LazyInitializer.EnsureInitialized(ref _isDiscount);
            set => _isDiscount = value;
        }

        [DataMember]
        public MobileParameter Name
        {
            get => LazyInitializer.EnsureInitialized(ref _name);
            set => _name = value;
        }

        [DataMember]
        public MobileParameter Percent
        {
            get => LazyInitializer.EnsureInitialized(ref _percent);
            set => _percent = value;
        }

        [DataMember]
        public MobileParameter Amount
        {
            get => LazyInitializer.EnsureInitialized(ref _amount);
            set => _amount = value;
        }
    }

    /// <summary>
    /// Name, Description, Amount, UnitPrice and Number are plain strings that may be null.
    /// Category, Unit, VatId, Vat and DiscountSurcharge are created on first read.
    /// </summary>
    [DataContract]
    public class PaymentItemConfiguration
    {
        private PaymentDiscountSurchargeConfiguration _discountSurcharge;

        private MobileParameter _category;
        private MobileParameter _unit;
        private MobileParameter _vatId;
        private MobileParameter _vat;

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public MobileParameter Category
        {
            get => LazyInitializer.EnsureInitialized(ref _category);
            set => _category = value;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Amount { get; set; }

        [DataMember]
        public MobileParameter Unit
        {
            get => LazyInitializer.EnsureInitialized(ref _unit);
            set => _unit = value;
        }

        [DataMember]
        public string UnitPrice { get; set; }

        [DataMember]
        public string Number { get; set; }

        [DataMember]
        public MobileParameter VatId
        {
            get => LazyInitializer.EnsureInitialized(ref _vatId);
            set => _vatId = value;
        }

        [DataMember]
        public MobileParameter Vat
        {
            get => LazyInitializer.EnsureInitialized(ref _vat);
            set => _vat = value;
        }

        [DataMember]
        public PaymentDiscountSurchargeConfiguration DiscountSurcharge
        {
            get => LazyInitializer.EnsureInitialized(ref _discountSurcharge);
            set => _discountSurcharge = value;
        }
    }

    /// <summary>
    /// Holds no lazily created members, so every string here reads as null until it is set, and
    /// AllowImportNotRelated starts false.
    /// </summary>
    public class PaymentNotificationConfiguration
    {
        [DataMember]
        public string ConfigurationId { get; set; }

        [DataMember]
        public string AccountId { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string FormType { get; set; }

        [DataMember]
        public string FormName { get; set; }

        [DataMember]
        public string TransactionId { get; set; }

        [DataMember]
        public string Date { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string Amount { get; set; }

        [DataMember]
        public string Currency { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public bool AllowImportNotRelated { get; set; }
    }
}
