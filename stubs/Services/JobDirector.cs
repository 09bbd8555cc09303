// Stand-in for the host application's job director (IJobDirector): a job queue run one job at a time on the host's engines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Manager;

namespace HostStandIns
{
    public class JobDirector : IJobDirector
    {
        private readonly object sync = new object();
        private readonly List<IJob> queue = new List<IJob>();
        private readonly List<IJobEngine> engines = new List<IJobEngine>();
        private readonly List<Func<IJob, bool>> initializers = new List<Func<IJob, bool>>();
        private IJob runningJob;

        public event EventHandler<JobEventArgs> JobScheduled;

        public JobState State { get; private set; } = JobState.Idle;

        // A copy, so that callers may enumerate it while an engine thread finishes a job.
        public IList<IJob> QueuedJobs
        {
            get { lock (sync) return queue.ToList(); }
        }

        // An engine that becomes able to start (e.g. the microscope connected) gets a try at the queue.
        public void AddEngine(IJobEngine engine)
        {
            lock (sync) engines.Add(engine);
            engine.CanStartChanged += (o, e) =>
            {
                if (engine.CanStart)
                {
                    ThreadPool.QueueUserWorkItem(_ => TryStart());
                }
            };
        }

        // A queued job that the manager serves is first joined to its runtime parts by InitializeJob.
        public void AddJobManager<T>(JobManagerBase<T> manager) where T : IJob
        {
            lock (sync) initializers.Add(job => !manager.CanServe(job) || manager.InitializeJob((T)job) != null);
        }

        public T FindJob<T>(Func<T, bool> predicate)
        {
            return QueuedJobs.OfType<T>().FirstOrDefault(predicate);
        }

        // Queuing schedules the job; a JobScheduled handler may take it off the schedule again.
        public bool QueueJob(IJob job)
        {
            lock (sync)
            {
                if (queue.Contains(job) || !initializers.All(initialize => initialize(job)))
                {
                    return false;
                }
                queue.Add(job);
            }
            job.IsScheduled = true;
            JobScheduled?.Invoke(this, new JobEventArgs(job));
            return true;
        }

        public void ClearQueue()
        {
            lock (sync) queue.RemoveAll(job => job != runningJob);
        }

        // Starts the first scheduled job that an engine serves and can start now, unless a job is running. The job leaves the
        // queue when its engine is Inactive again, and then the next scheduled job starts.
        public void TryStart()
        {
            IJobEngine engine = null;
            IJob job = null;
            lock (sync)
            {
                if (State != JobState.Idle)
                {
                    return;
                }
                foreach (var candidate in queue.Where(j => j.IsScheduled))
                {
                    engine = engines.FirstOrDefault(e => e.CanServeJob(candidate) && e.CanStart);
                    if (engine != null)
                    {
                        job = candidate;
                        break;
                    }
                }
                if (job == null)
                {
                    return;
                }
                runningJob = job;
                State = JobState.Running;
            }
            EventHandler finished = null;
            finished = (o, e) =>
            {
                if (engine.State != JobState.Inactive)
                {
                    return;
                }
                engine.StateChanged -= finished;
                SetIdle(job);
                // Later, so that the engine first finishes reporting this job before it may get the next.
                ThreadPool.QueueUserWorkItem(_ => TryStart());
            };
            engine.StateChanged += finished;
            try
            {
                engine.Start(job);
            }
            catch
            {
                // The job stays queued but off the schedule, so that the next TryStart goes past it.
                engine.StateChanged -= finished;
                job.IsScheduled = false;
                SetIdle(null);
                throw;
            }
        }

        private void SetIdle(IJob finishedJob)
        {
            lock (sync)
            {
                queue.Remove(finishedJob);
                runningJob = null;
                State = JobState.Idle;
            }
        }
    }
}
