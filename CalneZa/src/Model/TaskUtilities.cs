/*
 * Starts a task without awaiting it; a failure is written to the console instead of being lost.
 */
using System;
using System.Threading.Tasks;

namespace CalneZa.Model
{
    public static class TaskUtilities
    {
        public static async void FireAndForgetAsync(this Task task)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                Console.WriteLine("FireAndForgetAsync: " + ex);
            }
        }
    }
}
