// Stand-in for TasksLib.TasksManager: the tasks it runs are not part of this code, so this plain
// class only lets the service build and start. It does no work.
namespace TasksLib
{
    public class TasksManager
    {
        #region Constructor

        public TasksManager()
        {
        }

        #endregion

        #region Start / Stop

        public void Start()
        {
        }

        public void Stop()
        {
        }

        #endregion
    }
}
