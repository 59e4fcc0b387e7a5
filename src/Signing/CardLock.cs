/*
 * Serializes smart-card work across processes and sessions with a named Global mutex, running each
 * job on its own background STA thread. RunAsync hands the job to RunLocked, which waits up to the
 * given or default time and throws BusyMessage on timeout. The job's result or exception completes
 * the returned task. RunOnStaAsync gives the same threading without the lock, and SelfTestAsync
 * exercises the busy and free paths against the real mutex.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Peldador.Pdf.Signing
{
    // Akıllı karta aynı anda tek işlem erişsin diye tüm kopyalar arasında paylaşılan Global Mutex kilidi.
    // Kart işi kendi STA iş parçacığında çalışır; Mutex iş parçacığına bağlı olduğundan alınıp bırakılması aynı yerde olur.
    internal static class CardLock
    {
        /// <summary>
        /// The Global prefix makes the name shared across Windows sessions, not just within one.
        /// </summary>
        public const string MutexName = @"Global\PELDADOR_EIMZA_KART";
        public const string BusyMessage = "E-imza kartı başka bir işlem tarafından kullanılıyor, biraz sonra tekrar deneyin.";
        /// <summary>
        /// The wait of every card job; SelfTestAsync gives its busy run its own 1.5 s instead of
        /// changing this.
        /// </summary>
        public static int WaitMilliseconds = 60000;

        /// <summary>
        /// A null waitMilliseconds falls back to WaitMilliseconds as read when the thread runs.
        /// </summary>
        public static Task<T> RunAsync<T>(Func<T> work, int? waitMilliseconds = null)
        {
            // Continuations run off the card thread instead of inline on the thread that completes
            // the task.
            TaskCompletionSource<T> completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Thread thread = new Thread(() =>
            {
                try { completion.SetResult(RunLocked(work, waitMilliseconds ?? WaitMilliseconds)); }
                catch (Exception ex) { completion.SetException(ex); }
            });
            thread.IsBackground = true;
            thread.Name = "PELDADOR PDF e-imza kartı";
            // The apartment must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }

        // Kart kilidi olmadan, ayrı bir STA iş parçacığında çalıştırır.
        public static Task<T> RunOnStaAsync<T>(Func<T> work)
        {
            TaskCompletionSource<T> completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Thread thread = new Thread(() =>
            {
                try { completion.SetResult(work()); }
                catch (Exception ex) { completion.SetException(ex); }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }

        /// <summary>
        /// The wait, the work and ReleaseMutex all happen on the calling thread, which a mutex
        /// requires for release.
        /// </summary>
        static T RunLocked<T>(Func<T> work, int waitMilliseconds)
        {
            using (Mutex mutex = OpenOrCreate())
            {
                bool acquired;
                // An abandoned mutex is still granted to this waiter, so the job proceeds.
                try { acquired = mutex.WaitOne(waitMilliseconds); }
                catch (AbandonedMutexException) { acquired = true; } // önceki kopya kilidi bırakmadan kapandı
                if (!acquired) throw new BridgeException(BusyMessage, false);
                try { return work(); }
                finally { mutex.ReleaseMutex(); }
            }
        }

        // Kısa zaman aşımıyla: tutucu verilen süre içinde serbest bırakılmıyorsa BusyMessage fırlatılmalı,
        // tutucu bırakınca üçüncü bir çağrı temiz geçmeli.
        public static async Task<Dictionary<string, object>> SelfTestAsync()
        {
            // A holder thread takes the lock, a 1.5 s run must then fail with BusyMessage, and
            // after release a run with the default wait must succeed.
            ManualResetEventSlim held = new ManualResetEventSlim(false);
            ManualResetEventSlim release = new ManualResetEventSlim(false);
            Thread holder = new Thread(() =>
            {
                using (Mutex mutex = OpenOrCreate())
                {
                    try { mutex.WaitOne(); }
                    catch (AbandonedMutexException) { }
                    held.Set();
                    // The holder keeps the lock until released or for at most 10 s.
                    release.Wait(10000);
                    mutex.ReleaseMutex();
                }
            });
            holder.IsBackground = true;
            holder.Start();
            held.Wait(5000);

            string busyError = null;
            bool afterFree = false;
            try
            {
                // The short wait makes the busy path fail after 1.5 s rather than the default 60
                // s.
                try { await RunAsync(() => 1, 1500); }
                catch (BridgeException ex) { busyError = ex.Message; }
                release.Set();
                holder.Join(5000);
                afterFree = await RunAsync(() => true);
            }
            finally { release.Set(); }

            // ok is true only when the busy error text matches BusyMessage exactly and the second
            // run completed.
            return new Dictionary<string, object>
            {
                { "mutex", MutexName },
                { "mesgulHatasi", busyError },
                { "serbestKalincaCalisti", afterFree },
                { "ok", busyError == BusyMessage && afterFree }
            };
        }

        /// <summary>
        /// Everyone is granted Synchronize and Modify, which is enough to wait on and release the
        /// mutex. initiallyOwned is false, so ownership comes only through WaitOne.
        /// </summary>
        static Mutex OpenOrCreate()
        {
            try
            {
                MutexSecurity security = new MutexSecurity();
                security.AddAccessRule(new MutexAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    MutexRights.Synchronize | MutexRights.Modify,
                    AccessControlType.Allow));
                bool created;
                return new Mutex(false, MutexName, out created, security);
            }
            catch (UnauthorizedAccessException)
            {
                // If creating with a security descriptor is denied, it opens the existing mutex
                // with the same two rights instead.
                try { return Mutex.OpenExisting(MutexName, MutexRights.Synchronize | MutexRights.Modify); }
                catch (Exception ex) { throw new BridgeException("E-imza kart kilidi açılamadı: " + ex.Message, false); }
            }
        }
    }
}
