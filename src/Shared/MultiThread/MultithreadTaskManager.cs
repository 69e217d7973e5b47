using System;

namespace Shared.MultiThread
{
    public delegate void TaskWorkDelegate(object info);
    public delegate void TaskFinishedDelegate(object info, Exception e);

    // Runs tasks for the game. A task runs to its end inside ExecuteTask, on the calling thread: the callers set
    // flags before starting a task and wait on the flags its finished callback sets, so running it at once keeps
    // them correct and the game deterministic. The finished callback always runs, with the work's exception if any.
    public class MultithreadTaskManager
    {
        static MultithreadTaskManager instance;

        public static MultithreadTaskManager Instance { get { return instance; } }

        public static MultithreadTaskManager Create()
        {
            if (instance == null)
            {
                instance = new MultithreadTaskManager();
            }
            return instance;
        }

        public void ExecuteTask(object info, TaskWorkDelegate work, TaskFinishedDelegate finished)
        {
            Exception error = null;
            try
            {
                work(info);
            }
            catch (Exception e)
            {
                error = e;
            }

            finished(info, error);
        }
    }
}
