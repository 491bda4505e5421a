/*
 * Holds the serializable settings for a payment service: the gateway, connection and credential
 * parameters, a query, an error text and the payment, item and notification sub-configurations.
 * Every parameter and sub-configuration property except the gateway and the query uses the same
 * lazy getter, so reading it never yields null. Setters store whatever they are given.
 */
using System.Runtime.Serialization;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Model.Activities;
using Evdanex.AppStudio.Data;
using System.Runtime;
using System.Threading;

namespace Evdanex.AppStudio.Model
{
	[DataContract]
	public class PaymentServiceConfiguration
	{
		[DataMember]
		public string Id { get; set; }

		[DataMember]
		public PaymentGateway Gateway { get; set; }

		[DataMember]
		public MobileParameter ConnectionString
		{
			get
			{
				// EnsureInitialized creates an instance with the type's parameterless constructor
				// on first read and stores it in the field. Data contract deserialization does not
				// run constructors, so this keeps the property non-null when the member was absent
				// from the data.
				return LazyInitializer.EnsureInitialized(ref _connectionString);
			}
			set
			{
				// Assigning null is allowed; the next read then creates a fresh, empty instance
				// rather than returning null.
				_connectionString = value;
			}
		}
		MobileParameter _connectionString;

		[DataMember]
		public MobileQuery Query { get; set; }

		[DataMember]
		public MobileParameter AccountId
		{
			get
			{
				return LazyInitializer.EnsureInitialized(ref _accountId);
			}
			set
			{
				_accountId = value;
			}
		}
		MobileParameter _accountId;

		[DataMember]
		public MobileParameter IsProduction
		{
			get
			{
				return LazyInitializer.EnsureInitialized(ref _isProduction);
			}
			set
			{
				_isProduction = value;
			}
		}
		MobileParameter _isProduction;

		[DataMember]
		public MobileParameter Key
		{
			get
			{
				return LazyInitializer.EnsureInitialized(ref _key);
			}
			set
			{
				_key = value;
			}
		}
		MobileParameter _key;

		[DataMember]
		public MobileParameter UserName
		{
			get
			{
				return LazyInitializer.EnsureInitialized(ref _userName);
			}
			set
			{
				_userName = value;
			}
		}
		MobileParameter _userName;

		[DataMember]
		public MobileParameter Password
		{
			get
			{
				return LazyInitializer.EnsureInitialized(ref _password);
			}
			set
			{
				_password = value;
			}
		}
		MobileParameter _password;

		[DataMember]
		public string Error { get; set; }

		[DataMember]
		public PaymentConfiguration Payment
		{
			get
			{
				return LazyInitializer.EnsureInitialized(ref _payment);
			}
			set
			{
				_payment = value;
			}
		}
		PaymentConfiguration _payment;

		[DataMember]
		public PaymentItemConfiguration Items
		{
			get
			{
				return LazyInitializer.EnsureInitialized(ref _items);
			}
			set
			{
				_items = value;
			}
		}
		PaymentItemConfiguration _items;

		[DataMember]
		public PaymentNotificationConfiguration PaymentNotification
		{
			get
			{
				return LazyInitializer.EnsureInitialized(ref _paymentNotification);
			}
			set
			{
				_paymentNotification = value;
			}
		}
		PaymentNotificationConfiguration _paymentNotification;
	}
}
