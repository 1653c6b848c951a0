using AddinExpress.MSO;
using Common.Logging;
using WelneVik;
using Quartz;
using Quartz.Impl;
using Quartz.Simpl;
using System;

namespace WelneVik.Impl
{
    /// <summary>
    /// Entpsricht dem Schedulreon der in der BIN über Quartz Framework gelöst wird.
    /// </summary>
    public class Scheduler : IDisposable
    {
        /// <summary>
        /// Built in the static constructor, so there is one instance per AppDomain and no locking
        /// is needed.
        /// </summary>
        private static readonly Scheduler instance;
        private static readonly ILog log;

        static Scheduler()
        {
            instance = new Scheduler();
            log = LogManager.GetLogger(typeof(Scheduler));
        }

        private Scheduler()
        {
        }

        /// <summary>
        /// Holt eine Instanz des Schedulers.
        /// </summary>
        public static Scheduler Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Initialisiert einen Scheduler der zyklisch den Posteingang überprüft nach neuen Solterex Nachrichten.
        /// </summary>
        public void InitializeScheduler()
        {
            var settings = (ADXAddinModule.CurrentInstance as AddinModule).Settings;

            // Quartz
            try
            {
                // StdSchedulerFactory hands out the same named default scheduler, which is how
                // Uninitialize reaches the instance started here.
                ISchedulerFactory sf = new StdSchedulerFactory();
                IScheduler sched = sf.GetScheduler().Result;

                sched.Start();

                // define the job and tie it to our CheckInboxJob class
                IJobDetail job = JobBuilder.Create<CheckInboxJob>()
                    .WithIdentity(new JobKey("CheckInboxJob"))
                    .Build();

                //define the job to be run every settings.CheckForNewMsgsEveryMinutes minutes
                var trigger = TriggerBuilder.Create()
                    .WithIdentity("CheckInboxJobTrigger")
                    .StartNow()
                    .WithSimpleSchedule(x => x
                        .WithIntervalInMinutes(settings.CheckForNewMsgsEveryMinutes)
                        .RepeatForever())
                    .Build();

                // Calling this twice throws, because the job key "CheckInboxJob" already exists,
                // and the exception is wrapped as SchedulerInitializationException.
                sched.ScheduleJob(job, trigger).Wait();
            }
            catch (Exception se)
            {
                log.Error("Scheduler failed to initialize. See inner exception for more details.", se);
                throw new SchedulerInitializationException("Scheduler failed to initialize. See inner exception for more details.", se);
            }
        }

        public void Uninitialize()
        {
            try
            {
                ISchedulerFactory sf = new StdSchedulerFactory();
                IScheduler sched = sf.GetScheduler().Result;

                // Shutdown without waiting for jobs lets a running inbox check keep going while the
                // add-in unloads; the scheduler itself is shut down before a new one is asked for.
                sched.Shutdown().Wait();
            }
            catch (Exception e)
            {
                log.Error("Error while trying to shut down quartz: " + e.Message, e);
            }
        }

        public void Dispose()
        {
        }
    }
}
