/*
 * Parses a slash-separated activity path string into an ordered list of typed PathPart segments.
 * The parts are then used to rebuild the path text, to produce a readable translated phrase, and
 * to find the resulting variable type by passing an ActivityVariableInfo through each part in
 * turn. The same parts drive validation and the editor's choice of which part types and names may
 * be appended next. Only the constructor parses text. Any segment it cannot place, and everything
 * after it, is kept as Unknown parts, so the text survives while IsValid turns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime.Model;

namespace Evdanex.AppStudio.Runtime {
	public class ActivityPathProperty {
		/// <summary>
		/// Filled by the constructor in path order. Each part's ToString output is joined to
		/// rebuild Path.
		/// </summary>
		public List<PathPart> Parts { get; } = new List<PathPart>();
		/// <summary>
		/// Keeps the constructor's isGlobal argument. The constructor clears its local copy while
		/// parsing, but this field is not changed.
		/// </summary>
		private readonly bool _isGlobal;
		/// <summary>
		/// The text exactly as passed in, including null or empty. Path, by contrast, is rebuilt
		/// from Parts.
		/// </summary>
		public string OriginalPath { get; }

		/// <summary>
		/// Joining part strings with "/" round-trips because root parts already start with "//".
		/// For example, [Child "Customer", Property "Name"] gives "//Child/Customer/Name".
		/// </summary>
		public string Path {
			get {
				if( Parts.Count == 0 ) return null;
				var path = string.Join( "/", Parts );
				if( path.Length > 0 && IsCount ) path += "/Count";
				return path;
			}
		}

		/// <summary>
		/// True when there are no parts, or when the joined parts render as an empty string.
		/// </summary>
		public bool IsEmpty => string.IsNullOrEmpty(Path);

		/// <summary>
		/// Lists the types allowed as the first part. The choice depends on whether the path is a
		/// navigation target or a data path, and on whether it starts from a global root or from
		/// the current item.
		/// </summary>
		public PartType[] GetAllowedStartTypes( bool isNavigate ) {
			if( isNavigate ) {
				return _isGlobal
						   ? new[] {
									   PartType.Object, PartType.LogOn, PartType.Run, PartType.Home, PartType.Back
								   }
						   : new[] { PartType.Children, PartType.View, PartType.Edit };
			}
			else {
				return _isGlobal
						   ? new[] {
									   PartType.DataItem, PartType.Data, PartType.Object, PartType.FirstObject, PartType.SelectedData,
									   PartType.SelectedDataItem, PartType.SelectedObject
								   }
						   : new[] {
									   PartType.Property, PartType.ReferencedDataItem, PartType.ReferencedDataItems,
									   PartType.ReferenceTotalCount, PartType.Child, PartType.Children, PartType.ChildrenTotalCount
								   };
			}
		}

		/// <summary>
		/// With no parts this falls back to the start types. Navigation paths allow one part only.
		/// Otherwise the last part decides, and a final part allows nothing.
		/// </summary>
		public PartType[] GetAllowedChildTypes( bool isNavigate ) {
			if( Parts.Count == 0 ) return GetAllowedStartTypes( isNavigate );
			if( isNavigate ) return new PartType[0];
			return Parts.Last().GetAllowedChildTypes();
		}

		/// <summary>
		/// A trailing "Count" segment sets this flag. It adds "/Count" to Path, appends the count
		/// phrase in Translate, and makes GetFinalVariableInfo report an Integer.
		/// </summary>
		[Obsolete( "Use ChildrenTotalCount type" )]
		public bool IsCount { get; set; }

		/// <summary>
		/// Fails for an empty path and for any path where the parser recorded an unrecognised
		/// segment.
		/// </summary>
		public bool IsValid => Parts.Count > 0 && Parts.All( p => p.Type != PartType.Unknown );

		public ActivityPathProperty( string path, bool isGlobal ) {
			OriginalPath = path;
			_isGlobal    = isGlobal;
			// Null or empty input leaves Parts empty, so Path is null and IsValid is false.
			if( string.IsNullOrEmpty( path ) ) return;
			// A leading "//" marks a relation root such as Child, Children, View or Edit. For
			// global paths the prefix is simply stripped, so "//Object/Order" and "Object/Order"
			// parse the same way.
			var isChildren = path.StartsWith( "//" );
			if( isChildren ) path = path.Substring( 2 );

			// Segments are unescaped because PathPart.ToString escapes names. A name containing
			// "/" travels as "%2F" and comes back whole.
			Queue<string> qParts = new Queue<string>( from p in path.Split( '/' )
													  select Uri.UnescapeDataString( p ) );
			// Set when a segment cannot be placed. The loop then records that segment as Unknown
			// and stops.
			var unknown = false;
			// When true, the next segment is read as a property name on the current object. It
			// starts true only for plain local paths. Child, DataItem and the referenced-item
			// parts set it again, so "Customer/Reference/DataItem/Name" yields ReferencedDataItem
			// "Customer" followed by Property "Name".
			var length  = !isChildren && !isGlobal;
			while( qParts.Count > 0 ) {
				var part = qParts.Dequeue();
				if( length ) {
					length = false;
					var tid = part;
					// The segment after a name is read as a type word.
					if( qParts.Count > 0 ) {
						var type2 = qParts.Dequeue();
						// A word not listed here, e.g. "Name/Other", leaves the name as a Property;
						// "Count" sets the legacy flag and any other word becomes Unknown.
						switch( type2 ) {
							case "Reference" when qParts.Count > 0 && qParts.Peek() == "DataItem":
								qParts.Dequeue();
								Parts.Add( new PathPart { Type = PartType.ReferencedDataItem, Name = tid } );
								length = true;
								break;
							case "Reference" when qParts.Count > 0 && qParts.Peek() == "TotalCount":
								qParts.Dequeue();
								Parts.Add( new PathPart { Type = PartType.ReferenceTotalCount, Name = tid } );
								length = true;
								break;
							// For "Customer/Reference/Foo", this records "Customer" as Unknown.
							// Part then becomes "Reference", which is added as Unknown at the loop
							// end, and "Foo" is appended after the loop.
							case "Reference" when qParts.Count > 0:
								unknown = true;
								Parts.Add( new PathPart { Type = PartType.Unknown, Name = part } );
								part = type2;
								break;
							// A bare trailing "Reference" keeps the obsolete Reference type. The
							// length flag stays false, so nothing may follow.
							case "Reference":
								Parts.Add( new PathPart { Type = PartType.Reference, Name = tid } );
								break;
							case "References" when qParts.Count > 0 && qParts.Peek() == "DataItem":
								qParts.Dequeue();
								Parts.Add( new PathPart { Type = PartType.ReferencedDataItems, Name = tid } );
								length = true;
								break;
							case "References" when qParts.Count > 0:
								unknown = true;
								Parts.Add( new PathPart { Type = PartType.Unknown, Name = part } );
								part = type2;
								break;
							case "References":
								Parts.Add( new PathPart { Type = PartType.References, Name = tid } );
								break;
							// "Name/Value" is a plain property. With the length flag false, a
							// later segment is accepted only if it is "Count".
							case "Value":
								Parts.Add( new PathPart { Type = PartType.Property, Name = tid } );
								break;
							default:
								Parts.Add( new PathPart { Type = PartType.Property, Name = tid } );
								if( type2 == "Count" ) IsCount = true;
								else {
									// Replacing part with the type word makes the loop end record
									// that word as Unknown and stop. Segments after it are
									// appended by the final foreach.
									unknown = true;
									part    = type2;
								}
								break;
						}
					}
					else {
						// A lone last segment is a plain property.
						Parts.Add( new PathPart { Type = PartType.Property, Name = tid } );
					}
				}
				else if( isGlobal ) {
					// Clearing both local flags makes the root segment parse only once. Later
					// segments go to the property branch or to the final else.
					isGlobal   = false;
					isChildren = false;
					switch( part ) {
						// "DataItem/Object/Order/Open" becomes FirstObject with Name "Order" and
						// Name2 "Open". A third segment is always taken as Name2 when present. The
						// segment after that is then read as a property.
						case "DataItem" when qParts.Count >= 2 && qParts.Peek() == "Object": {
							qParts.Dequeue();
							var ppart = new PathPart {
														 Type = PartType.FirstObject,
														 Name = qParts.Dequeue()
													 };
							if( qParts.Count >= 1 ) ppart.Name2 = qParts.Dequeue();
							Parts.Add( ppart );
							length = true;
							break;
						}
						// The id must parse as an int, but the original text is kept as Name. A
						// property may follow, as in "DataItem/42/Name".
						case "DataItem" when qParts.Count >= 1 && int.TryParse( qParts.Peek(), out _ ):
							Parts.Add( new PathPart { Type = PartType.DataItem, Name = qParts.Dequeue() } );
							length = true;
							break;
						// Object needs a name and takes an optional list view name. The length
						// flag is not set, so a further segment is accepted only if it is "Count".
						case "Object" when qParts.Count >= 1: {
							var ppart = new PathPart {
														 Type = PartType.Object,
														 Name = qParts.Dequeue()
													 };
							if( qParts.Count >= 1 ) ppart.Name2 = qParts.Dequeue();
							Parts.Add( ppart );
							break;
						}
						// Parsed like the DataItem/Object form, but no property may follow because
						// the length flag is not set.
						case "FirstObject" when qParts.Count >= 1: {
							var ppart = new PathPart {
														 Type = PartType.FirstObject,
														 Name = qParts.Dequeue()
													 };
							if( qParts.Count >= 1 ) ppart.Name2 = qParts.Dequeue();
							Parts.Add( ppart );
							break;
						}
						case "Data" when qParts.Count >= 1:
							Parts.Add( new PathPart { Type = PartType.Data, Name = qParts.Dequeue() } );
							break;
						// The name is optional. Without it, ToString and Translate use their
						// name-less forms.
						case "SelectedData": {
							var ppart = new PathPart { Type = PartType.SelectedData };
							if( qParts.Count >= 1 ) ppart.Name = qParts.Dequeue();
							Parts.Add( ppart );
							break;
						}
						// "ListView/<name>/<word>" accepts only SelectedObject or SelectedItem.
						// For any other word, all three segments are recorded as Unknown. For
						// example, "ListView/Orders/Foo" yields Unknown "ListView", Unknown
						// "Orders" and Unknown "Foo".
						case "ListView" when qParts.Count >= 2: {
							var ppart = new PathPart { Name = qParts.Dequeue() };
							var type2 = qParts.Dequeue();
							switch( type2 ) {
								case "SelectedObject":
									ppart.Type = PartType.SelectedObject;
									Parts.Add( ppart );
									break;
								case "SelectedItem":
									ppart.Type = PartType.SelectedDataItem;
									Parts.Add( ppart );
									break;
								default:
									unknown = true;
									Parts.Add( new PathPart { Type = PartType.Unknown, Name = part } );
									Parts.Add( new PathPart { Type = PartType.Unknown, Name = ppart.Name } );
									part = type2;
									break;
							}

							break;
						}
						case "LogOn": {
							var ppart = new PathPart { Type = PartType.LogOn };
							if( qParts.Count >= 1 ) ppart.Name = qParts.Dequeue();
							Parts.Add( ppart );
							break;
						}
						case "Run" when qParts.Count >= 1: {
							var ppart = new PathPart { Type = PartType.Run, Name = qParts.Dequeue() };
							Parts.Add( ppart );
							break;
						}
						// Home and Back take no further segments. Anything after them reaches the
						// final else, where only "Count" is accepted.
						case "Home": {
							var ppart = new PathPart { Type = PartType.Home };
							Parts.Add( ppart );
							break;
						}
						case "Back": {
							var ppart = new PathPart { Type = PartType.Back };
							Parts.Add( ppart );
							break;
						}
						// Also reached by a guarded case that lacks its required segments, for
						// example "Object" with nothing after it.
						default:
							unknown = true;
							break;
					}
				}
				else if( isChildren ) {
					isChildren = false;
					switch( part ) {
						// Only Child turns on property parsing. After Children or
						// ChildrenTotalCount, only "Count" may follow.
						case "Child" when qParts.Count >= 1:
							Parts.Add( new PathPart { Type = PartType.Child, Name = qParts.Dequeue() } );
							length = true;
							break;
						case "Children" when qParts.Count >= 1:
							Parts.Add( new PathPart { Type = PartType.Children, Name = qParts.Dequeue() } );
							break;
						case "ChildrenTotalCount" when qParts.Count >= 1:
							Parts.Add( new PathPart { Type = PartType.ChildrenTotalCount, Name = qParts.Dequeue() } );
							break;
						case "View":
							Parts.Add( new PathPart { Type = PartType.View } );
							break;
						case "Edit":
							Parts.Add( new PathPart { Type = PartType.Edit } );
							break;
						default:
							unknown = true;
							break;
					}
				}
				else
					switch( part ) {
						// After a part that takes no property, only the legacy "Count" suffix is
						// accepted.
						case "Count":
							IsCount = true;
							break;
						default:
							unknown = true;
							break;
					}

				// On failure the current segment is recorded as Unknown and parsing stops. The
				// current segment may be a type word that was swapped in above.
				if( !unknown ) continue;
				Parts.Add( new PathPart { Type = PartType.Unknown, Name = part } );
				break;
			}
			// Segments never reached are kept as Unknown, so Path still shows the full text and
			// IsValid is false.
			foreach( var part in qParts ) Parts.Add( new PathPart { Type = PartType.Unknown, Name = part } );
		}

		/// <summary>
		/// Joins the part phrases with ", ". Only the first part receives the source text. Later
		/// parts use the key without a source, because each one applies to the result of the part
		/// before it.
		/// </summary>
		public string Translate( Translator tr, MobileApplication app, string source ) {
			if( IsEmpty ) return "";
			var sb = new StringBuilder();
			foreach( var part in Parts ) {
				if( sb.Length > 0 ) sb.Append( ", " );
				sb.Append( part.Translate( tr, app, source ) );
				source = null;
			}
			if( IsCount ) {
				if( sb.Length > 0 )
					sb.Append( ". " );
				sb.Append( tr["Activity.Path.Count"] );
			}
			return sb.ToString();
		}

		/// <summary>
		/// Passes sourceInfo through each part's GetResultInfo in order. A part that cannot resolve
		/// returns null, and that null is handed to the next part. With IsCount and includeCount,
		/// the walk is skipped and an Integer is reported.
		/// </summary>
		public ActivityVariableInfo GetFinalVariableInfo( MobileApplication app, ActivityVariableInfo sourceInfo, bool includeCount = true ) {
			if( IsCount && includeCount ) return new ActivityVariableInfo { Type = MobileObjectType.Integer };
			foreach( var p in Parts )
				sourceInfo = p.GetResultInfo( app, sourceInfo );
			return sourceInfo;
		}

		/// <summary>
		/// Navigation paths only need to parse. Data paths must resolve to a final type. The legacy
		/// Count flag also requires that type to be a collection, which is why the count itself is
		/// excluded from the lookup.
		/// </summary>
		public bool Validate( MobileApplication app, ActivityVariableInfo sourceInfo, bool isNavigate ) {
			if( !IsValid ) return false;
			if( isNavigate ) return true;
			var fvi = GetFinalVariableInfo( app, sourceInfo, false );
			if( fvi == null ) return false;
			if( IsCount && !fvi.IsCollection ) return false;

			return true;
		}

		/// <summary>
		/// Name holds the property, relation, object, id or list name, depending on Type. The
		/// parser sets Name2 only for Object and FirstObject, where it holds a list view name.
		/// </summary>
		public class PathPart {
			public PartType Type { get; set; }

			/// <summary>
			/// No further part may be appended after these types. The editor uses this through
			/// GetAllowedChildTypes.
			/// </summary>
			public bool IsFinal => Type == PartType.Unknown ||
								   Type == PartType.Property ||
								   Type == PartType.Reference ||
								   Type == PartType.References ||
								   Type == PartType.SelectedObject ||
								   Type == PartType.ReferenceTotalCount ||
								   Type == PartType.ChildrenTotalCount;

			public PartType[] GetAllowedChildTypes() {
				return IsFinal
						   ? new PartType[0]
						   : new[] {
									   PartType.Property, PartType.ReferencedDataItem, PartType.ReferencedDataItems, PartType.ReferenceTotalCount,
									   PartType.Child, PartType.Children, PartType.ChildrenTotalCount
								   };
			}

			public string Name { get; set; }
			public string Name2 { get; set; }

			/// <summary>
			/// Object counts as a collection but FirstObject does not, which matches what
			/// GetResultInfo reports for each.
			/// </summary>
			public bool IsCollection =>
				Type == PartType.ReferencedDataItems ||
				Type == PartType.Children ||
				Type == PartType.Data ||
				Type == PartType.Object ||
				Type == PartType.SelectedData;

			public string Translate( Translator tr, MobileApplication app, string source = null ) {
				// Picks the key with a source slot when a source phrase is given. A missing name
				// shows as "…".
				string TrSource( string tid, string tidSource )
					=> source == null
						   ? tr[tid, Name ?? "…"]
						   : tr[tidSource, source, Name ?? "…"];

				// Uses the list view's localized display name when the app, the object and a view
				// with a display name are all found. Otherwise it returns the raw view name.
				string TrListViewName( string objName, string viewName ) {
					if( app != null && objName != null && viewName != null ) {
						var objFound = app.GetObject( objName, false );
						var lvFound  = objFound?.GetListView( viewName );
						if( lvFound?.tidDisplayName != null )
							return app.Localization.Translate( lvFound.tidDisplayName, tr.Language );
					}

					return viewName;
				}

				switch( Type ) {
					case PartType.Unknown:
						return Name ?? "…";
					case PartType.Property:
						return TrSource( "Activity.Path.Property{name}", "Activity.Path.Property{source,name}" );
					case PartType.ReferencedDataItem:
						return TrSource( "Activity.Path.ReferencedDataItem{name}", "Activity.Path.ReferencedDataItem{source,name}" );
					case PartType.ReferencedDataItems:
						return TrSource( "Activity.Path.ReferencedDataItems{name}", "Activity.Path.ReferencedDataItems{source,name}" );
					case PartType.ReferenceTotalCount:
						return TrSource( "Activity.Path.ReferenceTotalCount{name}", "Activity.Path.ReferenceTotalCount{source,name}" );
					case PartType.Reference:
						return TrSource( "Activity.Path.Reference{name}", "Activity.Path.Reference{source,name}" );
					case PartType.References:
						return TrSource( "Activity.Path.References{name}", "Activity.Path.References{source,name}" );
					case PartType.Child:
						return TrSource( "Activity.Path.Child{relation}", "Activity.Path.Child{source,relation}" );
					case PartType.Children:
						return TrSource( "Activity.Path.Children{relation}", "Activity.Path.Children{source,relation}" );
					case PartType.ChildrenTotalCount:
						return TrSource( "Activity.Path.ChildrenTotalCount{relation}", "Activity.Path.ChildrenTotalCount{source,relation}" );
					case PartType.FirstObject:
						return Name2 != null
								   ? tr["Activity.Path.FirstObject{name,viewName}", Name ?? "…", TrListViewName( Name, Name2 ) ?? "…"]
								   : tr["Activity.Path.FirstObject{name}", Name ?? "…"];
					case PartType.Object:
						return Name2 != null
								   ? tr["Activity.Path.Object{name,viewName}", Name ?? "…", TrListViewName( Name, Name2 ) ?? "…"]
								   : tr["Activity.Path.Object{name}", Name ?? "…"];
					case PartType.DataItem:
						return tr["Activity.Path.DataItem{id}", Name ?? "…"];
					case PartType.Data:
						return tr["Activity.Path.Data{name}", Name ?? "…"];
					case PartType.SelectedData:
						return Name != null ? tr["Activity.Path.SelectedData{name}", Name ?? "…"] : tr["Activity.Path.SelectedData"];
					case PartType.SelectedObject:
						return tr["Activity.Path.SelectedObject{name}", Name ?? "…"];
					case PartType.SelectedDataItem:
						return tr["Activity.Path.SelectedDataItem{name}", Name ?? "…"];
					case PartType.View:
						return tr["Activity.Path.View"];
					case PartType.Edit:
						return tr["Activity.Path.Edit"];
					case PartType.LogOn:
						return Name != null ? tr["Activity.Path.LogOn{name}", Name ?? "…"] : tr["Activity.Path.LogOn"];
					case PartType.Run:
						return tr["Activity.Path.Run{name}", Name ?? "…"];
					case PartType.Home:
						return tr["Activity.Path.Home"];
					case PartType.Back:
						return tr["Activity.Path.Back"];
					default:
						// Also reached by the enum members from GetObject onward, which have no
						// case here.
						throw new ArgumentOutOfRangeException();
				}
			}

			/// <summary>
			/// Builds the text form that the constructor parses. Names are escaped, so Name "a/b"
			/// becomes "a%2Fb". Name2, when set, follows the name for every type.
			/// </summary>
			public override string ToString() {
				var tid = Uri.EscapeDataString( Name ?? "" );
				if( Name2 != null )
					tid += "/" + Uri.EscapeDataString( Name2 );
				switch( Type ) {
					case PartType.Property:
						return tid;
					case PartType.ReferencedDataItem:
						return tid + "/Reference/DataItem";
					case PartType.ReferencedDataItems:
						return tid + "/References/DataItem";
					case PartType.ReferenceTotalCount:
						return tid + "/Reference/TotalCount";
					case PartType.Reference:
						return tid + "/Reference";
					case PartType.References:
						return tid + "/References";
					case PartType.Child:
						return "//Child/" + tid;
					case PartType.Children:
						return "//Children/" + tid;
					case PartType.ChildrenTotalCount:
						return "//ChildrenTotalCount/" + tid;
					case PartType.FirstObject:
						return "//DataItem/Object/" + tid;
					case PartType.Object:
						return "//Object/" + tid;
					case PartType.DataItem:
						return "//DataItem/" + tid;
					case PartType.Data:
						return "//Data/" + tid;
					case PartType.SelectedData:
						return Name != null ? "//SelectedData/" + tid : "//SelectedData";
					case PartType.SelectedObject:
						return "ListView/" + tid + "/SelectedObject";
					case PartType.SelectedDataItem:
						return "ListView/" + tid + "/SelectedItem";
					case PartType.View:
						return "//View";
					case PartType.Edit:
						return "//Edit";
					case PartType.LogOn:
						return Name != null ? "//LogOn/" + tid : "//LogOn";
					case PartType.Run:
						return "//Run/" + tid;
					case PartType.Home:
						return "//Home";
					case PartType.Back:
						return "//Back";
					case PartType.Unknown:
					default:
						// Unknown parts keep their raw, unescaped text.
						return Name ?? "";
				}
			}

			/// <summary>
			/// Returns the translation key that heads the name picker for this part type. Types
			/// without a name, such as View, Edit, Home and Back, get null.
			/// </summary>
			public string GetNameTidHeader() {
				switch( Type ) {
					case PartType.Property:
					case PartType.ReferencedDataItem:
					case PartType.ReferencedDataItems:
					case PartType.ReferenceTotalCount:
					case PartType.Reference:
					case PartType.References:
						return "Object.Property";
					case PartType.Child:
					case PartType.Children:
					case PartType.ChildrenTotalCount:
						return "Object.NavigationPath";
					case PartType.FirstObject:
					case PartType.Object:
						return "Object.Object";
					case PartType.DataItem:
						return "Id";
					case PartType.Data:
					case PartType.SelectedData:
					case PartType.SelectedDataItem:
					case PartType.SelectedObject:
						return "Name";
					case PartType.LogOn:
					case PartType.Run:
						return "Obj.Application.Id";
				}
				return null;
			}

			/// <summary>
			/// Works out what this part yields when applied to source. Types with no case here,
			/// including the obsolete Reference and References, return null, so Validate rejects
			/// data paths that contain them.
			/// </summary>
			public ActivityVariableInfo GetResultInfo( MobileApplication app, ActivityVariableInfo source ) {
				switch( Type ) {
					case PartType.ReferencedDataItem:
					case PartType.ReferencedDataItems: {
						// Finds the property named Name on the source object and takes the first
						// object it references. The result is a collection if the source already
						// was one, or if the type is ReferencedDataItems.
						if( source == null ) break;
						var oname = source.GetObjectProperties( app )?.FirstOrDefault( p => p.Name == Name )?.ReferenceInfo
										  ?.ReferencedObjects.FirstOrDefault()?.ObjectName;
						var obj   = app.GetObject( oname, false );
						if( obj == null ) break;
						return new ActivityVariableInfo {
															ObjectName   = obj.Name,
															IsCollection = source.IsCollection || Type == PartType.ReferencedDataItems
														};
					}
					case PartType.ReferenceTotalCount:
					case PartType.ChildrenTotalCount:
						// Counts are a single Integer whatever the source is.
						return new ActivityVariableInfo { Type = MobileObjectType.Integer, IsCollection = false };
					case PartType.Child:
					case PartType.Children: {
						if( source == null ) break;
						// Follows the source object's navigation path named Name to the object at
						// its end.
						var obj    = app.GetObject( source.ObjectName, false );
						obj = app.GetObject( obj?.GetNavigationPath( Name )?.GetFinalObjectInfo()?.Name, false );
						if( obj == null ) break;
						return new ActivityVariableInfo {
															ObjectName   = obj.Name,
															IsCollection = source.IsCollection || Type == PartType.Children
														};
					}
					// Ignores source, because these parts start a new root. Type is FirstObject
					// here, so IsCollection is false. Object gives true.
					case PartType.FirstObject:
						return new ActivityVariableInfo {
															ObjectName   = Name,
															IsCollection = Type == PartType.Object
														};
					case PartType.Object:
						return new ActivityVariableInfo {
															ObjectName   = Name,
															IsCollection = Type == PartType.Object
														};
					case PartType.Data:
					case PartType.SelectedData:
					case PartType.SelectedDataItem:
						// The object behind these names is not resolved here and carries a fixed
						// marker name. Only SelectedDataItem is a single item. With no Name the
						// result is null.
						return Name == null
								   ? null
								   : new ActivityVariableInfo {
																  ObjectName   = "?UNKNOWN?",
																  IsCollection = Type != PartType.SelectedDataItem
															  };
					case PartType.Property: {
						if( source == null ) break;
						var obj = app.GetObject( source.ObjectName, false );
						var p   = obj?.GetProperty( Name, false );
						if( p == null ) break;
						// The result carries the property's type but no object name. It is a
						// collection when the source was.
						return new ActivityVariableInfo {
															Type         = p.Type,
															IsCollection = source.IsCollection
														};
					}
				}
				return null;
			}
		}

		/// <summary>
		/// The constructor never produces members from GetObject onward.
		/// </summary>
		public enum PartType {
			Unknown,
			Property,
			ReferencedDataItem,
			ReferencedDataItems,
			ReferenceTotalCount,
			[Obsolete]
			Reference,
			[Obsolete]
			References,
			Child,
			Children,
			ChildrenTotalCount,
			FirstObject,
			Object,
			DataItem,
			Data,
			SelectedData,
			SelectedDataItem,
			SelectedObject,
			View,
			Edit,
			LogOn,
			Run,
			Home,
			Back,
			GetObject,
			GetDataCollection,
			GetNavigationPath,
			GetNavigationReversePath,
			GetDetailsViewItem
		}

		/// <summary>
		/// Lists the names offered for a part of selectedType appended to this path. Names come
		/// from the object this path currently resolves to.
		/// </summary>
		public string[] GetAllowedChildNames( PartType selectedType, MobileApplication app, ActivityVariableInfo sourceInfo ) {
			(MobileObject obj, bool isFilter) GetCurrentObject() {
				// Names are offered only when the path so far ends on a data item. A filter data
				// item offers its filter properties instead of its ordinary properties.
				var fvi = GetFinalVariableInfo( app, sourceInfo, false );
				if( fvi == null || !fvi.IsDataItem ) return (null, false);
				var res = app.GetObject( fvi.ObjectName, false );
				return (res, fvi.IsFilterDataItem);
			}

			switch( selectedType ) {
				case PartType.Property:
					var (objp, isFilterP) = GetCurrentObject();
					return objp != null
							   ? (isFilterP ? objp.FilterProperties : objp.Properties)
								 .Select( p => p.Name ).ToArray()
							   : new string[0];
				case PartType.ReferencedDataItem:
				case PartType.ReferencedDataItems:
				case PartType.ReferenceTotalCount:
				case PartType.Reference:
				case PartType.References:
					var (objr, isFilterR) = GetCurrentObject();
					return objr != null
							   ? (isFilterR ? objr.FilterProperties : objr.Properties)
								 .Where( p => p.IsReference ).Select( p => p.Name ).ToArray()
							   : new string[0];
				case PartType.Child:
				case PartType.Children:
				case PartType.ChildrenTotalCount:
					var objc = GetCurrentObject().obj;
					return objc != null
							   ? objc.NavigationPaths.Select( p => p.Name ).ToArray()
							   : new string[0];
				// Object roots may name any object in the app.
				case PartType.FirstObject:
				case PartType.Object:
					return app.Objects.Select( p => p.Name ).ToArray();

				// These types take an id or name that is typed freely, or no name at all.
				case PartType.DataItem:
				case PartType.Data:
				case PartType.SelectedData:
				case PartType.SelectedDataItem:
				case PartType.SelectedObject:
					return new string[0];
				// Null means the type takes no name picker at all, unlike the empty arrays above.
				default:
					return null;
			}
		}

		/// <summary>
		/// Offers the list views of the object named by name, for picking an Object or FirstObject
		/// Name2. Each entry shows the translated display name followed by the raw view name,
		/// sorted by view name. Null is returned for other types or an unknown object.
		/// </summary>
		public List<PickerItem<string>> GetAllowedChildNames2( PartType selectedType, string name, MobileApplication app,
															   ActivityVariableInfo sourceInfo,
															   MobileHost mh ) {
			switch( selectedType ) {
				case PartType.FirstObject:
				case PartType.Object:
					var objp = app.GetObject( name, false );
					return objp?.ListViews.Where( v => v.Name != null ).Select( v => new PickerItem<string> {
																												Value   = v.Name,
																												DisplayText = mh.Translator[v.tidDisplayName] + " (" + v.Name + ")"
																											}
						)
							   .OrderBy( pi => pi.Value ).ToList();
			}
			return null;
		}

		/// <summary>
		/// Walks the parts as GetFinalVariableInfo does and collects the query parameter names they
		/// need. These come from Child and Children navigation paths and from the list views named
		/// by Object and FirstObject. Each name appears once, and the list is sorted.
		/// </summary>
		public string[] GetAllowedQueryParameterNames(MobileApplication app, ActivityVariableInfo sourceInfo) {
			List<string> parameterNames = new List<string>();
			foreach( var p in Parts ) {
				switch( p.Type ) {
					case PartType.Child:
					case PartType.Children:
					// The navigation path is looked up on the object this part starts from, and
					// only when that is a data item.
					if (sourceInfo != null && sourceInfo.IsDataItem) {
						NavigationPath navigationPath = app.GetObject(sourceInfo.ObjectName, false)?.GetNavigationPath(p.Name);
						if (navigationPath != null) {
							foreach (MobileParameter parameter in from mp in navigationPath.GetParameters() where mp.Name != null && !parameterNames.Contains(mp.Name) select mp) {
								parameterNames.Add(parameter.Name);
							}
						}
					}
						break;
					case PartType.FirstObject:
					case PartType.Object:
						MobileObjectListView objectListView = app.GetObject(p.Name, false)?.GetListView(p.Name2);
						if (objectListView != null) {
							foreach (MobileParameter parameter in from mp in objectListView.GetParameters() where mp.Name != null && !parameterNames.Contains(mp.Name) select mp) {
								parameterNames.Add(parameter.Name);
							}
						}
						break;
				}
				// sourceInfo advances only after the part's parameters are collected, so the next
				// part is looked up on this part's result.
				sourceInfo = p.GetResultInfo( app, sourceInfo );
			}
			parameterNames.Sort();
			return parameterNames.ToArray();
		}

	}
}
