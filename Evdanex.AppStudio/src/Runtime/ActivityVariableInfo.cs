/*
 * Describes one activity variable: a name that is fixed once set, whether it refers to a data
 * object (non-null ObjectName) or to a filter of one, and its type details. Create derives renamed
 * copies, and GetObjectProperties resolves property lists against an application.
 */
using System;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime
{
    public class ActivityVariableInfo
    {
        string _name;

        public string Name
        {
            get { return _name; }
            // Setting the same value again is ignored, but changing a non-null name throws.
            set { 
                if (_name == value) return;
                if (_name != null)
                    throw new InvalidOperationException("Variable name change not allowed: '" + _name + "' -> '" + value + "'");
                _name = value; 
            }
        }

        public static ActivityVariableInfo Create(ActivityVariableInfo baseInfo, string name)
        {
            if (baseInfo == null)
                return new ActivityVariableInfo() { Name = name };

            // Copies every field of baseInfo, then writes the field directly because the setter
            // would throw on the copied name.
            var result = (ActivityVariableInfo)baseInfo.MemberwiseClone();
            result._name = name;
            return result;
        }

        public string ObjectName { get; set; }
        public bool IsDataItem { get { return ObjectName != null; } }
        public bool IsFilterDataItem { get; set; }
        public bool IsCollection { get; set; }

        public MobileObjectType? Type { get; set; }
        public string SystemType { get; set; }
        public bool IsUnknown { get; set; }

        public MobileObjectProperty[] GetObjectProperties(MobileApplication app)
        {
            // Null is returned both for non-data items and when the application has no object of
            // that name.
            if (!IsDataItem)
                return null;
            var obj = app.GetObject(ObjectName, false);
            return IsFilterDataItem ? obj?.FilterProperties.ToArray() : obj?.Properties.ToArray();
        }
    }
}
