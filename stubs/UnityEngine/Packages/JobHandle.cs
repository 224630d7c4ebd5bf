// Stand-in for Unity.Jobs.JobHandle (jobs run at once here, so every handle is complete).
namespace Unity.Jobs
{
    public partial struct JobHandle
    {
        public bool IsCompleted => true;
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2) => default;
    }
}
