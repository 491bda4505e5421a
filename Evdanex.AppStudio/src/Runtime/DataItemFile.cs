/*
 * Models a file attached to runtime data as a bindable object. It holds the remote path, the local
 * copy and the path of its ".original" twin, the original hash, and synchronization state, message
 * and progress. Most mutable properties raise change notifications only when the value actually
 * changes. CanUndo is derived from IsAvailable and OriginalHash, so the setters of those two also
 * notify CanUndo. Static helpers format byte counts and transfer rates, and
 * ToUploadMobileStreamAsync builds the upload stream from the current path, name, hash and data
 * source id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;

using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime
{
	public class FileBasicProperties
	{
		public ulong Size { get; set; }
		public DateTime DateModified { get; set; }
	}

	public class DataItemFile : ViewModelBase
	{
		string _path;
		byte[] _originalHash;

		SynchronizationState _synchronizationState;
		string _synchronizationMessage;
		bool _canUndo;
		bool _isAvailable;
		bool _isSynchronizing;
		/// <summary>
		/// A byte can hold 0–255, so nothing here limits progress to 100.
		/// </summary>
		byte _synchronizationProgress;
		string _synchronizationProgressStatus;

		static readonly string[] SizeUnits = new string[] { "B", "KB", "MB", "GB" };
		static readonly string[] TransferRateUnits = new string[] { "B/s", "KB/s", "MB/s", "GB/s" };


		#region Construction

		public DataItemFile(MobileHost mh)
		{
			MobileHost = mh;
		}

		#endregion
		public int Id { get; set; }
		public FileLockStatus LockStatus { get; set; }
		public string DataSourceId { get; set; }

		public string Path
		{
			get{ return _path;}

			set
			{
				// The early return skips redundant notifications. Strings are compared by value.
				if (_path == value)
					return;

				_path = value;

				OnPropertyChanged(nameof(Path));
			}
		}

		public string LocalPath { get; set; }

		/// <summary>
		/// Plain concatenation, so a null LocalPath yields just ".original".
		/// </summary>
		public string LocalPathToOriginalRemote
		{
			get{ return LocalPath + ".original";}
		}
		public byte[] OriginalHash
		{
			get{ return _originalHash;}

			set
			{
				// Arrays are compared by reference, so a new array with the same bytes still
				// counts as a change.
				if (_originalHash == value)
					return;

				_originalHash = value;

				OnPropertyChanged(nameof(OriginalHash));
				OnPropertyChanged(nameof(CanUndo));
			}
		}

		[DataMember]
		public SynchronizationState SynchronizationState
		{
			get{ return _synchronizationState;}

			set
			{
				if (_synchronizationState == value)
					return;

				_synchronizationState = value;

				OnPropertyChanged(nameof(SynchronizationState));
			}
		}

		[DataMember]
		public string SynchronizationMessage
		{
			get{ return _synchronizationMessage;}

			set
			{
				if (_synchronizationMessage == value)
					return;

				_synchronizationMessage = value;

				OnPropertyChanged(nameof(SynchronizationMessage));
			}
		}

		[DataMember]
		public bool CanUndo
		{
			// An available file with no original hash can always be undone, whatever _canUndo
			// holds. An unavailable file never can. For example, IsAvailable true, _canUndo false
			// and OriginalHash null gives true.
			get{ return IsAvailable && (_canUndo || OriginalHash == null); }

			set
			{
				// The stored flag is compared, not the derived getter value, so a notification may
				// fire while CanUndo itself stays the same.
				if (_canUndo == value)
					return;

				_canUndo = value;

				OnPropertyChanged(nameof(CanUndo));
			}
		}

		public MobileHost MobileHost { get; }

		/// <summary>
		/// The getter-only list is created once; callers change its contents but cannot replace it.
		/// </summary>
		public List<int> DataItemIds { get; } = new List<int>();

		static string Translate(ulong value, string[] units)
		{
			var i = 0;

			// The loop divides by 1024 while the value is strictly above 1024 and a larger unit
			// remains, and integer division truncates. So 1024 gives "1024 B", 1536 gives "1 KB",
			// and 2048 GB stays "2048 GB" because GB is the last unit.
			for (; value > 1024 && i < units.Length - 1; i++, value /= 1024)
			{
			}

			return string.Format("{0} {1}", value, units[i]);
		}

		public static string TranslateSize(ulong length)
		{
			return Translate(length, SizeUnits);
		}

		public static string TranslateTransferRate(ulong bytesPerSecond)
		{
			return Translate(bytesPerSecond, TransferRateUnits);
		}

		public bool IsAvailable
		{
			get{ return _isAvailable;}
			set
			{
				if (_isAvailable == value)
					return;

				_isAvailable = value;

				OnPropertyChanged(nameof(IsAvailable));
				OnPropertyChanged(nameof(CanUndo));
			}
		}

		public bool IsSynchronizing
		{
			get{ return _isSynchronizing;}

			set
			{
				if (_isSynchronizing == value)
					return;

				_isSynchronizing = value;

				OnPropertyChanged(nameof(IsSynchronizing));
			}
		}

		public byte SynchronizationProgress
		{
			get { return _synchronizationProgress; }

			set
			{
				if (_synchronizationProgress == value)
					return;

				_synchronizationProgress = value;

				OnPropertyChanged(nameof(SynchronizationProgress));
			}
		}

		public string SynchronizationProgressStatus
		{
			get{return _synchronizationProgressStatus;}

			set
			{
				if (_synchronizationProgressStatus == value)
					return;

				_synchronizationProgressStatus = value;

				OnPropertyChanged(nameof(SynchronizationProgressStatus));
			}
		}

		public string Name { get; set; }

		public FileBasicProperties OriginalBasicProperties { get; set; }

		public byte[] SynchronizationData { get; set; }

		public bool IsReadOnly { get; set; }

		/// <summary>
		/// True while the file is being sent or fetched; the same as IsSynchronizing.
		/// </summary>
		public bool IsInProgress => IsSynchronizing;

		/// <summary>
		/// Progress of the running transfer, 0–100; 100 while the server analyzes the file.
		/// </summary>
		public int InternalProgress => SynchronizationProgress;

		/// <summary>
		/// The running transfer sends the local file (its content differs from the remote
		/// original).
		/// </summary>
		public bool IsUpload { get; set; }

		/// <summary>
		/// The stream that uploads the local file: its hash is read from the file and compared
		/// with the remote original to tell whether it changed.
		/// </summary>
		public async Task<MobileStream> ToUploadMobileStreamAsync()
		{
			var ms = await MobileStream.CreateFromFileAsync(Path, true, LocalPath).ConfigureAwait(false);
			// The stream takes the values of Name, OriginalHash and DataSourceId as they are at
			// call time; later assignments to these properties do not reach it.
			ms.Name = Name;
			ms.OriginalHash = OriginalHash;
			ms.DataSourceId = DataSourceId;
			return ms;
		}
	}
}
