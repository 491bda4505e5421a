/*
 * Turns any exception raised in the app into a MobileException that carries a random Id, a
 * category (Type), an optional AssertionErrorType and a free-text Details string, and converts it
 * to and from MobileExceptionContract. CreateException inspects the incoming exception in a fixed
 * order (already wrapped, aggregate, cancellation, validation, web, type-load, HResult) and picks
 * a category. The smaller Create* factories build one category directly. Details also works as a
 * small store: AppendDetails writes "name: value" lines that GetDetailValue reads back, and
 * conflicts, related-action confirmations and version requirements keep their data there in
 * formats that the matching getters parse.
 */
using Evdanex.AppStudio.Model;
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Evdanex.AppStudio.Runtime
{
    [Serializable]
    public class MobileException : Exception
    {
        /// <summary>
        /// One logger shared by all instances; CreateException picks Debug or Error level depending
        /// on the category.
        /// </summary>
        static Logger Log = LogManager.GetLogger("MobileException");

        private const string DefaultAccessDeniedMessage = "Access denied";
        /// <summary>
        /// Marker prefix that CreateAccessDenied_ChangeCredentials puts into Details and
        /// IsAccessDeniedChangeCredentials looks for.
        /// </summary>
        private const string SystemAccessDeniedDetailsChangeCredentials = "[System.ChangeCredentials]";

        public const string ConflictExists = "Exists";
        public const string ConflictChanged = "Changed";
        public const string ConflictReadOnly = "ReadOnly";

        public MobileExceptionType Type { get; set; }
        /// <summary>
        /// Set fresh by every constructor except the contract one, which copies the Id so a rebuilt
        /// exception keeps the same identity.
        /// </summary>
        public string Id { get; protected set; }
        public AssertionErrorType Assertion { get; set; }
        ///<summary>Http response content, *** exception stack trace (ToString) *** </summary>
        public string Details { get; protected set; }

        private void SetId()
        {
            // Format "N" gives 32 hex digits with no hyphens.
            Id = Guid.NewGuid().ToString("N");
        }

        public bool IsAccessDenied { get { return Type == MobileExceptionType.AccessDenied; } }
        public bool IsAccessDeniedChangeCredentials { get { return IsAccessDenied && Details != null && Details.StartsWith(SystemAccessDeniedDetailsChangeCredentials); } }
        /// <summary>
        /// Defaults to true; within this class only CreateUserError and the contract constructor
        /// set it to anything else.
        /// </summary>
        public bool IsVisibleInTelemetry { get; set; } = true;

        public MobileException()
        {
            SetId();
            Assertion = AssertionErrorType.None;
        }

        /// <summary>
        /// The message falls back to the inner exception's message. Type is set to Exception, and
        /// CreateException(scopeMessage, ex) relies on that category to decide whether to append
        /// the scope.
        /// </summary>
        public MobileException(Exception ex, string message = null, string details = null)
            : base(message ?? ex.Message, ex)
        {
            SetId();
            Details = details;
            Type = MobileExceptionType.Exception;
        }

        /// <summary>
        /// Type is left at the enum default here; the Create* factories set it through object
        /// initializers.
        /// </summary>
        public MobileException(string message, string details = null)
            : base(message)
        {
            SetId();
            Details = details;
        }

        /// <summary>
        /// Rebuilds an exception from its transport form, keeping Id, Type, Assertion, Details and
        /// telemetry visibility.
        /// </summary>
        public MobileException(MobileExceptionContract mec, Exception innerException = null)
            : base(mec.Message, innerException)
        {
            Id = mec.Id;
            Type = mec.Type;
            Assertion = mec.Assertion;
            Details = mec.Details;
            IsVisibleInTelemetry = mec.IsVisibleInTelemetry;
        }

        public MobileExceptionContract GetMobileExceptionContract()
        {
            return new MobileExceptionContract()
            {
                Id = Id,
                Message = Message,
                Details = Details,
                Assertion = Assertion,
                Type = Type,
                IsVisibleInTelemetry = IsVisibleInTelemetry
            };
        }

        /// <summary>
        /// Appends the scope only to generic Exception-type results, e.g. message "Timeout" with
        /// scope "Save" becomes "Timeout\n@ Save". Passing false makes a ValidationException come
        /// back as Exception type rather than UserError, so it also gets the scope.
        /// </summary>
        public static MobileException CreateException(string scopeMessage, Exception ex)
        {
            MobileException me = CreateException(ex, false);
            if (me.Type == MobileExceptionType.Exception)
            {
                MobileExceptionContract mec = me.GetMobileExceptionContract();
                mec.Message = mec.Message + "\n@ " + scopeMessage;
                // Exception.Message cannot be changed, so a new instance is built from the edited
                // contract; it keeps the same Id and inner exception.
                return new MobileException(mec, me.InnerException);
            }
            else
            {
                return me;
            }
        }

        /// <summary>
        /// Each check below runs only while me is still null, so the first matching case decides
        /// the category and the generic wrapping is the fallback.
        /// </summary>
        public static MobileException CreateException(Exception ex, bool validationExceptionAsUserError = true)
        {
            if (ex == null)
            {
                // A null argument becomes a bare Exception, so the rest of the method never has to
                // handle null.
                ex = new Exception();
            }
            MobileException me = ex as MobileException;
            if (me != null)
            {
                // An already wrapped exception is returned unchanged. Cancellation is not logged,
                // access denied and refresh-required are logged at Debug, and everything else at
                // Error.
                if (me.IsAssertion(AssertionErrorType.CancelledByUser))
                {
                    return me;
                }
                if (me.IsAccessDenied || me.IsAssertion(AssertionErrorType.RefreshRequired))
                {
                    Log.Debug(me, "CreateException");
                }
                else
                {
                    Log.Error(me, "CreateException");
                }
                return me;
            }

            OperationCanceledException tcex = ex as OperationCanceledException;
            // Cancellations turn log off, so they are logged neither here nor after wrapping.
            bool log = tcex == null;
            if (log)
            {
                Log.Error(ex, "CreateException");
            }
            // Flatten merges nested aggregates. A single inner exception is wrapped recursively,
            // which also logs it. With several, the first MobileException among them is used; if
            // there is none, me stays null and the aggregate itself falls through to the generic
            // wrapping.
            AggregateException aex = (ex as AggregateException)?.Flatten();
            if (aex != null)
            {
                me = aex.InnerExceptions.Count == 1 ? CreateException(aex.InnerExceptions.First()) :
                    aex.InnerExceptions.FirstOrDefault(iex => iex is MobileException) as MobileException;
            }
            if (me == null && tcex != null)
            {
                // A cancellation becomes a CancelledByUser assertion. If filtering the stack trace
                // throws, the failure is only logged at Debug and Details stays null.
                string stackTrace = null;
                try
                {
                    stackTrace = tcex.StackTrace.FilterStackTrace();
                }
                catch (Exception aex2)
                {
                    Log.Debug(aex2, "CreateException - StackTrace");
                }
                me = CreateAssertionError(AssertionErrorType.CancelledByUser, tcex.Message, stackTrace);
            }
            if (me == null)
            {
                // With validationExceptionAsUserError true the result is a UserError; otherwise it
                // is Exception type carrying the validation message and the original as inner
                // exception.
                ValidationException vex = ex as ValidationException;
                if (vex != null)
                {
                    string vmessage = vex.GetMessage();
                    me = validationExceptionAsUserError ? CreateUserError(vmessage) : new MobileException(ex, vmessage);
                }
            }
            if (me == null)
            {
                // The result starts as Exception type with the original as inner exception. The
                // branches below may retype it or replace it.
                me = new MobileException(ex);
                StringBuilder sb = new StringBuilder();
                WebException wex = ex as WebException;
                if (wex != null)
                {
                    string responseContent = null;
                    sb.Append("WebException.Status: ").AppendLine(wex.Status.ToString());
                    HttpWebResponse httpr = wex.Response as HttpWebResponse;
                    if (httpr != null)
                    {
                        // For example "HttpWebResponse.StatusCode: InternalServerError (500)".
                        string message = string.Format("HttpWebResponse.StatusCode: {0} ({1})", httpr.StatusCode, (int)httpr.StatusCode);
                        sb.AppendLine();
                        // 401 becomes AccessDenied, and 404 or 503 becomes a ServerNotFound
                        // assertion. Any other status replaces me with an Error whose message is
                        // the status line and which has no inner exception.
                        switch (httpr.StatusCode)
                        {
                            case HttpStatusCode.Unauthorized:
                                me.Type = MobileExceptionType.AccessDenied;
                                break;
                            case HttpStatusCode.NotFound:
                            case HttpStatusCode.ServiceUnavailable:
                                me.Type = MobileExceptionType.AssertionError;
                                me.Assertion = AssertionErrorType.ServerNotFound;
                                break;
                            default:
                                me = MobileException.CreateError(message);
                                break;
                        }
                        // The response body is read best-effort; any failure is swallowed and
                        // leaves responseContent null.
                        try
                        {
                            Stream responseStream = httpr.GetResponseStream();
                            if (responseStream != null)
                                responseContent = new StreamReader(responseStream).ReadToEnd();
                        }
                        catch { }
                    }
                    else
                    {
                        // A WebException with no HTTP response is treated as ServerNotFound.
                        me.Type = MobileExceptionType.AssertionError;
                        me.Assertion = AssertionErrorType.ServerNotFound;
                    }
                    sb.AppendLine(ex.ToStringFiltered());
                    if (responseContent != null)
                    {
                        sb.AppendLine().AppendLine(responseContent);
                    }
                }
                else
                {
                    ReflectionTypeLoadException rex = ex as ReflectionTypeLoadException;
                    if (rex != null)
                    {
                        sb.AppendLine(ex.ToStringFiltered());
                        if (rex.LoaderExceptions != null)
                        {
                            // Each non-null loader exception is wrapped recursively, which logs it
                            // too, and its text goes under a numbered header such as
                            // "LoaderExceptions #0:".
                            for (int i = 0; i < rex.LoaderExceptions.Length; i++)
                            {
                                Exception lex = rex.LoaderExceptions[i];
                                if (lex != null)
                                {
                                    sb.AppendLine().Append("LoaderExceptions #").Append(i).AppendLine(":");
                                    sb.AppendLine(CreateException(lex).ToStringFiltered());
                                }
                            }
                        }
                    }
                    else
                    {
                        // The cast to uint lets these hex literals, which exceed int.MaxValue, be
                        // compared. Unlisted values keep the Exception type.
                        switch ((uint)ex.HResult)
                        {
                            case 0x80020101:
                                me = MobileException.CreateError("JavaScript error. Please, restart the application.");
                                break;
                            case 0x80072ee4:
                            case 0x80072efd:
                                me.ChangeIntoAssertion(AssertionErrorType.ServerNotFound);
                                break;
                        }
                        sb.AppendLine(ex.ToStringFiltered());
                    }
                }
                // Assigned after any replacement of me, so a replacement Error also gets the
                // collected text.
                me.Details = sb.ToString();
            }
            if (log)
            {
                // The wrapper is logged in addition to the raw exception logged earlier, so both
                // texts appear.
                Log.Error(me, "CreateException");
            }
            return me;
        }

        /// <summary>
        /// Changes this instance in place rather than creating a new one.
        /// </summary>
        public void ChangeIntoAssertion(AssertionErrorType assertion)
        {
            Type = MobileExceptionType.AssertionError;
            Assertion = assertion;
        }

        /// <summary>
        /// A null message becomes "Access denied", which GetTranslatedMessage later swaps for the
        /// translated text.
        /// </summary>
        public static MobileException CreateAccessDenied(string message = null, string details = null)
        {
            if (message == null)
            {
                message = DefaultAccessDeniedMessage;
            }
            return new MobileException(message, details)
            {
                Type = MobileExceptionType.AccessDenied
            };
        }

        /// <summary>
        /// The marker in Details is what makes IsAccessDeniedChangeCredentials true for the result.
        /// </summary>
        public static MobileException CreateAccessDenied_ChangeCredentials(string message)
        {
            return CreateAccessDenied(message, SystemAccessDeniedDetailsChangeCredentials);
        }

        /// <summary>
        /// Only DeleteConfirmationRequired and CreateConfirmationRequired are accepted; dc is
        /// stored as JSON in Details, and any other value throws IndexOutOfRangeException.
        /// </summary>
        public static MobileException CreateRelatedActionConfirmationRequired(RelatedActionConfirmation dc, AssertionErrorType aet)
        {
            switch (aet)
            {
                case AssertionErrorType.DeleteConfirmationRequired:
                case AssertionErrorType.CreateConfirmationRequired:
                    string details = JsonConvert.SerializeObject(dc);
                    return MobileException.CreateAssertionError(aet, dc.Message, details);
                default:
                    throw new IndexOutOfRangeException(string.Format("{0}={1} has wrong value (available: DeleteConfirmationRequired, CreateConfirmationRequired)", nameof(aet), aet));
            }
        }
        /// <summary>
        /// Reads back the JSON written by CreateRelatedActionConfirmationRequired; returns null for
        /// any other category.
        /// </summary>
        public RelatedActionConfirmation GetRelatedActionConfirmation()
        {
            if (IsAssertion(AssertionErrorType.DeleteConfirmationRequired) ||
                IsAssertion(AssertionErrorType.CreateConfirmationRequired))
            {
                return JsonConvert.DeserializeObject<RelatedActionConfirmation>(Details);
            }
            return null;
        }

        /// <summary>
        /// A null message becomes the enum name, e.g. "ServerNotFound".
        /// </summary>
        public static MobileException CreateAssertionError(AssertionErrorType assertion, string message = null, string details = null)
        {
            if (message == null)
            {
                message = assertion.ToString();
            }
            return new MobileException(message, details)
            {
                Type = MobileExceptionType.AssertionError,
                Assertion = assertion
            };
        }

        public static MobileException CreateError(string message, string details = null)
        {
            return new MobileException(message, details)
            {
                Type = MobileExceptionType.Error
            };
        }

        public static MobileException CreateUserError(string message, bool isVisibleInTelemetry = true, string details = null)
        {
            return new MobileException(message, details)
            {
                Type = MobileExceptionType.UserError,
                IsVisibleInTelemetry = isVisibleInTelemetry
            };
        }

        /// <summary>
        /// Reports this error to the telemetry service the program registered.
        /// </summary>
        public void TrackException(string details = null, MobileHost mobileHost = null)
        {
            global::Evdanex.AppStudio.Extensions.Telemetry.TrackException(this, details, mobileHost);
        }

        /// <summary>
        /// Appends Id, Type, Assertion (only for assertion errors) and Details to the base text; no
        /// line break follows Details.
        /// </summary>
        public override string ToString()
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine(base.ToString());
            message.Append("Id: ").AppendLine(Id);
            message.Append("Type: ").AppendLine(Type.ToString());
            if (Type == MobileExceptionType.AssertionError)
            {
                message.Append("Assertion: ").AppendLine(Assertion.ToString());
            }
            message.Append("Details: ").Append(Details);
            return message.ToString();
        }

        /// <summary>
        /// Adds a "name: value" entry that GetDetailValue can read back, e.g. name "Conflict" with
        /// value "a\nb" writes "Conflict: a\n b".
        /// </summary>
        public void AppendDetails(string name, string value)
        {
            // Line breaks are removed from the name so it stays on one line. In the value, breaks
            // are normalized to "\n" and each continuation line is indented one space. A null
            // value gives "name: ".
            name = name.Trim().Replace("\r", "").Replace("\n", "");
            value = value?.Trim().Replace("\r\n", "\n").Replace("\r", "").Replace("\n", "\n ");
            string line = (name + ": " + value);

            if (this.Details == null)
            {
                this.Details = line;
            }
            else
            {
                StringBuilder sb = new StringBuilder(this.Details);
                // Ensures the new entry starts on its own line when the existing Details did not
                // end with one.
                if (!this.Details.EndsWith("\n"))
                {
                    sb.AppendLine();
                }
                sb.AppendLine(line);
                this.Details = sb.ToString();
            }
        }

        /// <summary>
        /// Finds the first line starting with "name: " and collects it with the following
        /// space-indented lines, stripping the indent. It returns them joined with "\n", or null
        /// when Details is empty or the name is absent.
        /// </summary>
        public string GetDetailValue(string name)
        {
            if (!string.IsNullOrEmpty(this.Details))
            {
                name = name.Trim().Replace("\r", "").Replace("\n", "") + ": ";
                string details = this.Details.Replace("\r\n", "\n").Replace("\r", "");
                System.Collections.Generic.List<string> values = new System.Collections.Generic.List<string>();
                bool foundName = false;
                foreach (string line in details.Split('\n'))
                {
                    if (foundName)
                    {
                        // The first line without the leading space ends the value.
                        if (line.StartsWith(" "))
                        {
                            values.Add(line.Substring(1));
                        }
                        else
                        {
                            foundName = false;
                        }
                    }
                    else if (line.StartsWith(name))
                    {
                        foundName = true;
                        values.Add(line.Substring(name.Length));
                    }
                }
                if (values.Count > 0)
                {
                    return String.Join("\n", values);
                }
            }
            return null;
        }

        /// <summary>
        /// For example NewClientVersionRequired, required 2.1 and current 1.4 with message "x"
        /// gives message "NewClientVersionRequired (&gt;= 2.1)" and Details "1.4 &lt; 2.1 x", the
        /// format that GetCurrentAndRequiredVersion parses.
        /// </summary>
        public static MobileException CreateNewVersionRequired(AssertionErrorType aet, Version requiredVersion, Version currentVersion, string message)
        {
            return CreateAssertionError(aet, String.Format("{0} (>= {1})", aet, requiredVersion), String.Format("{0} < {1} {2}", currentVersion, requiredVersion, message));
        }

        private Tuple<Version, Version> GetCurrentAndRequiredVersion()
        {
            if (IsAssertion(AssertionErrorType.NewClientVersionRequired) || IsAssertion(AssertionErrorType.NewWorkerVersionRequired))
            {
                // On Details "1.4 < 2.1 x" this captures version "1.4" and versionRequired "2.1",
                // returned as (current, required).
                Match m = Regex.Match(this.Details, @"(?<version>[0-9.]+) *< *(?<versionRequired>[0-9.]+) *(?<info>.*)?");
                if (m.Success)
                {
                    string lowerVersionSource = m.Groups["version"].Value;
                    string upperVersionSource = m.Groups["versionRequired"].Value;
                    return new Tuple<Version, Version>(new Version(lowerVersionSource), new Version(upperVersionSource));
                }
            }
            return null;
        }

        /// <summary>
        /// Picks a Translator key by category. Access denied uses its own message unless it is
        /// empty or the default. User errors are shown as is. ServerNotFound and version
        /// requirements use fixed keys, and everything else passes its message to "!Error{1}".
        /// </summary>
        public string GetTranslatedMessage(MobileHost mh)
        {
            string message;
            if (IsAccessDenied)
            {
                message = string.IsNullOrEmpty(this.Message) || this.Message == MobileException.DefaultAccessDeniedMessage ? mh.Translator["!Error.AccessDenied"] : this.Message;
            }
            else if (this.Type == MobileExceptionType.UserError)
            {
                message = this.Message;
            }
            else if (IsAssertion(AssertionErrorType.ServerNotFound))
            {
                message = mh.Translator["!Error.ServerNotFound"];
            }
            else
            {
                Tuple<Version, Version> newVersionRequired = GetCurrentAndRequiredVersion();
                // The required version is passed first and the current version second.
                message = newVersionRequired != null ? mh.Translator["!Error.NewVersionRequired{2}", newVersionRequired.Item2, newVersionRequired.Item1] :
                    mh.Translator["!Error{1}", this.Message];
            }
            return message;
        }

        public bool IsAssertion(AssertionErrorType assertion)
        {
            return this.Type == MobileExceptionType.AssertionError && this.Assertion == assertion;
        }

        /// <summary>
        /// The conflict name is stored in Details under "Conflict", where GetConflictName reads it
        /// back.
        /// </summary>
        public static MobileException CreateConflict(string name, string message = null)
        {
            MobileException me = CreateAssertionError(AssertionErrorType.Conflict, message ?? ("Conflict: " + name));
            me.AppendDetails("Conflict", name);
            return me;
        }

        /// <summary>
        /// With name null any conflict matches; otherwise the name stored in Details must be equal.
        /// </summary>
        public bool IsConflict(string name = null)
        {
            return this.Type == MobileExceptionType.AssertionError && this.Assertion == AssertionErrorType.Conflict &&
                (name == null || GetConflictName() == name);
        }
        public string GetConflictName()
        {
            if (IsConflict())
            {
                return GetDetailValue("Conflict");
            }
            return null;
        }

        /// <summary>
        /// Returned as Exception, e.g. itemId 5 with context "load" gives "DataItem not found. Id=5
        /// (load)".
        /// </summary>
        public static Exception CreateDataItemNotFound(int itemId, string context = null)
        {
            return CreateAssertionError(AssertionErrorType.NotFound, string.Format("DataItem not found. Id={0} ({1})", itemId, context));
        }

        /// <summary>
        /// Writes each element's ToString on its own line into the message of a single Error.
        /// </summary>
        public static Exception CreateErrorFromArray(Array errors)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < errors.Length; i++)
            {
                sb.AppendLine(errors.GetValue(i).ToString());
            }
            return CreateError(sb.ToString());
        }

        /// <summary>
        /// Payload serialized as JSON into Details for the confirmation-required assertions.
        /// </summary>
        public class RelatedActionConfirmation
        {
            public int ItemId { get; set; }
            public string Token { get; set; }
            public string Message { get; set; }
            public string[] NavigationPaths { get; set; }
            public bool DuringEdit { get; set; }
            public bool HasCreated { get; set; }
        }
    }
}
