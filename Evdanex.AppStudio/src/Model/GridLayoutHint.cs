/*
 * Carries a view's grid cell and span. The getters clamp the raw stored values, so Row and Column
 * read as at least 0 and the two spans as at least 1.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Evdanex.AppStudio.Model {
	/// <summary>
	/// Additional information to define View's position on Grid container
	/// </summary>
	[DataContract]
	public class GridLayoutHint : ViewHint {
		
		int _row;
		[DataMember]
		public int Row {
			get {
				if (_row < 0)
					return 0;
				return _row;
			}
			set {
				_row = value;
			}
		}
		
		int _column;
		[DataMember]
		public int Column {
			get {
				if (_column < 0)
					return 0;
				return _column;
			}
			set {
				_column = value;
			}
		}
		
		/// <summary>
		/// DefaultValue(1) matches what an unset field reads as (0 clamps to 1), so an omitted span
		/// round-trips to 1.
		/// </summary>
		int _rowSpan;
		[DataMember]
		[DefaultValue(1)]
		public int RowSpan {
			get {
				if (_rowSpan < 1)
					return 1;
				return _rowSpan;
			}
			set {
				_rowSpan = value;
			}
		}
		
		int _columnSpan;
		[DataMember]
		[DefaultValue(1)]
		public int ColumnSpan {
			get {
				if (_columnSpan < 1)
					return 1;
				return _columnSpan;
			}
			set {
				_columnSpan = value;
			}
		}
	}
}
