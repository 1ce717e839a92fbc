using System;
using System.Diagnostics;

namespace Acc.Telemetry.Acquisition
{
    // Tracks whether one of the named game processes is currently running, cached rather than enumerated on every
    // check.
    //
    // Semantics:
    // - Enumerate matching processes (Process.GetProcessesByName, name without the .exe) and track at most one
    //   handle; extra handles are disposed immediately.
    // - Re-enumerate at most once per rescanInterval.
    // - Each call checks whether the tracked process has exited: if so, drop it and force the next enumeration
    //   immediately.
    // - A matching process whose exit state cannot be read is reported as alive but is not tracked.
    public sealed class GameProcessProbe : IDisposable
    {
        private readonly string[] _processNames;
        private readonly TimeSpan _rescanInterval;
        private readonly Func<string, Process[]> _findByName;
        private readonly Func<DateTime> _utcNow;
        private readonly object _lock = new object();
        private DateTime _lastScanUtc = DateTime.MinValue;
        private Process _tracked;
        private bool _lastScanFoundUntracked;

        /// <summary>
        /// Example: with scans at t=0 s and t=2 s, a call at t=1.5 s answers from the snapshot; the
        /// check is strictly less-than.
        /// </summary>
        private static readonly TimeSpan DefaultRescanInterval = TimeSpan.FromSeconds(2);

        public GameProcessProbe(params string[] processNames)
            : this(processNames, DefaultRescanInterval, Process.GetProcessesByName, () => DateTime.UtcNow)
        {
        }

        // Lets tests inject the process lookup and a clock they can advance synchronously.
        public GameProcessProbe(string[] processNames, TimeSpan rescanInterval, Func<string, Process[]> findByName, Func<DateTime> utcNow)
        {
            _processNames = processNames;
            _rescanInterval = rescanInterval;
            _findByName = findByName;
            _utcNow = utcNow;
        }

        // Counts how many times this probe actually re-enumerated rather than answering from the cached snapshot.
        public int ScanCount { get; private set; }

        public bool IsAlive()
        {
            lock (_lock)
            {
                if (_tracked != null)
                {
                    if (HasExited(_tracked))
                    {
                        _tracked.Dispose();
                        _tracked = null;
                        // MinValue forces the check below to rescan at once, so a restarted game
                        // is found without waiting out the interval.
                        _lastScanUtc = DateTime.MinValue;
                    }
                    else
                    {
                        // While a tracked process keeps running, no enumeration happens at all.
                        return true;
                    }
                }

                // Short cache to avoid re-enumerating on every call.
                if (_utcNow() - _lastScanUtc < _rescanInterval)
                {
                    // Nothing is tracked here, so the cached answer is just the could-not-check
                    // flag from the last scan.
                    return _lastScanFoundUntracked;
                }

                // Reset before scanning so a stale flag never outlives the scan that replaces it.
                _lastScanFoundUntracked = false;
                ScanCount++;
                try
                {
                    return FindRunningProcess();
                }
                finally
                {
                    // Stamped even if the scan throws, so a failing lookup is not retried on every
                    // call.
                    _lastScanUtc = _utcNow();
                }
            }
        }

        private bool FindRunningProcess()
        {
            // Names are tried in order, and the scan stops at the first name that yields a live
            // process.
            foreach (var processName in _processNames)
            {
                Process[] processes;
                try
                {
                    processes = _findByName(processName);
                }
                catch
                {
                    // A failed lookup for one name only skips that name.
                    continue;
                }

                foreach (var process in processes)
                {
                    if (_tracked != null)
                    {
                        // Only one handle is kept; every other handle from the lookup is released
                        // here.
                        process.Dispose();
                        continue;
                    }

                    var exited = TryHasExited(process);
                    if (exited == false)
                    {
                        _tracked = process;
                    }
                    else
                    {
                        if (exited == null)
                        {
                            // HasExited itself threw: a real, enumerated process that could not be checked.
                            _lastScanFoundUntracked = true;
                        }
                        process.Dispose();
                    }
                }

                if (_tracked != null)
                {
                    return true;
                }
            }

            // Nothing tracked: still report a process that was found but could not be checked.
            return _lastScanFoundUntracked;
        }

        private static bool? TryHasExited(Process process)
        {
            try
            {
                return process.HasExited;
            }
            catch
            {
                // null distinguishes "the probe call itself failed" from a clean true/false answer.
                return null;
            }
        }

        // On failure, assume the process is no longer usable.
        private static bool HasExited(Process process) => TryHasExited(process) ?? true;

        public void Dispose()
        {
            lock (_lock)
            {
                // IsAlive still works after Dispose: it simply rescans.
                _tracked?.Dispose();
                _tracked = null;
            }
        }
    }
}
