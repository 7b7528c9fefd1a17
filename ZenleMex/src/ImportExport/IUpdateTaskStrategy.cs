/*
 * Applies form field changes to a task by id and returns the task with notes.
 */
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;

namespace ZenleMex.ImportExport
{
    interface IUpdateTaskStrategy
    {
        TaskWithNotes UpdateTaskForm(int taskId, FormFieldValue[] changes);
    }
}
