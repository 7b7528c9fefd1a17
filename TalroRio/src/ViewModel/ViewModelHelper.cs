/*
 * Builds and queries the observable lists that view models bind to: step names numbered from 1,
 * and a person list sorted by name that ends with a placeholder entry.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TalroRio.ViewModel.Forms;
using TalraVan.Models;

namespace TalroRio.ViewModel
{
    public static class ViewModelHelper
    {
        public static ObservableCollection<StepNameItem> GetStepNameList(IEnumerable<string> stepNames)
        {
            var res = new ObservableCollection<StepNameItem>();
            if (stepNames != null)
            {
                // Ids are 1-based positions, so steps "A" and "B" get Id 1 and Id 2.
                var i = 1;
                foreach (var sName in stepNames) res.Add(new StepNameItem {Id = i++, Name = sName});
            }

            return res;
        }

        public static StepNameItem GetLastStep(this ObservableCollection<StepNameItem> stepNames)
        {
            // Returns null for a null or empty list.
            return stepNames?.Count > 0 ? stepNames[stepNames.Count - 1] : null;
        }

        public static StepNameItem FindStepName(this ObservableCollection<StepNameItem> stepNames, int? step)
        {
            // A null step matches no Id, so the result is null.
            return stepNames?.FirstOrDefault(m => m.Id == step);
        }

        public static ObservableCollection<PersonItem> BuildPersonList(IEnumerable<Person> persons)
        {
            var personList = new ObservableCollection<PersonItem>();
            if (persons != null)
                foreach (var p in persons.Select(p => new PersonItem
                {
                    Id = p.Id,
                    Name = p.FirstName + " " + p.LastName
                }).OrderBy(p => p.Name))
                    personList.Add(p);
            // Added after sorting, so the Id -1 placeholder is always last and is present even
            // when persons is null.
            personList.Add(new PersonItem{Id = -1, Name = " * Nobody * "});
            return personList;
        }
    }
}
