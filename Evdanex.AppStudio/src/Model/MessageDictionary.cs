/*
 * Keeps a language and a map from string keys to strings. A nested converter reads and writes it
 * as one flat JSON object, in which a @metadata object carries the locale and every other property
 * is one entry. Find looks up a single key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Newtonsoft.Json;
using System.Linq;

namespace Evdanex.AppStudio.Model {
	/// <summary>
	/// Conforms to specification http://messageformat.github.io/Jed/
	/// </summary>
	[DataContract]
	[JsonConverter(typeof(MyConverter))]
	public class MessageDictionary {

		/// <summary>
		/// Of the three fields read, only Locale is used; authors and last-updated are read and
		/// then dropped.
		/// </summary>
		class Metadata {
			
			[JsonProperty(PropertyName = "authors")]
			public string[] Authors { get; set; }

			[JsonProperty(PropertyName = "last-updated")]
			public DateTime LastUpdated { get; set; }

			[JsonProperty(PropertyName = "locale")]
			public string Locale { get; set; }
		}

		class MyConverter : JsonConverter<MessageDictionary> {

			const string MetadataName = "@metadata";

			public override void WriteJson(JsonWriter writer, MessageDictionary value, JsonSerializer serializer) {
				// Keys are sorted, so the output order doesn't depend on dictionary order.
				// Metadata is written first and holds only the locale.
				List<string> names = value.Items.Keys.OrderBy(n => n).ToList();
				writer.WriteStartObject();
				writer.WritePropertyName(MetadataName);
				writer.WriteStartObject();
				writer.WritePropertyName("locale");
				writer.WriteValue(value.Language);
				writer.WriteEndObject();
				foreach (string name in names) {
					writer.WritePropertyName(name);
					writer.WriteValue(value.Items[name]);
				}
				writer.WriteEndObject();
			}

			public override MessageDictionary ReadJson(JsonReader reader, Type objectType,
				MessageDictionary existingValue, bool hasExistingValue, JsonSerializer serializer) {
				
				// A fresh serializer reads the metadata with default settings, not those of the
				// calling serializer.
				JsonSerializer serializer2 = new JsonSerializer();
				MessageDictionary r = new MessageDictionary();
				
				bool endobj = false;
				// Deserialize consumes the nested metadata object, so the first EndObject met here
				// closes the whole dictionary. A missing or null @metadata leaves Language null.
				while (!endobj && reader.Read()) {
					switch (reader.TokenType) {
					case JsonToken.StartObject:
						break;
					case JsonToken.PropertyName:
						string name = (string) reader.Value;
						if (name == MetadataName) {
							reader.Read();
							Metadata metadata = serializer2.Deserialize<Metadata>(reader);
							if (metadata != null)
								r.Language = metadata.Locale;
						} else {
							// A repeated key keeps its last value.
							r.Items[name] = reader.ReadAsString();
						}
						break;
					case JsonToken.EndObject:
						endobj = true;
						break;
					}
				}
				
				return r;
			}
		}

		[DataMember]
		public string Language { get; set; }

		[DataMember]
		public Dictionary<string, string> Items {
			get { return _items ?? (_items = new Dictionary<string, string>()); }
			set { _items = value; }
		}
		Dictionary<string, string> _items;

		/// <summary>
		/// An empty key gives an empty string; a null or unknown key gives null.
		/// </summary>
		public string Find(string tid) {
			if (tid != null && tid.Length == 0)
				return "";
			string r;
			if (tid != null && Items.TryGetValue(tid, out r))
				return r;
			return null;
		}
	}
}
