/*
 * Holds a task id from its constructor and returns it unchanged from Build.
 */
namespace ZenleMex.Api.Builders
{
    public class GetTaskBuilder
    {
        private readonly int _taskId;
        public GetTaskBuilder(int taskId)
        {
            _taskId = taskId;
        }

        public int Build()
        {
            return _taskId;
        }
    }
}
