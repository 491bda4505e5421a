/*
 * Describes one permission, identified by Name, by SpecialName for Special permissions, and by
 * ObjectName, with an optional workflow that decides at run time whether it is enabled.
 * CalculateIsEnabledAsync runs that workflow and turns its result into a boolean, while
 * TemplateKey, IsTemplateKeyEqual and IsMatch locate a permission by its identifying fields.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    [DebuggerDisplay("Name={Name}, SpecialName={SpecialName}, ObjectName={ObjectName}")]
	[DataContract]
	public class MobilePermission
	{
        [DataMember]
        public string ObjectName { get; set; }
        
        [DataMember]
        public MobilePermissionName Name { get; set; }
        
        [DataMember]
        public string SpecialName { get; set; }
        
        [DataMember]
        public string IsEnabledAction { get; set; }
        // The name this member had in older definitions; the binary serializer maps it on reading.
        public const string IsEnabledScript = nameof(IsEnabledScript);
        
        public async Task<bool> CalculateIsEnabledAsync(MobileHost mh, DataItem di = null, DataItem diParent = null, NavigationPath np = null)
        {
            // A host can come from the item or the parent item; without one, or without an action,
            // the permission counts as enabled.
            if (mh == null)
                mh = (di ?? diParent)?.MobileHost;
            if (mh == null)
                return true;

            if (string.IsNullOrWhiteSpace(IsEnabledAction))
                return true;
                
            object isEnabledValue = true;
            if (IsEnabledAction != null)
            {
                // Arguments are only added when present; np is passed only together with diParent,
                // even when it is null.
                var args = new Dictionary<string, object>();
                if (diParent != null)
                {
                    args["diParent"] = diParent;
                    args["np"] = np;
                }
                if (di != null)
                    args["di"] = di;
                isEnabledValue = await mh.ExecuteWorkflowAsync(IsEnabledAction, args).ConfigureAwait(false);
            }
            try
            {
                // Convert.ToBoolean gives false for a null result, accepts "True"/"False" strings
                // and treats non-zero numbers as true; other values such as "yes" throw and are
                // rethrown as a MobileException naming the value.
                return Convert.ToBoolean(isEnabledValue);
            }
            catch
            {
                throw MobileException.CreateError($"Convert.ToBoolean: {isEnabledValue}");
            }
        }
        
		public string TemplateKey
		{
            // ObjectName is not part of the key, so permissions that differ only by object share
            // one key.
            get { return QueryString.Create(null).SetValue("Name", Name.ToString()).SetValue("SpecialName", SpecialName).ToString(); }
		}
        public bool IsTemplateKeyEqual(string key)
        {
            var qs = QueryString.Create(key);
            return qs["Name"] == Name.ToString() && qs["SpecialName"] == SpecialName;
        }

        public bool IsMatch(MobilePermissionName mobilePermissionName, string specialName = null, string objectName = null)
        {
            // SpecialName must match only when Name is Special; ObjectName must always match, null
            // included.
            return Name == mobilePermissionName && 
                (Name != MobilePermissionName.Special || SpecialName == specialName) &&
                ObjectName == objectName;
        }

        public bool IsMatch(MobilePermission mp)
        {
            // mp must not be null, since its fields are read directly.
            return IsMatch(mp.Name, mp.SpecialName, mp.ObjectName);
        }
	}
}
