/*
 * Data-contract model for an attachment: two plain strings plus a Body that never reads as null.
 */
using System.Runtime.Serialization;
using System.Threading;

namespace Evdanex.AppStudio.Model
{
	[DataContract]
	public class AttachmentConfiguration
	{
		[DataMember]
		public string ObjectName { get; set; }

		private BindingReference _body;
		[DataMember]
		public BindingReference Body
		{
			// EnsureInitialized builds an empty BindingReference when the field is null, so even
			// after assigning null the next read returns a new object.
			get => LazyInitializer.EnsureInitialized(ref _body);
			set => _body = value;
		}

		[DataMember]
		public string Name { get; set; }
	}
}
