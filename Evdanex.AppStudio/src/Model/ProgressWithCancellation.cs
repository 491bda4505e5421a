using Evdanex.AppStudio.Model.Communication;
using System;
using System.Linq;
using System.Threading;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Reports progress updates and supports cooperative cancellation.
    /// </summary>
    public class ProgressWithCancellationNone : IProgressWithCancellation
    {
        /// <summary>
        /// The token never cancels and every report is dropped.
        /// </summary>
        public ProgressWithCancellationNone()
        {
            this.CancellationToken = CancellationToken.None;
        }

        public CancellationToken CancellationToken { get; private set; }


        public void Report(MobileTaskProgress value)
        {
            //not mapped, only for cancellation
        }

        public void Report(byte value)
        {
            //not mapped, only for cancellation
        }
    }

    /// <summary>
    /// Reports progress dynamically mapped to the parent progress, supports cooperative cancellation. 
    /// </summary>
    public class ProgressWithCancellationSubTask : IProgressWithCancellation
    {
        private readonly IProgress _progress;
        private readonly byte _start;
        private readonly byte _end;
        public string StatusOverride { get; set; }

        /// <summary>
        /// The cancellationToken here is always taken from pc
        /// </summary>
        /// <param name="pc"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        public ProgressWithCancellationSubTask(IProgressWithCancellation pc, byte start, byte end) : this(pc, start, end, pc.CancellationToken) { }

        /// <summary>
        /// The cancellationToken might be a general cancellation logic, without progress.
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="ct"></param>
        public ProgressWithCancellationSubTask(IProgress progress, byte start, byte end, CancellationToken ct)
        {
            // Bounds must satisfy start <= end <= 100.
            if (end > 100) throw new ArgumentOutOfRangeException("end", "end > 100");
            if (start > end) throw new ArgumentOutOfRangeException("start", "start > end");
            _progress = progress;
            _start = start;
            _end = end;
            this.CancellationToken = ct;
        }

        public CancellationToken CancellationToken
        {
            get; 
        }

        /// <summary>
        /// Maps 0–100 linearly onto start..end, truncating by integer division. With start 20, end
        /// 60 and value 50: 20 + 50*40/100 = 40. Values above 100 land past end and can wrap in the
        /// byte cast.
        /// </summary>
        private byte GetScaledProgress(byte value)
        {
            return (byte) 
                (_start + (value * (_end - _start) / 100));
        }

        public void Report(MobileTaskProgress value)
        {
            // A non-null StatusOverride replaces the child's status text.
            var newValue = new MobileTaskProgress()
            {
                Progress = GetScaledProgress(value.Progress),
                Status = this.StatusOverride ?? value.Status
            };
            _progress.Report(newValue);
        }

        public void Report(byte value)
        {
            _progress.Report(GetScaledProgress(value));
        }
    }
}
