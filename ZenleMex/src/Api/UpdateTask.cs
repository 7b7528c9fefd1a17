namespace ZenleMex.Api
{
    /// <summary>
    /// Body of a task update posted to "tasks/{id}": the approvers per step (person ids, step 1
    /// first) that replace the task's approval list.
    /// </summary>
    public class UpdateTask
    {
        public int[][] Task_approvals { get; set; }
    }
}
