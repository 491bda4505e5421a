/*
 * Combines the plain, MobileTaskProgress and byte progress interfaces with a CancellationToken in
 * one reporter.
 */
using System;
using System.Threading;
using Evdanex.AppStudio.Model.Communication;

namespace Evdanex.AppStudio.Model
{
    public interface IProgressWithCancellation : IProgress, IProgress<MobileTaskProgress>, System.IProgress<byte>
    {
        CancellationToken CancellationToken { get; }
    }
}
