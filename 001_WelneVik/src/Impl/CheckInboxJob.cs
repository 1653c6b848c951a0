using WelneVik;
using Quartz;
using System.Threading.Tasks;

namespace WelneVik.Impl
{
    /// <summary>
    /// Jb der überprüft dass der Posteingang synchronisiert wird. Er löst die Quartz Library auf.
    /// </summary>
    public class CheckInboxJob : IJob
    {
        /// <summary>
        /// Synchronisiert den posteingang indem der Quartz Scheduler diese aufgrund von Konfigurationen über 
        /// meherer einzelne IJob s startet.
        /// </summary>
        /// <param name="context"></param>
        public Task Execute(IJobExecutionContext context)
        {
            // Runs on a Quartz worker thread, not the Outlook UI thread, every time the trigger
            // fires.
            InboxLogic.Instance.SynchronizeInbox(null);
            return Task.CompletedTask;
        }
    }
}
