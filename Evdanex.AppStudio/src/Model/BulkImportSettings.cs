using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Informacja o offline ma być zapisana przy widokach (może także warunkowana przez
    /// użytkownika) i relacjach
    /// </summary>
    [Obsolete("Informacja o offline ma być zapisana przy widokach (może także warunkowana przez użytkownika) i relacjach")]
    [DataContract]
    [DebuggerDisplay("MaxTotalCount={MaxTotalCount}, WarnTotalCount={WarnTotalCount}")]
    public class BulkImportSettings
    {
        /// <summary>
        /// Count warning treshold
        /// </summary>
        [DataMember]
        public int WarnTotalCount { get; set; }

        /// <summary>
        /// Maximum rows count
        /// </summary>
        [DataMember]
        public int MaxTotalCount { get; set; }

        /// <summary>
        /// Settings of the objects
        /// </summary>
        [DataMember]
        public BulkImportSettings.ObjectInfo[] Objects { get; set; }

        /// <summary>
        /// Defaults apply only when constructed; DataContract deserialization skips constructors,
        /// so missing members stay 0 or null there.
        /// </summary>
        public BulkImportSettings()
        {
            MaxTotalCount = 50000;
            WarnTotalCount = 5000;
            Objects = new BulkImportSettings.ObjectInfo[0];
        }

        /// <summary>
        /// Result of counting rows for offline import across all objects and views.
        /// </summary>
        [DataContract]
        [DebuggerDisplay("TotalCount={TotalCount}, Overflow={IsCountOverflow}")]
        public class ItemsCountInfo
        {
            /// <summary>
            /// Total rows count for all views in total
            /// </summary>
            [DataMember]
            public int TotalCount { get; set; }

            /// <summary>
            /// Overflow is when MaxTotalCount exceeded
            /// </summary>
            [DataMember]
            public bool IsCountOverflow { get; set; }

            /// <summary>
            /// All object names for all margins and all views.
            /// </summary>
            [DataMember]
            public string[] ObjectNames { get; set; }

            /// <summary>
            /// Detailed information for each view
            /// </summary>
            [DataMember]
            public ViewInfo[] Views { get; set; }

            public ItemsCountInfo()
            {
                this.ObjectNames = new string[0];
                this.Views = new ViewInfo[0];
            }

            public void AddObjectName(string name)
            {
                // Arrays are kept for serialization, so each add copies the array; n adds cost
                // O(n²), fine only for small lists.
                List<string> names = this.ObjectNames.ToList();
                names.Add(name);
                this.ObjectNames = names.ToArray();
            }

            public void AddView(ViewInfo view)
            {
                List<ViewInfo> views = this.Views.ToList();
                views.Add(view);
                this.Views = views.ToArray();
            }
        }

        [DataContract]
        [DebuggerDisplay("Name={Name}, IsIncluded={IsIncluded}")]
        public class ObjectInfo
        {
            /// <summary>
            /// Object name
            /// </summary>
            [DataMember]
            public string Name { get; set; }

            /// <summary>
            /// Is the object included in offline 
            /// </summary>
            [DataMember]
            public bool IsIncluded { get; set; }

            /// <summary>
            /// Pregled adekvatan za pojam objekat. Za odredjeni objekat
            /// postoji vise pregleda koje mogu biti uključene ili isključene
            /// </summary>
            [DataMember]
            public ViewInfo[] Views { get; set; }

            /// <summary>
            /// Odnosi se na relaciju koju je moguće
            /// posebno isključi ili uključi
            /// </summary>
            [DataMember]
            public NavigationPathInfo[] NavigationPaths { get; set; }

            public ObjectInfo()
            {
                this.Views = new ViewInfo[0];
                this.NavigationPaths = new NavigationPathInfo[0];
            }

            /// <summary>
            /// Builds an included object with exactly one included view, which carries the same
            /// object name and the given row limit.
            /// </summary>
            public static BulkImportSettings.ObjectInfo CreateIncluded(string name,
                string viewName, int maxCount)
            {
                BulkImportSettings.ObjectInfo objectInfo = new BulkImportSettings.ObjectInfo();
                objectInfo.IsIncluded = true;
                objectInfo.Name = name;
                objectInfo.Views = new BulkImportSettings.ViewInfo[1]
                {
                    new BulkImportSettings.ViewInfo() { IsIncluded = true, ObjectName = name, Name = viewName, MaxCount = maxCount }
                };
                return objectInfo;
            }
        }

        [DataContract]
        [DebuggerDisplay("Name={Name}, MaxCount={MaxCount}, IsIncluded={IsIncluded}")]
        public class ViewInfo
        {
            /// <summary>
            /// Maximum rows count
            /// </summary>
            [DataMember]
            public int MaxCount { get; set; }

            /// <summary>
            /// Object name
            /// </summary>
            [DataMember]
            public string ObjectName { get; set; }

            /// <summary>
            /// View name
            /// </summary>
            [DataMember]
            public string Name { get; set; }

            /// <summary>
            /// Da li je ovaj pregled uključen.
            /// </summary>
            [DataMember]
            public bool IsIncluded { get; set; }
        }

        [DataContract]
        [DebuggerDisplay("Name={Name}, IsIncluded={IsIncluded}")]
        public class NavigationPathInfo
        {
            /// <summary>
            /// Naziv relacije
            /// </summary>
            [DataMember]
            public string Name { get; set; }

            /// <summary>
            /// Is the relation included in offline
            /// </summary>
            [DataMember]
            public bool IsIncluded { get; set; }
        }
    }
}
