/*
 * Logs to the console each time WaitAsync or Release is called, then passes the call on to
 * SemaphoreSlim.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalneZa.View
{
    public class DSDiagnosticSemaphore : SemaphoreSlim
    {

        public DSDiagnosticSemaphore(int count) : base(count)
        {
        }

        /// <summary>
        /// These methods hide the base ones with new, so calls made through a SemaphoreSlim-typed
        /// reference skip the logging.
        /// </summary>
        public new Task WaitAsync()
        {
            Console.WriteLine("Waiting...");
            return base.WaitAsync();
        }

        public new int Release()
        {
            Console.WriteLine("Releasing...");
            return base.Release();
        }
    }
}
