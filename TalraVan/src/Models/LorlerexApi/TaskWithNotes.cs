/*
 * Carries a task with its author, responsible person, text, projects, form values, approvals as
 * arrays of PersonApproval, and notes. DueDate, CloseDate, FormTemplateId and CurrentStep may be
 * null, while CreateDate and ModifiedDate always hold a value.
 */
using System;

namespace TalraVan.Models.LorlerexApi
{
    public class TaskWithNotes
    {
        public int Id { get; set; }

        public Person Author { get; set; }

        public PersonApproval[][] Approvals { get; set; }

        public FormValue[] Form { get; set; }

        public TaskNote[] Notes { get; set; }

        public string Text { get; set; }

        public Person Responsible { get; set; }

        public DateTime? DueDate { get; set; }

        public bool Asap { get; set; }

        public Project[] Projects { get; set; }

        public DateTime? CloseDate { get; set; }

        public DateTime CreateDate { get; set; }

        public DateTime ModifiedDate { get; set; }

        public int? FormTemplateId { get; set; }

        public int? CurrentStep { get; set; }
    }
}
