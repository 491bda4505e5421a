/*
 * Request naming one data set by its integer id. DefaultValue marks 0 as its default.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model.Worker
{
    [DataContract]
    public class InvalidateDataSetRequest
    {
        [DataMember]
        [DefaultValue(0)]
        public int DataSetId { get; set; }
    }
}
