/*
 * Carries one note in a task's history: its id, author, creation time and text. It also carries
 * what the note records, such as a reassignment, an approval choice, added or removed projects, a
 * due-date change or removal, approval lists added, removed or re-requested, attachments and form
 * values.
 */
using System;

namespace TalraVan.Models.LorlerexApi
{
    public class TaskNote
    {
        public DateTime CreateDate { get; set; }
        public Person Author { get; set; }
        public string Text { get; set; }
        public Person ReassignedTo { get; set; }
        public ActivityAction ActivityAction { get; set; }
        public ApprovalChoice ApprovalChoice { get; set; }
        public Project[] AddedProjects { get; set; }
        public Project[] RemovedProjects { get; set; }
        public DateTime? DueDateChanged { get; set; }
        public bool DueDateRemoved { get; set; }
        public Person[][] ApprovalsAdded { get; set; }
        public Person[][] ApprovalsRemoved { get; set; }
        public Person[][] ApprovalsRerequested { get; set; }
        public Attachment[] Attachments { get; set; }
        public FormValue[] Form { get; set; }
        public long Id { get; set; }
    }
}
