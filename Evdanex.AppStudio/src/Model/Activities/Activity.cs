/*
 * Defines the base of a tree of activities, where each activity holds named bindings and each
 * binding holds child activities that run in order, the last result being the binding's value.
 * ExecuteAsync first evaluates the Host.* bindings for progress, delay and detached running. It
 * then either runs OnExecuteAsync locally or ships the activity, wrapped in a Sequence with its
 * variables, to the server as JSON. It finally stores the result under the global variable named
 * by the Result binding. A static registry maps class names to Activity subtypes. Create and the
 * private readers use that registry to parse expression strings, JSON objects, arrays and literals
 * into activity trees, repairing some shapes on the way. ToJson writes the same
 * "Type"-plus-bindings shape back out.
 */
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Security;
using Evdanex.AppStudio.Threading;
using Newtonsoft.Json;
using  NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model.Activities
{
	/// <summary>
	/// Subclasses implement OnExecuteAsync and may add bindings through
	/// OnGetDefaultActivityBindings; callers run an activity only through the public ExecuteAsync,
	/// which wraps OnExecuteAsync with the Host handling and Result storage.
	/// </summary>
	public abstract class Activity
	{
		// ==========
		public const string ClipboardActivityBindingType	= "ActivityBinding";
		/// <summary>
		/// Null until a binding is first auto-created. Lookups by name take the first match, so a
		/// later duplicate name is invisible to GetActivityBinding but is still serialized by
		/// ToJson.
		/// </summary>
		public List<ActivityBinding> ActivityBindings		{ get; set; }
		/// <summary>
		/// Filled once per instance on the first GetDefaultActivityBindings call; the same array
		/// object is returned on every later call.
		/// </summary>
		private ActivityBinding[] _defaultActivityBindings;


		// ==========
		private static readonly Logger Log;
		
		/// <summary>
		/// Keyed by the simple class name, not the full name. Duplicate names among types found by
		/// the static constructor make ToDictionary throw, while RegisterActivity overwrites an
		/// existing entry.
		/// </summary>
		private static readonly Dictionary<string, Type>	ActivityTypes;


		// ==========
		public const string IdHost					= "Host";
		/// <summary>
		/// Binding names read by ExecuteAsync before the activity body runs; Host picks where it
		/// runs and Host.Variables lists the variables sent along to the server.
		/// </summary>
		public const string IdHostVariables			= "Host.Variables";
		public const string IdHostProgressStatus	= "Host.Progress.Status";
		public const string IdHostProgressValue		= "Host.Progress.Value";  
		public const string IdHostProgressValueSpan	= "Host.Progress.Value.Span";  
		public const string IdHostDelay				= "Host.Delay";
		public const string IdHostIsDetachedTask	= "Host.IsDetachedTask";
		public const string IdHostDelayedTaskAggregatorId	= "Host.DelayedTaskAggregatorId";
		/// <summary>
		/// The only non-null Host value ExecuteAsync accepts; any other value throws "Unknown
		/// host".
		/// </summary>
		public const string HostServer				= "Server";
        

		// ==========
		
		private Dictionary<string, object> _variables;

		
		// ==========
		private const string PropertyNameSystemName			= "Name";
		/// <summary>
		/// The Result binding holds the name of the global variable that receives the return value
		/// of ExecuteAsync.
		/// </summary>
		public const string PropertyNameSystemResult		= "Result";
		private const string PropertyNameMetaDescription	= "Meta.Description";

		/// <summary>
		/// Binding name under which CreateSequence stores the children of a Sequence.
		/// </summary>
		public const string PropertyNameActivities			= "Activities";


		// ==========
		private bool	_nameWasSet;
		/// <summary>
		/// Paired with _nameWasSet: the Name getter throws until either the Name setter runs or
		/// ExecuteHereAsync evaluates the Name binding.
		/// </summary>
		private string	_name;


		// ==========
		protected abstract Task<object>	OnExecuteAsync(ActivityContext context);


		// ==========
		public ActivityBinding[] GetDefaultActivityBindings()
		{
			// Cached after the first call, so a later change to what OnGetDefaultActivityBindings
			// would return is not seen here; IsValid calls the virtual method directly instead.
			return (_defaultActivityBindings ??= OnGetDefaultActivityBindings().ToArray());
		}

		/// <summary>
		/// Overrides define what IsValid checks (IsRequired) and what GetAllowedPropertyNames lists
		/// (IsHidden); the list is built anew on each call.
		/// </summary>
		protected virtual IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
		{
			return new List<ActivityBinding>
			{
				new ActivityBinding(PropertyNameSystemResult,		0, int.MaxValue, false, false, false, false),
				new ActivityBinding(IdHost,							0, int.MaxValue, false, false, true, true),
				new ActivityBinding(IdHostVariables,				0, int.MaxValue, false, false, false, true),
				new ActivityBinding(IdHostProgressStatus,			0, int.MaxValue),
				new ActivityBinding(IdHostProgressValue,			0, int.MaxValue),
				new ActivityBinding(IdHostProgressValueSpan,		0, int.MaxValue),
				new ActivityBinding(IdHostDelay,					0, int.MaxValue),
				new ActivityBinding(IdHostIsDetachedTask,			0, int.MaxValue),
				new ActivityBinding(IdHostDelayedTaskAggregatorId,	0, int.MaxValue)
			};
		}


		// ==========
		protected async Task<string> GetStringAsync(ActivityContext context, string name)
		{
			// A missing binding returns null without evaluating anything. A present binding yields
			// the last child's result: a string is returned, null gives null, and any other type
			// throws InvalidOperationException with that type's name.
			if (GetActivityBinding(name) != null)
			{
				var value = await ExecuteAsync(name, context).ConfigureAwait(false);

				if (value is string result)
				{
					return result;
				}

				if (value != null)
				{
					throw new System.InvalidOperationException(name + " wrong type: " + value.GetType().Name);
				}
			}

			return null;
		}

		/// <summary>
		/// Appends to the binding, creating it if needed; existing children are never replaced, so
		/// repeated calls build up a multi-step binding.
		/// </summary>
		public void AddItem(string name, Activity value)
		{
			GetActivityBinding(name, true).Activities.Add(value);
		}

		public void AddItems(string name, IEnumerable<Activity> values)
		{
			GetActivityBinding(name, true).Activities.AddRange(values);
		}

		/// <summary>
		/// Wraps the string in a Text Constant before appending.
		/// </summary>
		public void AddItem(string name, string value)
		{
			AddItem(name, Constant.Create(MobileObjectType.Text, value));
		}

		public void ClearItem(string name)
		{
			// Removes every binding with this name, duplicates included; a no-op while
			// ActivityBindings is null.
			ActivityBindings?.RemoveAll(i => i.Name == name);
		}

		protected Task<object> ExecuteAsync(string name, ActivityContext context)
		{
			var ab = GetActivityBinding(name);
			Log.Trace("Execute('" + name + "') - " + (ab?.ToString() ?? "(null)"));

			return ExecuteAsync(ab, context);
		}

		/// <summary>
		/// Children run strictly one after another and only the last result is kept. An empty
		/// binding and a missing binding both yield null, so callers cannot tell them apart.
		/// </summary>
		protected async Task<object> ExecuteAsync(ActivityBinding ab, ActivityContext context)
		{
			if (ab == null) return null;

			object result = null;
			foreach (var activity in ab.Activities)
			{
				result = await activity.ExecuteAsync(context).ConfigureAwait(false);
			}

			return result;
		}

		public ActivityBinding GetActivityBinding(string name, bool autoCreate = false)
		{
			// Returns an existing binding even when autoCreate is true; a new one is only added
			// when none matches.
			var ab = ActivityBindings?.FirstOrDefault(n => n.Name == name);
			if (ab != null || !autoCreate) return ab;

			// The list is created lazily, only on the auto-create path.
			ActivityBindings ??= new List<ActivityBinding>();

			ab = new ActivityBinding { Name = name };
			ActivityBindings.Add(ab);
			
			return ab;
		}

		public bool ContainsActivityBinding(string name)
		{
			return GetActivityBinding(name) != null;
		}
		
		/// <summary>
		/// Drops null elements and null ToString results, so the array can be shorter than the
		/// binding; a missing binding gives null rather than an empty array.
		/// </summary>
		protected async Task<string[]> GetStringArrayAsync(ActivityContext context, string name)
		{
			var values = await GetArrayAsync(context, name).ConfigureAwait(false);
			
			return values?
				.Select(a => a?.ToString())
				.Where(s => s != null)
				.ToArray();
		}
		
		/// <summary>
		/// Unlike ExecuteAsync(ActivityBinding, ...), keeps every child's result, nulls included,
		/// in child order. A missing binding gives null and an empty binding gives an empty array.
		/// </summary>
		protected async Task<object[]> GetArrayAsync(ActivityContext context, string name)
		{
			List<object> list = null;
			
			var ab = GetActivityBinding(name);
			if (ab != null)
			{
				list = new List<object>();
				
				foreach (var activity in ab.Activities)
				{
					var value = await activity.ExecuteAsync(context).ConfigureAwait(false);
					
					list.Add(value);
				}
			}
			
			return list?.ToArray();
		}

		/// <summary>
		/// Evaluates nothing: only Constant children contribute their SerializedValue, and any
		/// other child is skipped silently.
		/// </summary>
		public string[] GetSimpleArray(string name)
		{
			List<string> list = null;
			
			var ab = GetActivityBinding(name);
			if (ab != null)
			{
				list = ab.Activities
					.OfType<Constant>()
					.Select(a => a.SerializedValue)
					.ToList();
			}
			
			return list?.ToArray();
		}
		
		/// <summary>
		/// Keys are binding names with the prefix cut off; for example, with prefix "Query." a
		/// binding "Query.id" yields key "id". The value comes from ExecuteAsync by name, which
		/// picks the first binding of that name, so duplicate names all get the first binding's
		/// value.
		/// </summary>
		protected async Task<Dictionary<string, object>> GetDictionaryAsync(ActivityContext context, string prefix)
		{
			var dict = new Dictionary<string, object>();
			
			foreach (var ab in ActivityBindings)
			{
				if (ab.Name.StartsWith(prefix))
				{
					string key = ab.Name.Substring(prefix.Length);
					
					var value = await ExecuteAsync(ab.Name, context).ConfigureAwait(false);
					
					dict[key] = value;
				}
			}
			
			return dict;
		}
		
		/// <summary>
		/// Returns null, not an empty dictionary, when no binding matches the prefix. Each value is
		/// turned into a string by SerializeValueAutomatic and traced to the log.
		/// </summary>
		protected async Task<Dictionary<string, string>> GetQueryParametersAsync(ActivityContext context, string prefix)
		{
			Dictionary<string, string> parameters = null;
					
			var dict = await GetDictionaryAsync(context, prefix).ConfigureAwait(false);
			foreach (string k in dict.Keys)
			{
				 var v = MobileObjectProperty.SerializeValueAutomatic(dict[k]);

				 parameters ??= new Dictionary<string, string>();
				 parameters[k] = v;
				 
				 Log.Trace("Parameter: " + k + "=" + v);
			}
			
			return parameters;
		}

		/// <summary>
		/// A string result is treated as expression source and evaluated before conversion. A
		/// missing binding gives false, and a result Convert.ToBoolean cannot handle throws.
		/// </summary>
		internal async Task<bool> ExecuteConditionAsync(ActivityContext context, string name = "Condition")
		{
			var value = await ExecuteAsync(name, context).ConfigureAwait(false);

			if (value is string expr)
			{
				value = (await Expression.ExecuteContentExtendedAsync(expr, context).ConfigureAwait(false)).Result;
			}

			return Convert.ToBoolean(value ?? false);
		}

		/// <summary>
		/// Lazy: yields this activity first, then the children each binding reports, in binding
		/// order; it yields only this activity when there are no bindings.
		/// </summary>
		public IEnumerable<Activity> GetSelfAndChildrenActivities()
		{
			yield return this;

			if (ActivityBindings == null) yield break;

			foreach (Activity a in ActivityBindings.SelectMany(activityBinding => activityBinding.GetChildrenActivities()))
			{
				yield return a;
			}
		}

		/// <summary>
		/// Scans only the assembly that declares Activity; subtypes from other assemblies must be
		/// added with RegisterActivity before CreateFromType can build them by name.
		/// </summary>
		static Activity()
		{
			Log = LogManager.GetLogger("Activity");
			
			var tActivity = typeof(Activity);
			var at = tActivity.Assembly.GetTypes();
			var al = at.Where(t => tActivity.IsAssignableFrom(t) && t != tActivity).ToList();
			ActivityTypes = al.ToDictionary(t => t.Name, t => t);
		}

		/// <summary>
		/// Throws for Activity itself and for non-subclasses. A name already present is overwritten
		/// after a warning, so the last registration wins.
		/// </summary>
		public static void RegisterActivity(Type t)
		{
			var tActivity = typeof(Activity);
			if (!tActivity.IsAssignableFrom(t) || t == tActivity)
			{
				throw new Exception("Can't register Activity");
			}

			var name = t.Name;

			if (ActivityTypes.ContainsKey(name))
			{
				Log.Warn("Activity '" + name + "' already registered");
			}
			
			ActivityTypes[name] = t;
		}

		/// <summary>
		/// Read only from a single Constant child without executing; any other binding shape gives
		/// null, which ExecuteAsync treats as running locally.
		/// </summary>
		public string Host
		{
			get { return GetSimpleProperty(IdHost)?.SerializedValue; }
		}

		public bool IsHostServer
		{
			get { return Host == HostServer; }
		}

		public string[] GetHostVariables()
		{
			return GetSimpleArray(IdHostVariables);
		}

		/// <summary>
		/// Enter and Leave bracket the whole body, including the server call and the delay. The
		/// Result binding is evaluated only after Leave and only when no exception escaped.
		/// </summary>
		public async Task<object> ExecuteAsync(ActivityContext context)
		{
			object res = null;

			bool wasProgressBegin = false;

			context.Enter(this);
			try
			{
				int delay = 0;

				string delayedTaskAggregatorId = null;

				bool isDetachedTask = false;

				// ======================
				if (MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
				{
					bool hasProgress = false;

					if (GetActivityBinding(IdHostProgressStatus) != null)
					{
						hasProgress = true;

						var value = await ExecuteAsync(IdHostProgressStatus, context).ConfigureAwait(false);

						ProgressStatus = value?.ToString();
					}

					if (GetActivityBinding(IdHostProgressValue) != null)
					{
						hasProgress = true;

						var value = await ExecuteAsync(IdHostProgressValue, context).ConfigureAwait(false);
						
                        // Convert.ToByte(null) gives 0. Values outside 0–255 or non-numeric text
                        // throw and fall back to 0; for example, "300" overflows and logs a
                        // warning, while "" also falls back to 0 but without a warning.
                        try
						{
							ProgressValue = Convert.ToByte(value);
						}
						catch (Exception ex)
						{
							ProgressValue = 0;
							
							if (value is not string str || !string.IsNullOrWhiteSpace(str))
							{
								Log.Warn( ex, "ProgressValue error");
							}
						}
					}

                    if (GetActivityBinding(IdHostProgressValueSpan) != null)
                    {
                        hasProgress = true;

                        var value = await ExecuteAsync(IdHostProgressValueSpan, context).ConfigureAwait(false);
                        
                        // Same fallback to 0 and the same warning rule as ProgressValue.
                        try
						{
							ProgressValueSpan = Convert.ToByte(value);
						}
						catch (Exception ex)
						{
							ProgressValueSpan = 0;
							
							if (value is not string str || !string.IsNullOrWhiteSpace(str))
							{
								Log.Warn( ex, "ProgressValueSpan error");
							}
						}
                    }

					// wasProgressBegin makes the finally block call End exactly once, and only
					// when Begin was reached.
					if (hasProgress)
					{
						context.MobileHost.Progress.Begin(ProgressStatus, ProgressValue);
						wasProgressBegin = true;
					}
				}
				
				// Task.Delay takes milliseconds; unlike the progress values, a conversion failure
				// here is not caught and ends the execution.
				if (GetActivityBinding(IdHostDelay) != null)
				{
					var value = await ExecuteAsync(IdHostDelay, context).ConfigureAwait(false);

					delay = Convert.ToInt32(value ?? 0);
				}

				if (GetActivityBinding(IdHostDelayedTaskAggregatorId) != null)
				{
					// GetStringAsync throws if this binding evaluates to a non-string.
					var value = await GetStringAsync(context, IdHostDelayedTaskAggregatorId).ConfigureAwait(false);

					delayedTaskAggregatorId = value;
				}

				if (GetActivityBinding(IdHostIsDetachedTask) != null)
				{
					var value = await ExecuteAsync(IdHostIsDetachedTask, context).ConfigureAwait(false);

					isDetachedTask = Convert.ToBoolean(value ?? false);
				}
            
				// ======================
				var runHere = true;
                
				// Null Host runs locally. Server runs remotely only on the client side, so on the
				// other side runHere stays true and the body runs here.
				switch (Host)
				{
					case null:
						break;
					
					case HostServer:
					{
						#region Server Call
						if (MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
						{
							var hostVariables = GetHostVariables();

							runHere = false;
							
							// Checked before anything is built or sent; offline execution throws
							// instead of queuing.
							if (!context.MobileHost.IsOnline)
							{
								throw new Exception("Online mode is required");
							}

							// A HashSet so an item reachable through several variables is
							// refreshed only once after the call.
							var itemsToSync = new HashSet<DataItem>();

							Sequence seq = new Sequence();
							
							// Rebuilds each listed variable on the server side. A DataItem becomes
							// a Selector whose Path names its Id and whose Result is the variable
							// name; for example, "order" holding item 42 gives Path
							// "//DataItem/42". A list becomes a "Create List" Collection plus one
							// "Add" Collection per DataItem element, and non-DataItem elements are
							// skipped.
							if (hostVariables != null)
							{
								foreach (string vName in hostVariables)
								{
									var v = context.GetValue(vName);

									if (v is DataItem di)
									{
										// Waits for the item to synchronize (at most 30 seconds)
										// before it is referenced by Id.
										await di.WhenSynchronized(TimeSpan.FromSeconds(30)).ConfigureAwait(false);

										itemsToSync.Add(di);

										Selector sel = new Selector { Result = vName };
										sel.AddItem("Path", string.Format("//DataItem/{0}", di.Id));

										seq.AddItem(sel);
									}
									else if (v is System.Collections.IList ilist)
									{
										Collection col = new Collection { Result = vName };
										col.AddItem("Create", "List");
										
										seq.AddItem(col);

										foreach (object o in ilist)
										{
											if (o is DataItem d)
											{
												itemsToSync.Add(d);

												await d.WhenSynchronized(TimeSpan.FromSeconds(30))
													.ConfigureAwait(false);
												
												Selector sel = new Selector();
												sel.AddItem("Path", string.Format("//DataItem/{0}", d.Id));

												Collection listAdd = new Collection { Name = vName };
												seq.AddItem(listAdd);

												listAdd.AddItem("Add", sel);
											}
										}
									}
									else
									{
										// Variables of other types are logged and left out; the
										// call still goes ahead without them.
										Log.Error("Variable '" + vName + "' of type '" + (v?.GetType().FullName ?? "null") + "' cannot be sent to sever");
									}
								}
							}

							// Added after the steps that rebuild its variables, so they come first
							// in the serialized Sequence.
							seq.AddItem(this);
							
							
							var json = seq.ToJson(false);

							var mc = await context.MobileHost.Data.BeginInvokeAsync(true, 0, "System.ServerExecute", new [] { json }).ConfigureAwait(false);
							
							// Waits up to 30 minutes for the remote call to synchronize before
							// reading its result bytes.
							await mc.WhenSynchronized(TimeSpan.FromMinutes(30)).ConfigureAwait(false);

							var bytesResult = await mc.GetResultAsync().ConfigureAwait(false);

							var result = await DataCryptor.DeserializeAsync<object>(bytesResult).ConfigureAwait(false);
							res = result;

							// check exception in value
							if (res is MobileExceptionContract errorContract)
							{
								throw new MobileException(errorContract);
							}

							// if we are synchronizing items, let's refresh them here to preserve coherence
							foreach (DataItem item in itemsToSync)
							{
								await item.RefreshFromServerAsync(false, true).ConfigureAwait(false);
							}
						}
						#endregion
						break;
					}
					
					default:
						throw new Exception("Unknown host: " + Host);
				}

				// ======================
				if (runHere)
				{
					// A detached run gets a plain clone of the context and its result is
					// discarded. res stays null, so a Result binding stores null right away, and
					// the outer finally ends progress and calls Leave while the task may still be
					// running.
					if (isDetachedTask)
					{
						var contextPlain = context.ClonePlain();
						
						SmartDispatcher.RunDetachedTask(async () =>
						{
							// The clone needs its own Enter/Leave because the outer context has
							// already been left by the time the task runs.
							contextPlain.Enter(this);
							try
							{
								await ExecuteHereAsync(contextPlain).ConfigureAwait(false);
							}
							finally
							{
								contextPlain.Leave();
							}
						});
					}
					else
					{
						var result = await ExecuteHereAsync(context).ConfigureAwait(false);
						res = result;
					}
				}

				// ==================
				async Task<object> ExecuteHereAsync(ActivityContext ctx)
				{
					// DelayedTaskAggregatorIdCheck is called with true before the wait and with
					// false after it. If the two returned values differ, the body is skipped and
					// null is returned.
					if (delay > 0)
					{
						int delayedTaskAggregatorIdHash = context.MobileHost.DelayedTaskAggregatorIdCheck(delayedTaskAggregatorId, true);

						await Task.Delay(delay).ConfigureAwait(false);

						if (delayedTaskAggregatorIdHash !=
						    context.MobileHost.DelayedTaskAggregatorIdCheck(delayedTaskAggregatorId, false))
						{
							return null;
						}
					}

					// The Name binding is evaluated on each run, so after execution Name can hold
					// a computed value that differs from NameStatic.
					_name = await GetStringAsync(ctx, PropertyNameSystemName).ConfigureAwait(false);
					_nameWasSet = true;

					return await OnExecuteAsync(ctx).ConfigureAwait(false);
				}
			}
			finally
			{
				// Runs even when an exception escapes, pairing the earlier Begin.
				if (wasProgressBegin)
				{
					context.MobileHost.Progress.End();
				}

				context.Leave();
			}
			
			// A non-empty name stores res as a global value; this includes null from a detached or
			// delay-skipped run, and the server's result on a remote run.
			var future = await GetStringAsync(context, PropertyNameSystemResult).ConfigureAwait(false);
			if (!string.IsNullOrEmpty(future))
			{
				context.SetGlobalValue(future, res);
			}

			return res;
		}

		/// <summary>
		/// A getter with a side effect: it copies IsRequired from the default bindings onto
		/// matching existing bindings before validating. A missing required binding or any invalid
		/// present binding makes it false.
		/// </summary>
		public virtual bool IsValid
		{
			get
			{
				foreach (ActivityBinding abRequired in OnGetDefaultActivityBindings())
				{
					var ab = GetActivityBinding(abRequired.Name);
					if (ab != null)
					{
						ab.IsRequired = abRequired.IsRequired;
					}
					
					if (ab == null)
					{
						if (abRequired.IsRequired) return false;

						continue;
					}

					if (!ab.IsValid) 
						return false;
				}

				return true;
			}
		}

		/// <summary>
		/// A registered type needs a public parameterless constructor, otherwise GetConstructor
		/// returns null and the Invoke call throws. Unregistered names fall back to a
		/// DynamicActivity of that type name.
		/// </summary>
		public static Activity CreateFromType(string type)
		{
			if (ActivityTypes.TryGetValue(type, out var t))
			{
				var constructor = t.GetConstructor(Type.EmptyTypes);

				return (Activity)constructor.Invoke(null);
			}
			else
			{
				return DynamicActivity.CreateDynamicActivity(type);
			}
		}
		
		/// <summary>
		/// Skips obsolete types and those without a matching category attribute, and removes four
		/// fixed names. For API it adds "Payment" whether or not such a type is registered, then
		/// sorts with the default string comparer.
		/// </summary>
		public static List<string> GetPublicTypes(ActivityCategory category)
		{
			var types = new List<string>();

			foreach (var t in ActivityTypes.Values)
			{
				if (t.GetCustomAttributes(typeof(ObsoleteAttribute), true).Length != 0) continue;
				if (!t.GetCustomAttributes(typeof(ActivityCategoryAttribute), true).Any(a => ((ActivityCategoryAttribute)a).Category ==  category)) continue;
				
				types.Add(t.Name);
			}

			types.Remove("Export");
			types.Remove("SystemAction");
			types.Remove("Prototype");
			types.Remove("DynamicActivity");
			
			if (category == ActivityCategory.API)
			{
				types.Add("Payment");
			}
			
			types.Sort();

			return types;
		}

		/// <summary>
		/// Per-instance variable store, separate from context variables; the dictionary is created
		/// on the first SetValue.
		/// </summary>
		public bool ContainsVariable(string name)
		{
			return _variables?.ContainsKey(name) ?? false;
		}

		public void SetValue(string name, object value)
		{
			if (name == null) throw new Exception("Cannot use 'null' as variable name");
			
			if (_variables == null) _variables = new Dictionary<string, object>();

			_variables[name] = value;
		}

		/// <summary>
		/// Returns null both for a missing name and for a stored null.
		/// </summary>
		public object GetValue(string name)
		{
			object v = null;
			
			_variables?.TryGetValue(name, out v);

			return v;
		}

		public void RemoveValue(string name)
		{
			_variables?.Remove(name);
		}

		/// <summary>
		/// A string result is treated as a variable name and replaced by that variable's value, so
		/// a literal string cannot be returned from here. The required check throws only when the
		/// binding exists; a missing binding returns null even when isRequired is true.
		/// </summary>
		protected async Task<object> GetObjectSourceAsync(ActivityContext context, string name = "Source", bool isRequired = false, string msgContext = null)
		{
			Log.Trace("GetObjectSource('" + name + "')");

			var value = await ExecuteAsync(name, context).ConfigureAwait(false);

			if (value is string variable)
			{
				value = await context.GetValueAsync(variable).ConfigureAwait(false);
			}

			if (value == null && isRequired && ContainsActivityBinding(name))
			{
				string msg = "GetObjectSource('" + name + "') is null";
				if (!string.IsNullOrEmpty(msgContext)) msg = msgContext + ": " + msg;
				
				throw new NullReferenceException(msg);
			}
			
			return value;
		}

		/// <summary>
		/// Returns the live key collection, not a snapshot, so later SetValue or RemoveValue calls
		/// show through.
		/// </summary>
		public IEnumerable<string> GetVariableNames()
		{
			IEnumerable<string> variables = _variables?.Keys;

			return variables ?? Array.Empty<string>();
		}

		/// <summary>
		/// Builds "$name" bindings: mapped expressions first, then one Selector per DataItem
		/// context variable with a non-zero Id. If a DataItem variable shares a name with a mapped
		/// key, AddItem appends a second activity to that binding.
		/// </summary>
		protected static Setter CreateSetter(ActivityContext context, Dictionary<string, string> mapNewName2Name = null)
		{
			var setter = new Setter();

			if (mapNewName2Name != null)
			{
				foreach (string key in mapNewName2Name.Keys)
				{
					setter.AddItem("$" + key, new Expression { Content = mapNewName2Name[key] });
				}
			}

			var variables = context.GetAllVariables();
			foreach (string varName in variables.Keys)
			{
				if (variables[varName] is not DataItem di) continue;
				if (di.Id == 0) continue;
				
				var v = new Selector();
				v.AddItem("Path", string.Format("//DataItem/{0}", di.Id));
					
				setter.AddItem("$" + varName, v);
			}

			return setter;
		}

        public string GetActivityName(MobileHost mh)
        {
			// The translator key is "Activity.Type." followed by the runtime class name.
			return mh.Translator["Activity.Type." + GetType().Name];
        }

        public virtual string GetHeaderText(MobileHost mh, bool includeType)
        {
	        if (!includeType) return "…";

			return "(" + GetActivityName(mh) + ") …";
		}

		// ==========
		

		
        public string ToJson(bool isIndented = false)
        {
	        // Disposing the JsonTextWriter flushes it into the StringBuilder before the text is
	        // read.
	        var result = new System.Text.StringBuilder();
	        using (var textWriter = new StringWriter(result))
	        {
		        using (var writer = new JsonTextWriter(textWriter))
		        {
			        writer.Formatting = isIndented ? Formatting.Indented : Formatting.None;
			        this.ToJson(writer);
		        }
	        }

	        return result.ToString();
        }

        /// <summary>
        /// Writes "Type" first, which the reader requires as the first property. DynamicActivity
        /// writes its stored type so it round-trips by name. Duplicate binding names become
        /// duplicate JSON properties, which ReadJson merges back into one binding.
        /// </summary>
        public virtual void ToJson(JsonTextWriter writer)
        {
			writer.WriteStartObject();
			writer.WritePropertyName("Type");

			if (this is DynamicActivity dyna)
			{
				writer.WriteValue(dyna.Type);
			}
			else
			{
				writer.WriteValue(GetType().Name);
			}

			if (ActivityBindings != null)
			{
				foreach (ActivityBinding ab in ActivityBindings)
				{
					writer.WritePropertyName(ab.Name);
					ab.ToJson(writer);
				}
			}

			writer.WriteEndObject();
        }

        public async Task<string> ToJsonAsync(ActivityContext context)
        {
	        var sb = new System.Text.StringBuilder();
	        
	        using (var sw = new StringWriter(sb))
	        {
		        using (var writer = new JsonTextWriter(sw))
		        {
			        writer.Formatting = Formatting.None;

			        // The context's activities go first and this activity is appended last.
			        var list = await context.ToActivitiesAsync().ConfigureAwait(false);
					
					list.Add(this);
			        
					ActivityBinding.ToJson(writer, list);
		        }
	        }
	        
	        return sb.ToString();
        }

        /// <summary>
        /// Accepted forms: "=a+b" becomes an Expression with Content "a+b". A JSON object or array
        /// becomes activities, where two or more become a Sequence and one is returned alone.
        /// Quoted text becomes a Text Constant, true/false a Boolean, null a Text Constant with
        /// null value, "undefined" null, and a plain integer such as "-7" an Integer. Anything else
        /// throws.
        /// </summary>
        public static Activity Create(string json)
		{
			if (string.IsNullOrEmpty(json)) return null;

			var originalJson = json;

			json = json.Trim();

			Activity sa = null;

			if (json.StartsWith("="))
			{
				sa = new Expression { Content = json.Substring(1) };
			}
			else if (json.StartsWith("{") || json.StartsWith("["))
			{
				try
				{
					using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
					{
						reader.DateParseHandling = DateParseHandling.None;

						// An input that yields no token leaves sa null.
						if (reader.Read())
						{
							switch (reader.TokenType)
							{
								case JsonToken.StartObject:
								case JsonToken.StartArray:
									break;
								
								case JsonToken.String:
									return Create(reader);
								
								default:
									throw new Exception("StartObject/StartArray missing");
							}

							var list = ReadActivities(reader);
							
							// Zero activities, for example "[]", give FirstOrDefault's null.
							if (list.Count > 1)
							{
								sa = CreateSequence(list);
							}
							else
							{
								return list.FirstOrDefault();
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Logs the message with the trimmed JSON, then rethrows the original
					// exception.
					Log.Error(ex.Message + "\nJSON:\n" + json);
					throw;
				}
			}
			else
			{
				// ======
				if (json.StartsWith("'") || json.StartsWith("\""))
				{
					return Constant.CreateFromSerializedValue(MobileObjectType.Text, Expression.ParseText(json));
				}

				// ======
				if (json == "true")
				{
					return Constant.Create(MobileObjectType.Boolean, true);
				}

				// ======
				if (json == "false")
				{
					return Constant.Create(MobileObjectType.Boolean, false);
				}

				// ======
				if (json == "null")
				{
					return Constant.Create(MobileObjectType.Text, null);
				}
				
				// ======
				if (json == "undefined")
				{
					return null;
				}
				
				// ======
				if (int.TryParse(json, out var v))
				{
					return Constant.CreateFromSerializedValue(MobileObjectType.Integer, json);
				}

				throw new System.InvalidOperationException("Invalid action: " + originalJson);
			}

			return sa;
		}

		public static Sequence CreateSequence(IEnumerable<Activity> list)
		{
			var sa = new Sequence();

			// The single "Activities" binding with the same 0 to int.MaxValue range used by the
			// default bindings.
			var ab = new ActivityBinding(PropertyNameActivities, 0, int.MaxValue);
			ab.Activities.AddRange(list);

			sa.ActivityBindings = new List<ActivityBinding> { ab };
			return sa;
		}

		/// <summary>
		/// Token types not listed, such as Float or Date, give null, which the array reader drops.
		/// For example, [1, 1.5] yields only the Integer constant.
		/// </summary>
		private static Activity Create(JsonTextReader reader)
		{
			switch (reader.TokenType)
			{
				case JsonToken.StartArray:
					return CreateSequence(ReadActivities(reader));
				
				case JsonToken.Undefined:
					return null;
				
				case JsonToken.String:
				case JsonToken.Null:
					return Constant.CreateFromSerializedValue(MobileObjectType.Text, reader.Value?.ToString());
				
				case JsonToken.Integer:
					return Constant.CreateFromSerializedValue(MobileObjectType.Integer, reader.Value?.ToString());
				
				case JsonToken.Boolean:
					return Constant.Create(MobileObjectType.Boolean, (bool)reader.Value);
				
				// Comments may come before "Type", but any other first property throws "Type
				// expected". An empty object gives null.
				case JsonToken.StartObject:
					while (reader.Read())
					{
						// ====
						switch (reader.TokenType)
						{
							case JsonToken.EndObject:
								return null;
							
							case JsonToken.Comment:
								break;
							
							case JsonToken.PropertyName when reader.Value.ToString() == "Type":
							{
								// ReadAsString reads the type name; ReadJson then consumes the
								// remaining properties up to this object's EndObject.
								var sa = CreateFromType(reader.ReadAsString());
								sa.ReadJson(reader);

								// === check if we can convert the activity to a simple sequence string like '=SaveString'
								sa = RepairSingleActivity(sa);
								
								return sa;
							}
							
							default:
								throw new Exception("Type expected");
						}
					}

					break;
			}
			
			return null;
		}

		/// <summary>
		/// A Variable or Property dynamic activity with a Name becomes an Expression of that name;
		/// for example, {"Type":"Variable","Name":"x"} becomes Expression "x". For a Definition,
		/// Name is renamed to Result, or dropped when Result already exists.
		/// </summary>
		private static Activity RepairSingleActivity(Activity a)
		{
			switch (a)
			{
				case Constant c:
					c.Repair();
					break;
				
				case DynamicActivity {Type: "Variable" or "Property"} da:
				{
					var expr = da.GetSimpleProperty(PropertyNameSystemName)?.SerializedValue;
					if (!string.IsNullOrEmpty(expr))
					{
						a = new Expression {Content = expr};
					}
					break;
				}

				case Definition d:
				{
					if (d.ContainsActivityBinding(PropertyNameSystemName))
					{
						ActivityBinding ab = d.ActivityBindings.First(ab => ab.Name == PropertyNameSystemName);

						if (d.ContainsActivityBinding(PropertyNameSystemResult))
						{
							d.ActivityBindings.Remove(ab);
						}
						else
						{
							ab.Name = PropertyNameSystemResult;
						}
					}
					
					
					break;
				}
			}
			
			return a;
		}

		/// <summary>
		/// Each property value is read as activities and appended through auto-create, so a
		/// repeated property name adds to the same binding.
		/// </summary>
		private void ReadJson(JsonTextReader reader)
		{
			while (reader.Read())
			{
				if (reader.TokenType == JsonToken.EndObject)
				{
					break;
				}

				if (reader.TokenType == JsonToken.PropertyName)
				{
					string propertyName = reader.Value.ToString();
					if (reader.Read())
					{
						var list = ReadActivities(reader);

						GetActivityBinding(propertyName, true).Activities.AddRange(list);
					}
				}
			}
		}

		/// <summary>
		/// The reader must sit on the value's first token. An array reads each element, and nested
		/// arrays become Sequences through Create. Null results are dropped.
		/// </summary>
		private static List<Activity> ReadActivities(JsonTextReader reader)
		{
			var list = new List<Activity>();

			if (reader.TokenType == JsonToken.StartArray)
			{
				while (reader.Read() && reader.TokenType != JsonToken.EndArray)
				{
					var sa = Create(reader);

					AppendRepairedActivity(list, sa);
				}
			}
			else
			{
				var sa = Create(reader);
				
				AppendRepairedActivity(list, sa);
			}

			return list;
		}

		/// <summary>
		/// A Setter with no usable Name is flattened. Each non-empty "$x" binding's activities are
		/// added directly, and the last one gets Result "x"; for example, "$a": [Constant 1]
		/// becomes that Constant with Result "a". Setters with a real Name are kept whole.
		/// </summary>
		private static void AppendRepairedActivity(List<Activity> list, Activity a)
		{
			if (a == null) return;

			if (a is Setter s)
			{
				var ab = s.GetActivityBinding(PropertyNameSystemName);
				
				if (ab == null
				 || ab.Activities.Count == 0 
				 || ab.Activities.Count == 1 && ab.Activities[0] is Constant c && c.SerializedValue == null)
				{
					var abList = s.ActivityBindings?.Where(i => i.Name.StartsWith("$") && i.Activities.Count > 0) ?? Enumerable.Empty<ActivityBinding>();
					
					foreach (var abResult in abList)
					{
						abResult.Activities.Last().Result = abResult.Name.Substring("$".Length);
						list.AddRange(abResult.Activities);
					}
				}
				else
				{
					list.Add(a);
				}
			}
			else
			{
				list.Add(a);
			}
		}
		
		/// <summary>
		/// True for a missing binding, an empty one, or exactly one Constant child; more children
		/// or any non-constant child make it false.
		/// </summary>
		public bool IsSimpleProperty(string name)
		{
			var ab = GetActivityBinding(name);
			if (ab == null) return true;
			
			if (ab.Activities.Count == 0) return true;
			
			if (ab.Activities.Count == 1 && ab.Activities[0] is Constant) return true;

			return false;
		}
		
		public Constant GetSimpleProperty(string name)
		{
			return GetSingleProperty<Constant>(name);
		}
		
		/// <summary>
		/// Only a binding with exactly one child of type T yields it; every other shape gives null.
		/// </summary>
		public T GetSingleProperty<T>(string name) where T : Activity
		{
			var ab = GetActivityBinding(name);
			if (ab == null) return null;
			
			if (ab.Activities.Count == 0) return null;
			
			if (ab.Activities.Count == 1 && ab.Activities[0] is T t) return t;

			return null;
		}

		/// <summary>
		/// Replaces all children of the first binding with this name by one Constant, creating the
		/// binding if needed.
		/// </summary>
		public void SetSimpleProperty(string name, string serializedValue, MobileObjectType type = MobileObjectType.Text)
		{
			var ab = GetActivityBinding(name, true);

			ab.Activities.Clear();
			ab.Activities.Add(Constant.CreateFromSerializedValue(type, serializedValue));
		}

		/// <summary>
		/// Removes only the first binding with the name, unlike ClearItem, which removes all of
		/// them.
		/// </summary>
		public void ClearProperty(string name)
		{
			var ab = GetActivityBinding(name);
			if (ab != null)
			{
				ActivityBindings.Remove(ab);
			}
		}
		
		public string Description
		{
			get
			{
				return GetSimpleProperty(PropertyNameMetaDescription)?.SerializedValue;
			}
			set
			{
				// Clears then re-adds, so the binding always holds at most one Text Constant; null
				// just removes it.
				ClearItem(PropertyNameMetaDescription);
				if (value != null)
				{
					AddItem(PropertyNameMetaDescription, value);
				}
			}
		}

		/// <summary>
		/// Set only by ExecuteAsync on the client side; when those bindings are absent, the values
		/// from an earlier run remain.
		/// </summary>
		protected string ProgressStatus
		{
			get;
			private set;
		}
		
		protected byte ProgressValue
		{
			get;
			private set;
		}

        protected byte ProgressValueSpan
        {
            get;
            private set;
        }

		public string Name
		{
			get
			{
				// Throws until the setter runs or an execution has evaluated the Name binding.
				if (!_nameWasSet) throw new InvalidOperationException("Name was not set yet");

				return _name;
			}
			set
			{
				// Replaces the Name binding with a Text Constant and updates the cached value
				// together, so Name and NameStatic agree until the next execution.
				ClearItem(PropertyNameSystemName);
				if (value != null)
				{
					AddItem(PropertyNameSystemName, value);
				}
				
				_name = value;
				_nameWasSet = true;
			}
		}

		public string NameStatic
		{
			get
			{
				// Reads the binding's constant without executing; a non-constant Name binding
				// gives null.
				return GetSimpleProperty(PropertyNameSystemName)?.SerializedValue;
			}
			set
			{
				Name = value;
			}
		}

		public string Result
		{
			set
			{
				// Write-only: replaces the Result binding with a Text Constant naming the target
				// global variable.
				ClearItem(PropertyNameSystemResult);
				if (value != null)
				{
					AddItem(PropertyNameSystemResult, value);
				}
			}
		}

		public virtual string[] GetAllowedPropertyNames()
		{
			// Lists the non-hidden default binding names in sorted order.
			var al = GetDefaultActivityBindings().Where(i => !i.IsHidden).Select(i => i.Name).ToList();
			al.Sort();
			return al.ToArray();
		}

		
	}
}
