namespace Evdanex.AppStudio.Model
{
	public static class ModelExtensions
	{
		/// <summary>
		/// A deep copy of a model part made through the binary serializer, so only its
		/// [DataMember]s are copied.
		/// </summary>
		public static T CloneUsingSerialization<T>(this T item) where T : class
		{
			return Security.DataCryptor.CloneUsingSerialization(item);
		}
	}
}
