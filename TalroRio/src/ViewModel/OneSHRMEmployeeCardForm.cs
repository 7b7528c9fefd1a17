/*
 * Carries one form's id, display name and the fields offered for employee-card mapping.
 */
using System.Collections.Generic;
using TalraVan.Models;

namespace TalroRio.ViewModel
{
    public class OneSHRMEmployeeCardForm
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<FieldMetaData> Fields { get; set; }
    }
}
