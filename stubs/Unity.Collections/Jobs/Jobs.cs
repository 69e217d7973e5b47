// Stand-in for Unity.Jobs (IJob, IJobParallelFor, JobHandle): a job runs to the end when it is scheduled.
namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    // Scheduled jobs have already run, so waiting on a handle has nothing left to do.
    public struct JobHandle
    {
        public void Complete()
        {
            // Nothing pending: Schedule ran the job.
        }

        public static void ScheduleBatchedJobs()
        {
            // Nothing batched: Schedule ran the job.
        }
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            dependsOn.Complete();
            jobData.Execute();
            return new JobHandle();
        }
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            dependsOn.Complete();
            for (int i = 0; i < arrayLength; i++)
            {
                jobData.Execute(i);
            }
            return new JobHandle();
        }
    }
}
